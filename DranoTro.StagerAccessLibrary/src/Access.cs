/*
 * Wraps the staging service's document fetch call and returns the result as a Record. Fetch
 * validates its inputs, builds the request URL, opens a StageConnection and parses the response
 * body as one JSON object. When nulls are accepted, a Bad Request answer yields null instead of an
 * error. Any failure is rethrown inside an exception whose message lists the repository, storage
 * unit, scope, document id and request URL.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DranoTro.SharePoint.BDC.LogWriter;

namespace DranoTro.StagerAccessLibrary
{
    public class Access
    {
        public const string DOCUMENT_REQUEST = "{0}/access/fetch/{1}/{2}/{3}?doContentProcessing=true";

        /// <summary>
        /// Same as the four-argument Fetch with acceptNulls false, so a Bad Request answer throws
        /// instead of returning null.
        /// </summary>
        public static Record Fetch(Repository repository, StorageUnit storageUnit, string documentId)
        {
            return Fetch(repository, storageUnit, documentId, false);
        }

        /// <summary>
        /// The checks below throw plain exceptions inside the try, so the catch wraps them as well.
        /// request starts empty, so a message built before the URL is formatted shows an empty
        /// request.
        /// </summary>
        public static Record Fetch(Repository repository, StorageUnit storageUnit, string documentId, bool acceptNulls)
        {
            string request = string.Empty;
            try
            {
                if (string.IsNullOrEmpty(repository.Url))
                    throw new Exception("Staging Repository URL is null or empty");

                if (string.IsNullOrEmpty(storageUnit.Name))
                    throw new Exception("Storage Unit Name is null or empty");

                if (string.IsNullOrEmpty(storageUnit.Scope))
                    throw new Exception("Storage Unit Scope is null or empty");

                if (string.IsNullOrEmpty(documentId))
                    throw new Exception("Document Id is null or empty");

                //Set GET request
                request = string.Format(DOCUMENT_REQUEST, repository.Url, storageUnit.Name, documentId, storageUnit.Scope);
                // Dispose closes the response and its stream, so the JSON must be read inside this
                // block.
                using (StageConnection stageConnection = new StageConnection(repository.CertificatePath, repository.CertificatePassword))
                {
                    HttpStatusCode status = HttpStatusCode.OK;
                    HttpStatusCode[] allowedStatus = new HttpStatusCode[] {HttpStatusCode.OK, HttpStatusCode.BadRequest};
                    // acceptNulls becomes executeRequest's returnStatus. When it is true and the
                    // server answers 400, status is set to BadRequest and the error body stream
                    // comes back instead of an exception. Any other error status, or a 400 when
                    // acceptNulls is false, throws a WebException.
                    Stream stageResponseStream = stageConnection.executeRequest(request, "GET", null, acceptNulls, allowedStatus, ref status);

                    //if not ok - it is due a doc not found exception
                    if (status == HttpStatusCode.OK) {
                        using (StreamReader streamReader = new StreamReader(stageResponseStream))
                        {
                            using (JsonTextReader jsonTextReader = new JsonTextReader(streamReader))
                            {
                                return new Record(JObject.Load(jsonTextReader));
                            }
                        }
                    
                    }
                    // Reached only when status is BadRequest, because OK returns inside the block
                    // above.
                    return null;
                }
            }
            catch (Exception e)
            {
                // The exception message sits between the two fixed parts of the text, and the
                // request URL goes at the end.
                string message = string.Format("Unable to Fetch Document:{4}\\r\\n. Repository: {0} - Storage Unit: {1} - Storage Unit Scope: {2} - Start ID: {3} - Request: {5}",
                    repository.Url, storageUnit.Name, storageUnit.Scope, documentId, e.Message,request);
                throw new Exception(message, e);
            }
        }
    }
}
