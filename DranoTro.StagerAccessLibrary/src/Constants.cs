/*
 * Shared JSON key, reply value and key prefix used when adding transactions.
 */
namespace DranoTro.StagerAccessLibrary
{
    public class Constants
    {
        public const string LOCAL_ZONE = "LOCAL_ZONE";

        public const string MESSAGE_PROPERTY = "message";

        public const string OK_RESULT = "OK";
    }
}
