/*
 * One name and string value pair, flattened from a Record by GetProperties. Each value of a
 * repeated array field gives its own pair with the same name.
 */
using Newtonsoft.Json;

namespace DranoTro.StagerAccessLibrary
{
    public class RecordProperty
    {
        public string Name
        {
            get;
            set;
        }

        public string Value
        {
            get;
            set;
        }
    }
}
