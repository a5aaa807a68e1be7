/*
 * Administrative calls on the staging service: create a storage unit, read one unit's statistics
 * and list all units. Each call checks the repository URL, formats a request from a constant
 * template, sends it through a new StageConnection and parses the JSON reply before the connection
 * is disposed. StorageUnitExists builds on ListStorageUnits. Errors come back wrapped in a general
 * Exception, except that GetStatistics returns null when the server answers with an error status.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DranoTro.StagerAccessLibrary
{
    public class Administration
    {

        public const string CREATE_REQUEST = "{0}/admin/create/{1}";

        public const string GET_STATS_REQUEST = "{0}/admin/getStatistics/{1}";

        public const string LIST_UNITS_NO_STATS_REQUEST = "{0}/admin/list";

        /// <summary>
        /// Both this and OK_RESULT repeat the values in Constants.
        /// </summary>
        public const string MESSAGE_PROPERTY = "message";

        public const string STORAGE_UNIT_NAME_PROPERTY = "name";

        public const string OK_RESULT = "OK";

        /// <summary>
        /// Sends a PUT with no body, which executeRequest turns into a zero Content-Length. The
        /// unit counts as created only when the reply's "message" equals "OK".
        /// </summary>
        public static void Create(Repository repository, string storageUnitName)
        {
            try
            {
                if (string.IsNullOrEmpty(repository.Url))
                    throw new Exception("Staging Repository URL is null or empty");

                if (string.IsNullOrEmpty(storageUnitName))
                    throw new Exception("Storage Unit Name is null or empty");

                string request = string.Format(CREATE_REQUEST, repository.Url, storageUnitName);

                using (StageConnection stageConnection = new StageConnection(repository.CertificatePath, repository.CertificatePassword))
                {
                    Stream stageResponseStream = stageConnection.executeRequest(request, "PUT", null);

                    using (StreamReader streamReader = new StreamReader(stageResponseStream))
                    {
                        using (JsonTextReader jsonTextReader = new JsonTextReader(streamReader))
                        {
                            string result = new Record(JObject.Load(jsonTextReader)).GetProperty(MESSAGE_PROPERTY);
                            // A reply with no "message" leaves result null, so this line throws a
                            // NullReferenceException. Like the InvalidProgramException for a
                            // non-OK message, it ends up wrapped by the catch below.
                            if (!result.Equals(OK_RESULT))
                            {
                                throw new InvalidProgramException(string.Format("Unable to create Storage Unit '{0}'. Message: {1}", storageUnitName, result));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure, input checks included, surfaces under this one message. The cause
                // is kept only as the inner exception.
                throw new Exception("Unable to create Storage Unit", e);
            }
        }

        /// <summary>
        /// Returns the reply object as a Record, or null when the server answers with any error
        /// status.
        /// </summary>
        public static Record GetStatistics(Repository repository, string storageUnitName)
        {
            try
            {
                if (string.IsNullOrEmpty(repository.Url))
                    throw new Exception("Staging Repository URL is null or empty");

                if (string.IsNullOrEmpty(storageUnitName))
                    throw new Exception("Storage Unit Name is null or empty");

                string request = string.Format(GET_STATS_REQUEST, repository.Url, storageUnitName);
                
                using(StageConnection stageConnection = new StageConnection(repository.CertificatePath, repository.CertificatePassword))
                {
                    // The one-argument overload is a GET with no status tolerance, so any error
                    // status throws a WebException with status ProtocolError.
                    Stream stageResponseStream = stageConnection.executeRequest(request);

                    using (StreamReader streamReader = new StreamReader(stageResponseStream))
                    {
                        using (JsonTextReader jsonTextReader = new JsonTextReader(streamReader))
                        {
                            return new Record(JObject.Load(jsonTextReader));
                        }
                    }
                }
                
            }
            catch (WebException webException)
            {
                // ProtocolError is the status executeRequest gives the exception it throws for an
                // error response. Failures with no response, such as a failed connection, keep
                // their own status and fall through to the wrapped rethrow.
                if (webException.Status == WebExceptionStatus.ProtocolError)
                {
                    return null;
                }
                string message = string.Format("Unable to Get Statistics. Repository: {0} - Storage Unit: {1}",
                    repository.Url, storageUnitName);
                throw new Exception(message, webException);
            }
            catch (Exception e)
            {
                string message = string.Format("Unable to Get Statistics. Repository: {0} - Storage Unit: {1}",
                    repository.Url, storageUnitName);
                throw new Exception(message, e);
            }
        }

        /// <summary>
        /// The reply must be a top-level JSON array. Each object element becomes one Record, and
        /// elements that are not objects are skipped, so an empty array gives an empty list rather
        /// than null.
        /// </summary>
        public static List<Record> ListStorageUnits(Repository repository)
        {
            string request = string.Empty;
            try
            {
                if (string.IsNullOrEmpty(repository.Url))
                    throw new Exception("Staging Repository URL is null or empty");

                //Set GET request
                request = string.Format(LIST_UNITS_NO_STATS_REQUEST, repository.Url);
                using (StageConnection stageConnection = new StageConnection(repository.CertificatePath, repository.CertificatePassword))
                {
                    Stream stageResponseStream = stageConnection.executeRequest(request);

                    using (StreamReader streamReader = new StreamReader(stageResponseStream))
                    {
                        using (JsonTextReader jsonTextReader = new JsonTextReader(streamReader))
                        {
                            // JArray.Load fails when the body is not an array. That error reaches
                            // the general catch below.
                            JArray storageUnitsArray = JArray.Load(jsonTextReader);
                            List<Record> storageUnitRecords = new List<Record>();
                            foreach (JToken record in storageUnitsArray)
                            {
                                if (record is JObject) { 
                                    storageUnitRecords.Add(new Record((JObject)record));
                                }
                            }
                            return storageUnitRecords;
                        }
                    }
                }
            }
            catch (WebException webException)
            {
                // The message tells only whether a certificate password is set, never the password
                // itself. The request is included even when the failure came before it was
                // formatted, in which case it is empty.
                string message = string.Format("Unable to Get result. Message: {4} - Repository: {0} - Request: {1} - Cert Path: {2} - Has Pwd: {3}",
                    repository.Url, request , repository.CertificatePath , string.IsNullOrEmpty(repository.CertificatePassword)?"FALSE":"TRUE" ,webException.Message);
                throw new Exception(message, webException);
            }
            catch (Exception e)
            {
                string message = string.Format("Unable to Get result. Message: {4} - Repository: {0} - Request: {1} - Cert Path: {2} - Has Pwd: {3}",
                    repository.Url, request, repository.CertificatePath, string.IsNullOrEmpty(repository.CertificatePassword) ? "FALSE" : "TRUE", e.Message);
                throw new Exception(message, e);
            }
        }

        /// <summary>
        /// Lists all units and compares each record's "name" with ordinal, case-sensitive equality.
        /// Errors from ListStorageUnits pass through unchanged. A null storageUnitName throws when
        /// the first record is compared.
        /// </summary>
        public static bool StorageUnitExists(Repository repository, string storageUnitName)
        {
            List<Record> records = ListStorageUnits(repository);
            foreach(Record record in records){
                // A record without a "name" gives null, which never equals the name.
                if (storageUnitName.Equals(record.GetProperty(STORAGE_UNIT_NAME_PROPERTY)))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
