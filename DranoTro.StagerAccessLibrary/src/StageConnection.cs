/*
 * Sends one HTTP request to the staging service per executeRequest call, optionally presenting a
 * client certificate loaded from a file, and returns the response body stream. The two shorter
 * overloads supply GET, no body and no status tolerance to the full overload. The successful
 * response stays in a field until Dispose closes it, which also ends the returned stream, so
 * callers read it inside a using block on the connection. When the certificate matches a fixed
 * issuer, subject and thumbprint, a process-wide server validation callback is registered.
 */
using System;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Linq;
using DranoTro.SharePoint.BDC.LogWriter;

namespace DranoTro.StagerAccessLibrary
{
    /// <summary>
    /// This class is responsible of executing a request to a Stage resource. Takes care of the authentication
    /// using a self-signed committed certificate.
    /// </summary>
    public class StageConnection : IDisposable
    {
        private const string P12_EXTENSION = ".p12";
        private const string PFX_EXTENSION = ".pfx";
        
        /// <summary>
        /// Holds only a successful response. An error response read in the WebException catch is
        /// never stored here.
        /// </summary>
        HttpWebResponse _response = null;
        private string _certificatePath;
        private string _certificatePassword;
        
        public StageConnection(string certificatePath, string certificatePassword)
        {
            this._certificatePath = certificatePath;
            this._certificatePassword = certificatePassword;            
        }

        /// <summary>
        /// Headers of the most recent request, captured before it is sent.
        /// </summary>
        public WebHeaderCollection latestHeaders { get; set; }

        /// <summary>
        /// Executes a get request to a Stage REST entry point.
        /// </summary>
        /// <param name="RequestUrl">Url of the request.</param>
        /// <returns></returns>
        public Stream executeRequest(string RequestUrl) {
            return executeRequest(RequestUrl, "GET", null);
        }

        /// <summary>
        /// Passes returnStatus false, so allowedStatus can stay null and is never consulted.
        /// </summary>
        public Stream executeRequest(string RequestUrl, string httpMethod, string requestBody)
        {
            HttpStatusCode status = HttpStatusCode.OK;

            return executeRequest(RequestUrl, httpMethod, requestBody, false, null, ref status);
        }

