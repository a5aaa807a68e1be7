/*
 * Names a storage unit and its scope, both required non-empty by the fetch, subscription and add
 * calls, which place them in the URL path.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace DranoTro.StagerAccessLibrary
{
    public class StorageUnit
    {
        public string Name
        {
            get;
            set;
        }

        public string Scope
        {
            get;
            set;
        }
    }
}
