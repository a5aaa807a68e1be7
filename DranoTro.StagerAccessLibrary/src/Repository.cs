/*
 * Connection settings for one staging service. An empty CertificatePath means no client
 * certificate, and an empty CertificatePassword loads the file without a password.
 */
using System.Security.Cryptography.X509Certificates;

namespace DranoTro.StagerAccessLibrary
{
    public class Repository
    {
        public string Url
        {
            get;
            set;
        }

        public string CertificatePath
        {
            get;
            set;
        }

        public string CertificatePassword
        {
            get;
            set;
        }
    }
}