        /// <summary>
        /// Executes a request with the given HTTP method to a Stage REST entry point.
        /// </summary>
        /// <param name="RequestUrl">Url of the request</param>
        /// <param name="requestBody">Request JSON string body</param>
        /// <returns></returns>
        public Stream executeRequest(string RequestUrl, string httpMethod, string requestBody, bool returnStatus, 
            HttpStatusCode[] allowedStatus, ref HttpStatusCode statusCode)
        {
            HttpWebRequest httpWebRequest;
            X509Certificate2 certificate;
            Stream responseStream;
            try
            {
                httpWebRequest = WebRequest.Create(RequestUrl) as HttpWebRequest;
                httpWebRequest.Method = httpMethod;

                // Every request, including a GET, is marked as JSON.
                httpWebRequest.ContentType = "application/json";
                if (!string.IsNullOrEmpty(requestBody))
                {
                    using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                    {
                        streamWriter.Write(requestBody);
                    }
                }
                else if (httpMethod != "GET")
                {
                    // A request other than GET with no body still states its length, which servers require.
                    httpWebRequest.ContentLength = 0;
                }

                // No path means the request goes out without a client certificate.
                if (!string.IsNullOrEmpty(this._certificatePath))
                {
                    if (string.IsNullOrEmpty(this._certificatePassword))
                    {
                        certificate = new X509Certificate2(this._certificatePath);
                    }
                    else
                    {
                        // A certificate loaded without a password never reaches the self-signed
                        // check below. Only a password-protected file can register the callback.
                        certificate = new X509Certificate2(this._certificatePath, this._certificatePassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                        //Check if the certificate is valid to have a self signed
                        //in that case, add the certificate Callback of valid.
                        if (certificate.Issuer.Equals(getSelfSignedIssuer()) && certificate.Subject.Equals(getSelfSignedSubject()) && certificate.Thumbprint.Equals(getSelfSignedThumbprint()))
                        {
                            // ServicePointManager's callback applies to every HTTPS request in the
                            // process, not only this connection. It accepts a server certificate
                            // with no policy errors. It also accepts one whose only error is a
                            // chain error, provided isSignedBySelfSignedIssuer passes.
                            ServicePointManager.ServerCertificateValidationCallback += (se, cert, chain, sslerror) =>
                            {
                                return sslerror == SslPolicyErrors.None || (sslerror == SslPolicyErrors.RemoteCertificateChainErrors && isSignedBySelfSignedIssuer(chain, certificate));
                            };
                        }
                    }
                    // The true flag gives the issuer's simple name and false gives the subject's.
                    Logger.Instance.LogVerbose(string.Format("Certificate Auth Name: {0}", certificate.GetNameInfo(X509NameType.SimpleName, true)));
                    Logger.Instance.LogVerbose(string.Format("Certificate Client Name: {0}", certificate.GetNameInfo(X509NameType.SimpleName, false)));
                
                    httpWebRequest.ClientCertificates.Add(certificate);
                }
                latestHeaders = httpWebRequest.Headers;
                Logger.Instance.LogVerbose(string.Format("Current Thread Principal: {0}", System.Threading.Thread.CurrentPrincipal.Identity.Name));
                Logger.Instance.LogVerbose(string.Format("Request headers: {0}", GetHeaders(latestHeaders)));

                // A non-success status makes GetResponse throw a WebException, handled below.
                _response = httpWebRequest.GetResponse() as HttpWebResponse;
                responseStream = _response.GetResponseStream();
            }
            catch (WebException we)
            {
                // No response means a transport failure such as a failed name lookup or timeout,
                // and the original exception is rethrown.
                if (we.Response == null)
                {
                    throw we;
                }
                statusCode = ((HttpWebResponse)we.Response).StatusCode;
                // With the callers' settings, for example allowedStatus {OK, BadRequest} and
                // returnStatus true, a 400 passes here while a 404 throws. The ref statusCode is
                // already set before the throw. The new exception carries status ProtocolError and
                // no inner exception.
                if (!returnStatus || !allowedStatus.Contains(statusCode))
                {
                    throw new WebException(string.Format("Server error (Message: {0})", we.Message), WebExceptionStatus.ProtocolError);
                }
                // The error body is handed back as a normal result. statusCode tells the caller it
                // was an error.
                responseStream = we.Response.GetResponseStream();
            }
            catch (Exception e)
            {
                // Any other failure is written to the console, then rethrown unchanged.
                Console.WriteLine(e.Message);
                throw;
            }
            
            return responseStream;
        }

        /// <summary>
        /// A server chain whose one fault is its untrusted root passes only when that root is the
        /// self-signed issuer and it signed the client certificate.
        /// </summary>
        private bool isSignedBySelfSignedIssuer(X509Chain serverChain, X509Certificate2 clientCertificate)
        {
            if (serverChain.ChainStatus.Any(status => status.Status != X509ChainStatusFlags.UntrustedRoot))
            {
                return false;
            }
            X509Certificate2 root = serverChain.ChainElements[serverChain.ChainElements.Count - 1].Certificate;
            using (X509Chain clientChain = new X509Chain())
            {
                // With the server root in ExtraStore, revocation off and unknown authorities
                // allowed, the client chain can end at a root that is not installed on the
                // machine.
                clientChain.ChainPolicy.ExtraStore.Add(root);
                clientChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                clientChain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                return root.Subject.Equals(getSelfSignedIssuer()) && clientChain.Build(clientCertificate)
                    && clientChain.ChainElements[clientChain.ChainElements.Count - 1].Certificate.Thumbprint.Equals(root.Thumbprint);
            }
        }

        private string getSelfSignedThumbprint()
        {
            return "7DE334CB0F5DAF733423C1D7E24665018D037880";
        }

        private string getSelfSignedSubject()
        {
            return "CN=TestUser, O=DranoTro, L=Sampletown, S=XX, C=US";
        }

        private string getSelfSignedIssuer()
        {
            return "CN=TestCA, O=DranoTro, L=Sampletown, S=XX, C=US";
        }

        /// <summary>
        /// Closing the response also closes the stream executeRequest returned. Clearing the field
        /// makes a second Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_response != null)
            {
                _response.Close();
                _response.Dispose();
                _response = null;
            }
        }

        /// <summary>
        /// Joins headers as "key:value" pairs separated by commas, for example
        /// "Content-Type:application/json". An empty collection gives an empty string.
        /// </summary>
        private string GetHeaders(WebHeaderCollection headers)
        {
            string result = string.Empty;
            foreach (string key in headers.Keys)
            {
                result = result + (string.IsNullOrEmpty(result) ? "" : ",") + key + ":" + headers[key];
            }
            return result;
        }
    }
}
