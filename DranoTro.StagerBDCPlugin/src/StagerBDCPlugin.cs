using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.MetadataModel.Collections;
using Microsoft.BusinessData.Runtime;
using Microsoft.BusinessData.SystemSpecific;
using DranoTro.SharePoint.BDC.AspireBdo;
using DranoTro.SharePoint.BDC.AspireDal;
using DranoTro.SharePoint.BDC.AspireLogic;
using DranoTro.SharePoint.BDC.LogWriter;
using DranoTro.StagerAccessLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace DranoTro.StagerBDCPlugin.StagerBDCPluginModel
{
    public class StagerBDCPlugin : IContextProperty
    {

        #region Constants

        private const string ASPIRE_USERS_ROLE_NAME = "AspireUsers";
        private const string CLAIM_TYPE = "http://aspire.sharepoint.com/acl";

        #endregion

        #region Public Properties

        /// <summary>
        /// Execution context for the method.
        /// </summary>
        public IExecutionContext ExecutionContext { get; set; }

        /// <summary>
        /// The instance of the LobSystem model object being used to calculate this method.
        /// </summary>
        public ILobSystemInstance LobSystemInstance { get; set; }

        /// <summary>
        /// The instance of the Method model object being used to calculate this method.
        /// </summary>
        public IMethodInstance MethodInstance { get; set; }

        #endregion

        #region Private Properties

        /// <summary>
        /// This is the property dictionary that is passed in from the _lobSystemInstance
        /// </summary>
        private INamedPropertyDictionary _lobSystemInstanceProperties { get; set; }

        /// <summary>
        /// CrawlSettings is a helper class to match up values.
        /// </summary>
        private CrawlSettings _crawlSettings { get; set; }

        /// <summary>
        /// Checks to see if Init is already called this service request.
        /// </summary>
        private bool _isInitialized { get; set; }

        #endregion

        #region Private Variables

        /// <summary>
        /// Logger used in Plugin
        /// </summary>
        private readonly ILogWriter logWriter = UlsLogWriter.Instance;

        /// <summary>
        /// Logic instance used in Plugin
        /// </summary>
        private readonly DocumentLogic documentLogic = new DocumentLogic();

        #endregion

        public StagerBDCPlugin()
        {
            logWriter.LogInfo("Initializing StagerBDC Plugin");
            InitProperties();
        }

        /// <summary>
        /// Get Aspire Document
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public AspireDocument GetAspireDocument(string id)
        {
            InitProperties();
            try
            {
                logWriter.LogVerbose("Invoke service method: GetAspireDocument({0})", id);

                // Retrieve Aspire Document
                DocumentBdo docBdo = documentLogic.GetDocument(id, _crawlSettings);

                // Translate the Document from BDO to a Stager Document
                return TranslateDocumentBdoToAspireDocument(docBdo, _crawlSettings.ClaimsIssuer, _crawlSettings.UseFullName);
            }
            catch (Exception ex)
            {
                logWriter.LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Gets AspireDocuments
        /// </summary>
        /// <returns></returns>
        public IEnumerable<AspireDocument> GetAspireDocuments()
        {
            InitProperties();
            try
            {
                logWriter.LogInfo("Invoke service method: GetAspireDocuments()");

                // The lastTransactionId and endOfList starting values are passed by ref and
                // overwritten by GetDocuments before they are saved.
                string lastTransactionId = string.Empty;
                bool endOfList = true;
                // Retrieve the BDO AspireDocuments
                IList<DocumentBdo> docBdoList = documentLogic.GetDocuments(_crawlSettings, ref lastTransactionId, ref endOfList);

                // Create a list of Stager Aspire Documents
                List<AspireDocument> aspireDocuments = new List<AspireDocument>();
                foreach (var docBdo in docBdoList)
                {
                    try
                    {
                        // Translate the Document from BDO to a Stager Document
                        AspireDocument document = TranslateDocumentBdoToAspireDocument(docBdo, _crawlSettings.ClaimsIssuer, _crawlSettings.UseFullName);
                        // Translation returns null on any error other than
                        // ObjectNotFoundException, so documents that fail are silently left out.
                        if (document != null)
                        {
                            aspireDocuments.Add(document);
                        }
                    }
                    // Seen in Windows Active Directory repositories If direcory was created but no permissions are accessible, set the item to not found. 
                    catch (ObjectNotFoundException)
                    {
                        logWriter.LogError("Document [{0}] labeled as not found for security reasons.", docBdo.Id);
                        continue;
                    }
                }

                // Progress is saved only after the whole batch has been fetched and translated. If
                // the fetch throws, the previous position is kept.
                documentLogic.SaveLastTransactionId(_crawlSettings, lastTransactionId, endOfList);
                return aspireDocuments;
            }
            catch (Exception ex)
            {
                logWriter.LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Get deleted aspire documents from Repository
        /// </summary>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        public IEnumerable<string> GetDeletedAspireDocuments(ref DateTime timestamp)
        {
            InitProperties();
            try
            {
                string lastTransactionId = null;
                logWriter.LogInfo("Invoke service method: GetDeletedAspireDocuments({0})", timestamp.ToString("yyyyMMddHHmmss"));

                bool endOfList = true;
                string[] ids = documentLogic.GetDeletedDocuments(_crawlSettings, ref lastTransactionId, ref endOfList);
                logWriter.LogInfo("Storing last transaction Id");
                // Deleted documents advance the same stored transaction id as GetAspireDocuments.
                documentLogic.SaveLastTransactionId(_crawlSettings, lastTransactionId, endOfList);

                return ids;
            }
            catch (Exception ex)
            {
                logWriter.LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Get New Aspire Documents from repository
        /// </summary>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        public IEnumerable<string> GetNewAspireDocuments(ref DateTime timestamp)
        {
            InitProperties();
            try
            {
                // The cache for the storage unit is cleared at the start of each new-items pass,
                // before the ids are fetched.
                documentLogic.ClearCache(_crawlSettings.StorageUnitName);

                logWriter.LogInfo("Invoke service method: GetNewAspireDocuments({0})", timestamp.ToString("yyyyMMddHHmmss"));
                return documentLogic.GetNewDocuments(_crawlSettings);
            }
            catch (Exception ex)
            {
                logWriter.LogError(ex);
                throw;
            }
        }

        #region Private Methods

        private void InitProperties()
        {
            try
            {
                Logger.Instance = logWriter;

                // Settings load once per instance, and only after the BDC runtime has set
                // LobSystemInstance. The call from the constructor therefore only logs that the
                // properties are not available yet.
                if (_isInitialized == false && this.LobSystemInstance != null)
                {
                    if (_lobSystemInstanceProperties == null)
                    {
                        _lobSystemInstanceProperties = LobSystemInstance.GetProperties();
                    }
                    _crawlSettings = new CrawlSettings();
                    _crawlSettings.RepositoryUrl = GetStringProperty(_lobSystemInstanceProperties, "RepositoryUrl");
                    // A non-numeric BatchSize or MaxBatchesToProcess, or a non-boolean
                    // UseFullName, throws here. The catch below logs it and the call fails with it,
                    // _isInitialized stays false, and the load is retried on the next call.
                    _crawlSettings.BatchSize = int.Parse(GetStringProperty(_lobSystemInstanceProperties, "BatchSize", BatchDaoConstants.DEFAULT_BATCH_SIZE.ToString()));
                    _crawlSettings.MaxBatchesToProcess = int.Parse(GetStringProperty(_lobSystemInstanceProperties, "MaxBatchesToProcess", "100"));
                    _crawlSettings.RepositoryCertPath = GetStringProperty(_lobSystemInstanceProperties, "RepositoryCertPath");
                    _crawlSettings.RepositoryCertPassword = GetStringProperty(_lobSystemInstanceProperties, "RepositoryCertPassword");
                    _crawlSettings.StorageUnitName = GetStringProperty(_lobSystemInstanceProperties, "StorageUnitName");
                    _crawlSettings.StorageUnitScope = GetStringProperty(_lobSystemInstanceProperties, "StorageUnitScope");
                    // With no ClaimsIssuer configured, "public" is used, which means documents get
                    // no security descriptor.
                    _crawlSettings.ClaimsIssuer = GetStringProperty(_lobSystemInstanceProperties, "ClaimsIssuer", "public");
                    _crawlSettings.UseFullName = bool.Parse(GetStringProperty(_lobSystemInstanceProperties, "UseFullName", "false"));
                    _crawlSettings.StorageUnit = new StorageUnit() { Name = _crawlSettings.StorageUnitName, Scope = _crawlSettings.StorageUnitScope };

                    _crawlSettings.StagingRepository = GetRepository();
                    _isInitialized = true;

                    // The certificate password is read but deliberately left out of this log text.
                    string properties = string.Format(@"
RepositoryUrl: {0}
BatchSize: {1}
MaxBatchesToProcess: {2}
RepositoryCertPath: {3}
StorageUnitName: {4}
StorageUnitScope: {5}
ClaimsIssuer: {6}
UseFullName: {7}", _crawlSettings.RepositoryUrl, _crawlSettings.BatchSize, _crawlSettings.MaxBatchesToProcess, _crawlSettings.RepositoryCertPath, _crawlSettings.StorageUnitName, _crawlSettings.StorageUnitScope, _crawlSettings.ClaimsIssuer, _crawlSettings.UseFullName.ToString());

                    logWriter.LogInfo("Properties loaded: {0}", properties);
                }
                else if (LobSystemInstance == null)
                {
                    logWriter.LogInfo("Model properties not available yet");
                }
            }
            catch (Exception ex)
            {
                logWriter.LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Shortcut to get a string property from the property dictionary.
        /// </summary>
        /// <param name="propertyDictionary"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        private string GetStringProperty(INamedPropertyDictionary propertyDictionary, string propertyName)
        {
            return GetStringProperty(propertyDictionary, propertyName, string.Empty);
        }

        private string GetStringProperty(INamedPropertyDictionary propertyDictionary, string propertyName, string defaultValue)
        {
            // The stored value is converted with ToString, so non-string properties are returned
            // in their string form.
            if (propertyDictionary.ContainsKey(propertyName))
                return propertyDictionary[propertyName].ToString();
            else
                return defaultValue;
        }

        /// <summary>
        /// Gets a repository object built from properties provided by BDC connection
        /// </summary>
        /// <returns></returns>
        private Repository GetRepository()
        {
            try
            {
                return new Repository
                {
                    Url = _crawlSettings.RepositoryUrl,
                    CertificatePath = _crawlSettings.RepositoryCertPath,
                    CertificatePassword = _crawlSettings.RepositoryCertPassword
                };
            }
            catch (Exception ex)
            {
                logWriter.LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Translate Document from BDO to Aspire Documents
        /// </summary>
        /// <param name="documentBdo"></param>
        /// <returns></returns>
        private AspireDocument TranslateDocumentBdoToAspireDocument(DocumentBdo documentBdo, string claimsIssuer, bool useFullName)
        {
            AspireDocument document = null;
            try
            {
                document = new AspireDocument
                {
                    Content = documentBdo.Content,
                    CrawledProperties = GetCrawledProperties(documentBdo.CrawledProperties),
                    DocumentId = documentBdo.Id,
                    LastModifiedTime = documentBdo.LastModifiedTime,
                    Url = EncodeDocumentPath(documentBdo.Url),
                    SecurityDescriptor = GenerateSecurityDescriptor(documentBdo, claimsIssuer, useFullName),
                    UsesPluggableAuth = GetUsesPluggableAuth(claimsIssuer)
                };
            }
            catch (ObjectNotFoundException)
            {
                // This is rethrown so that callers can tell a security lookup failure apart from
                // other translation errors, which return null.
                throw;
            }
            catch (Exception ex)
            {
                logWriter.LogError(ex);
                return null;
            }

            return document;
        }

        /// <summary>
        /// Retrieves the crawled properties from a dictionary.
        /// </summary>
        /// <param name="dictionary"></param>
        /// <returns></returns>
        private CrawledProperty[] GetCrawledProperties(IDictionary<string, List<string>> dictionary)
        {
            List<CrawledProperty> crawledProperties = new List<CrawledProperty>();
            if (dictionary == null)
            {
                return crawledProperties.ToArray();
            }

            foreach (var entry in dictionary)
            {
                // A key with several values becomes one CrawledProperty per value, all with the
                // same name.
                foreach (string entryValue in entry.Value)
                {
                    crawledProperties.Add(new CrawledProperty { PropertyName = entry.Key, PropertyValue = entryValue });
                }
            }

            return crawledProperties.ToArray();
        }

        /// <summary>
        /// Encodes the '.' characters found in the path portion of the url.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private string EncodeDocumentPath(string url)
        {
            // Group 1 is the scheme, credentials, host and port. Group 12 is the path together
            // with any query and fragment.
            Regex re = new Regex(@"^(((http|https|ftp):\/\/)?((.*?):(.*?)@)?([a-zA-Z0-9][a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])((\.[a-zA-Z0-9][a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])*)(:([0-9]{1,5}))?)((\/.*?)(\?(?:.*?))?(?:\#(?:.*))?)?$"); //This is the regex that we call to match the entity we're encoding.     
            System.Text.RegularExpressions.Match m = re.Match(url);
            // Match never returns null. When there is no match, group 12 has an empty Value, so
            // the url is returned unchanged.
            if (m != null)
            {
                Group hostGroup = m.Groups[1];  //This is from above so we don't just lose all our information.
                Group pathGroup = m.Groups[12];  //12 is the group that is the remaining path. 
                if (pathGroup != null)
                {
                    string path = pathGroup.Value;
                    if (path.Contains("."))  //Check if we in fact have a string to change and if so, we change it
                    {
                        path = path.Replace(".", "%2E");
                        return hostGroup.Value + path;
                    }
                }
            }

            return url;
        }

        /// <summary>
        /// Generate the security descriptor for the document based on the various acls found
        /// </summary>
        /// <param name="documentBdo"></param>
        /// <returns></returns>
        private byte[] GenerateSecurityDescriptor(DocumentBdo documentBdo, string claimsIssuer, bool useFullName)
        {
            // This is checked before the issuer is validated, so a document with no ACLs gets null
            // even when the issuer is blank.
            if (documentBdo.DocumentAcls.Count == 0)
            {
                logWriter.LogVerbose("No ACLs found for document: {0}", documentBdo.Id);
                return null;
            }

            if (String.IsNullOrEmpty(claimsIssuer) || String.IsNullOrWhiteSpace(claimsIssuer))
            {
                throw new ArgumentException("The claimsIssuer argument is invalid");
            }
            switch (claimsIssuer)
            {
                case "windows":
                    {
                        string username = WindowsIdentity.GetCurrent().Name;
                        NTAccount loggedInNtAccount = new NTAccount(username.Split('\\')[0], username.Split('\\')[1]);
                        SecurityIdentifier ownerSid = (SecurityIdentifier)loggedInNtAccount.
                            Translate(typeof(SecurityIdentifier));
                        CommonSecurityDescriptor securityAcl = new CommonSecurityDescriptor(false,
                             false,ControlFlags.None,ownerSid,null,null,null);
                        byte[] result;
                        try
                        {
                            // Restrict everyone by default
                            logWriter.LogVerbose("Deny access to all users, for document: {0}", documentBdo.Id);
                            // The descriptor starts with an empty DACL, so this removal leaves it
                            // unchanged. Access comes only from the Allow entries added below.
                            SecurityIdentifier worldSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                            securityAcl.DiscretionaryAcl.RemoveAccess(
                                AccessControlType.Allow, worldSid, -1, InheritanceFlags.None, PropagationFlags.None);
                            // Add custom Acls
                            foreach (var documentAcl in documentBdo.DocumentAcls)
                            {
                                try
                                {
                                    // Only true entries grant access. False entries are skipped,
                                    // which has the same effect as not granting access.
                                    if (documentAcl.Value == true)
                                    {
                                        logWriter.LogVerbose("Add access to user/group: {0}, for document: {1}", documentAcl.Key, documentBdo.Id);
                                        string[] accountNameSplitted = documentAcl.Key.Split('\\');
                                        NTAccount ntAccount = null;
                                        if (accountNameSplitted.Length > 1)
                                        {
                                            ntAccount = new NTAccount(accountNameSplitted[0], accountNameSplitted[1]);
                                        }
                                        else
                                        {
                                            ntAccount = new NTAccount(documentAcl.Key);
                                        }
                                        SecurityIdentifier sid = (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));
                                        logWriter.LogVerbose("SID {0} for user/group {1}", sid.ToString(), documentAcl.Key);
                                        securityAcl.DiscretionaryAcl.AddAccess(
                                            AccessControlType.Allow, sid, -1, InheritanceFlags.None, PropagationFlags.None);
                                        logWriter.LogVerbose("Access granted to {0} - {1}", documentAcl.Key, sid.ToString());
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logWriter.LogError(ex);
                                    // A failure to resolve one account is rethrown as
                                    // ObjectNotFoundException, which passes the outer catch below
                                    // so that no partial descriptor is emitted.
                                    throw new ObjectNotFoundException(String.Format("Unable to add access information to [{0}] for document [{1}]", documentAcl.Key, documentBdo.Id), ex);
                                }
                            }
                        }
                        catch (ObjectNotFoundException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            logWriter.LogError("Failed to generate security descriptor for document: {0}", documentBdo.Id);
                            logWriter.LogError(ex);
                        }
                        result = new byte[securityAcl.BinaryLength];
                        securityAcl.GetBinaryForm(result, 0);
                        return result;
                    }
                case "aspire":
                    {
                        return GetCustomSecurityAcl(documentBdo, claimsIssuer);
                    }
                case "public":
                // "public" and any unrecognised issuer yield no descriptor.
                default:
                    {
                        return null;
                    }
            }
        }

        /// <summary>
        /// Get Custom security Acl with a generic claim type
        /// </summary>
        /// <param name="documentBdo"></param>
        /// <param name="claimsIssuer"></param>
        /// <returns></returns>
        private byte[] GetCustomSecurityAcl(DocumentBdo documentBdo, string claimsIssuer)
        {
            byte[] result = null;
            // Only the "aspire" issuer produces bytes here; any other issuer returns null, meaning
            // no descriptor.
            if (!String.IsNullOrEmpty(claimsIssuer) && claimsIssuer.Equals("aspire"))
            {
                using (MemoryStream memStream = new MemoryStream())
                {
                    StringBuilder aclKeys = new StringBuilder();
                    BinaryWriter binaryWriter = new BinaryWriter(memStream);
                    foreach (var documentAcl in documentBdo.DocumentAcls)
                    {
                        string key = documentAcl.Key;
                        // Keys that begin with a backslash get a leading dot, so "\group" becomes
                        // ".\group".
                        if (key.StartsWith(@"\"))
                        {
                            key = "." + key;
                        }
                        // This builder only feeds the verbose log line below; it does not affect
                        // the output bytes.
                        aclKeys.Append(" " + key);
                        AddClaimAcl(binaryWriter, documentAcl.Value, CLAIM_TYPE, key, claimsIssuer);
                    }
                    logWriter.LogVerbose(string.Format("Added to document: {0} Acls: {1}", documentBdo.Id, aclKeys.ToString()));
                    // Flush before ToArray so that every written entry is in the stream.
                    binaryWriter.Flush();
                    result = memStream.ToArray();
                    logWriter.LogVerbose("ACL output: " + result.ToString());
                }
            }
            return result;
        }

        /// <summary>
        /// Adds a claim-based access control entry to a memory stream containing a stream of these entires.
        /// </summary>
        /// <param name="dest">The memory output stream holding the resulting data.</param>
        /// <param name="isAllow">true for an allow record, false for a deny record.</param>
        /// <param name="claimType">The claim type for the access control list entry.</param>
        /// <param name="claimValue">The claim value for the access control list entry. If null or empty, no processing will be done.</param>
        /// <param name="claimIssuer">The claim issuer for the access control list entry.</param>
        private static void AddClaimAcl(BinaryWriter dest, bool isAllow, string claimType, string claimValue, string claimIssuer)
        {
            // Empty or null claim values write nothing, so the stream can end up with fewer
            // entries than the document has ACLs, or be empty.
            if (string.IsNullOrEmpty(claimValue))
            {
                return;
            }
            // Each entry is written as: a type byte (0 allow, 1 deny), a byte fixed at 1, then
            // value, claim type, value type and issuer, each as an Int32 character count followed
            // by UTF-16 bytes. The counts are characters, not bytes, so "ab" is written as 2
            // followed by 4 bytes.
            dest.Write(isAllow ? (byte)0 : (byte)1);
            dest.Write((byte)1);
            dest.Write(claimValue.Length);
            dest.Write(Encoding.Unicode.GetBytes(claimValue));
            dest.Write(claimType.Length);
            dest.Write(Encoding.Unicode.GetBytes(claimType));
            dest.Write(@"http://www.w3.org/2001/XMLSchema#string".Length);
            dest.Write(Encoding.Unicode.GetBytes(@"http://www.w3.org/2001/XMLSchema#string"));
            dest.Write(claimIssuer.Length);
            dest.Write(Encoding.Unicode.GetBytes(claimIssuer));

        }

        /// <summary>
        /// Determines whether the claims issuer uses pluggable authentication
        /// </summary>
        /// <param name="claimsIssuer"></param>
        /// <returns></returns>
        private bool GetUsesPluggableAuth(string claimsIssuer)
        {
            // Any issuer other than "windows" or "public", such as "aspire", counts as pluggable
            // authentication. A null issuer would throw here.
            return !(claimsIssuer.Equals("windows") || claimsIssuer.Equals("public"));
        }

        #endregion

    }
}
