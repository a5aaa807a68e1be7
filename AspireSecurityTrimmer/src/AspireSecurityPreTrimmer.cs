/*
 * Adds group-based ACL claims to a SharePoint search query for the querying user. It reads a user
 * identifier from the identity's claims, asks an HTTP group-expansion service for that user's
 * groups, and returns each group as a claim. Initialize reads the static properties and creates
 * the event log that every later method writes to, so it must run before AddAccess. AddAccess
 * calls GetUserId, then GetMembership, which may strip a domain prefix and then calls
 * GetAclsFromAspire to read group names from the XML reply. Failed identity lookups or requests
 * are logged and give an empty id or an empty group list.
 */
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.Search.Query;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Xml;
using System.Net;
using System.Xml.XPath;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;
using Microsoft.IdentityModel.Claims;
using Microsoft.Office.Server.UserProfiles;

namespace AspireSecurityTrimmer {
  public class AspireSecurityPreTrimmer: ISecurityTrimmerPre {
    #region Instance variables and Constants
    /// <summary>
    /// Claim type given to every ACL claim that AddAccess returns.
    /// </summary>
    private string _claimType = "http://aspire.sharepoint.com/acl";
    private string _claimIssuer = "aspire";
    private string _claimValueType = System.Security.Claims.ClaimValueTypes.String;
    private string _groupExpansionLocation = "http://localhost:50505/groupExpansion";
    /// <summary>
    /// The length is checked before each append, so the logged claim text can run past this limit
    /// by one entry before "&lt;more&gt;" is added.
    /// </summary>
    private static int MAX_CLAIM_STRING_SIZE = 10000;
    /// <summary>
    /// Passed straight to HttpWebRequest.Timeout, so the unit is milliseconds.
    /// </summary>
    private int _groupExpansionTimeout = 100000; // ms, default is 100 seconds
    private string _loginNameClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/loginname";
    private string _userIdClaimType = "http://schemas.microsoft.com/sharepoint/2009/08/claims/userid";
    private string _claimProviderContext = "http://sharepoint.microsoft.com/claims/2012/02/claimprovidercontext";
    /// <summary>
    /// When false, GetMembership drops a "domain\" prefix before the group lookup.
    /// </summary>
    private bool _useDomain = false;
    /// <summary>
    /// When null, GetUserId fills this from the claim provider context the first time it needs it,
    /// and that value stays for every later call on this instance.
    /// </summary>
    private string _userProfileWebApp = null;
    private EventLog eventLog = null; 
    #endregion


    public void Initialize(NameValueCollection staticProperties, SearchServiceApplication searchApplication) { 
      eventLog = new System.Diagnostics.EventLog();
      // The source is set before the claimIssuer property is read, so it always takes the field's
      // initial issuer value.
      eventLog.Source = _claimIssuer;       
      eventLog.WriteEntry("Initializing Custom Trimmer", EventLogEntryType.Information);
      // Each property replaces its default only when present; a value that fails to parse is
      // logged and the default is kept.
      if (staticProperties.Get("ge") != null) {
        _groupExpansionLocation = staticProperties.Get("ge");
      }
      if (staticProperties.Get("useDomain") != null) {
        try {
          _useDomain = bool.Parse(staticProperties.Get("useDomain"));
        } catch (Exception e) {
          eventLog.WriteEntry("Error parsing 'useDomain' property, input value: " + staticProperties.Get("useDomain") + ". \n\nUsing default: " + _useDomain + "\n\nException: " + e.Message + "\n\nStackTrace: " + e.StackTrace, EventLogEntryType.Error);
        }
      }
      if (staticProperties.Get("claimIssuer") != null) {
        _claimIssuer = staticProperties.Get("claimIssuer");
      }
      if (staticProperties.Get("geTimeout") != null) {
        try {
          _groupExpansionTimeout = int.Parse(staticProperties.Get("geTimeout"));
        } catch (Exception e) {
          eventLog.WriteEntry("Error parsing 'geTimeout' property, input value: " + staticProperties.Get("geTimeout") + ". \nUsing default: " + _groupExpansionTimeout + "\n\nException: " + e.Message + "\n\nStackTrace: " + e.StackTrace, EventLogEntryType.Error);
        }
      }
      if (staticProperties.Get("userProfileWebApp") != null) {
        _userProfileWebApp = staticProperties.Get("userProfileWebApp");
      }
      eventLog.WriteEntry("Trimmer Properties: GE Location: " + _groupExpansionLocation + " UseDomain: " + _useDomain + " Claims Issuer: " + _claimIssuer + " GETimeout: " + _groupExpansionTimeout + " User Profile Web App: " + _userProfileWebApp, EventLogEntryType.Information);
    }

    public IEnumerable<Tuple<Claim, bool>> AddAccess(IDictionary<string, object> sessionProperties, IIdentity userIdentity) {

      // Check non-null identity
      if (userIdentity == null) {
        throw new NullReferenceException("Error: AddAccess method is called with an invalid user identity parameter");
      }

      // A linked list keeps the groups in the order the service returned them.
      LinkedList<Tuple<Claim, bool>> aclClaims = new LinkedList<Tuple<Claim, bool>>();

      // Get new ACLs for user Id
      string[] newAcls = GetMembership(GetUserId(userIdentity));
      eventLog.WriteEntry("Membership: " + String.Join(",", newAcls), EventLogEntryType.Information);

      if (newAcls != null) {
        foreach (string acl in newAcls) {
          // Each group becomes one string claim whose issuer and original issuer are both the
          // configured issuer, paired with false.
          aclClaims.AddLast(new Tuple<Claim, bool>(new Claim(_claimType, acl, _claimValueType, _claimIssuer, _claimIssuer), false));
        }
      }

      // Return Claims enumeration
      return aclClaims;
    }

    /// <summary>
    /// Finds the user id from the first claim of a recognised type, in the order the identity holds
    /// its claims. A non-claims identity gives an empty id.
    /// </summary>
    private string GetUserId(IIdentity userIdentity) {
      eventLog.WriteEntry("Getting user id for: " + userIdentity, EventLogEntryType.Information);

      // We will override our user ID if we find known user identifiers.
      string strUser = null;
      string context = null;

      IClaimsIdentity user = userIdentity as IClaimsIdentity;
      if (user != null) {
        String claimsString = "";
        // The provider context is only picked up from claims seen before the logging cut-off, so a
        // context claim after the limit is missed.
        foreach (Claim claim in user.Claims) {
          if (claimsString.Length < MAX_CLAIM_STRING_SIZE) {
            claimsString += "Claim Type: " + claim.ClaimType + " - Value: " + claim.Value + "\n";
            if (claim.ClaimType.Equals(_claimProviderContext))
            {
              context = claim.Value;
            }
          } else {
            claimsString += "<more>";
            break;
          }
        }
        eventLog.WriteEntry("Claims received from user identity: \n" + claimsString, EventLogEntryType.Information);

        // hunt for user identifier
        foreach (Claim claim in user.Claims) {
          if (claim != null) {
            if (SPClaimTypes.Equals(claim.ClaimType, SPClaimTypes.UserLogonName)) {
              // Windows mode auth.
              strUser = claim.Value; // domain\user format or could be UPN
              eventLog.WriteEntry("Windows Mode Claim: " + strUser, EventLogEntryType.Information);
              break;
            } else if (SPClaimTypes.Equals(claim.ClaimType, "http://schemas.microsoft.com/ws/2008/06/identity/claims/primarysid")) {
              // These are the primary SID for windows users who don't use a UPN
              strUser = claim.Value;
              eventLog.WriteEntry("Primary Sid: " + strUser, EventLogEntryType.Information);
              try {
                strUser = new SecurityIdentifier(strUser).Translate(typeof(NTAccount)).Value;
                eventLog.WriteEntry("Windows Legacy Claim: " + strUser, EventLogEntryType.Information);
                break;
              } catch (Exception e) {
                eventLog.WriteEntry(e.Message + "\n\n\n" + e.StackTrace, EventLogEntryType.Error);
                strUser = "";
                continue;
              }


            } else if (SPClaimTypes.Equals(claim.ClaimType, _userIdClaimType)) {
              // The "i:" prefix builds the account name used for the user profile lookup.
              strUser = "i:" + claim.Value;
              eventLog.WriteEntry("UserId claim: " + strUser, EventLogEntryType.Information);
              try {

                if(_userProfileWebApp == null) {

                  if(context != null)
                  {
                    // Storing the context in the field means later users reuse this web
                    // application, even if their own context differs.
                    _userProfileWebApp = context;
                  }
                  else
                  {
                    eventLog.WriteEntry("No User Profile web application or claims provider context available", EventLogEntryType.Error);
                    strUser = "";
                    continue;
                  }
                }
                
                // Need to run elevated; Application pool identity may not have access to User Profiles
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                  using(SPSite site = new SPSite(_userProfileWebApp))
                  {
                    eventLog.WriteEntry("Site URL for context initialization: " + site.Url, EventLogEntryType.Information);
                    UserProfile up = (new UserProfileManager(SPServiceContext.GetContext(site))).GetUserProfile(strUser);
                    // The id becomes the string form of the SPS-SavedAccountName value collection.
                    // If no profile is found, the resulting exception is caught below.
                    strUser = (up.GetProfileValueCollection("SPS-SavedAccountName")).ToString();
                    eventLog.WriteEntry("Windows Legacy Claim: " + strUser, EventLogEntryType.Information);
                  }
                });           
                
                break;
              } catch (Exception e) {
                eventLog.WriteEntry(e.Message + "\n\n\n" + e.StackTrace, EventLogEntryType.Error);
                strUser = "";
                continue;
              }
            } else if (claim.ClaimType.Equals(_loginNameClaimType)) {
              strUser = claim.Value;
              eventLog.WriteEntry("Login Name Claim: " + strUser, EventLogEntryType.Information);
              break;
            }
          }
        }
      }
      
      // Lowercasing makes the group-expansion key the same whatever case the claim carried; with
      // no known user identifier the key is empty.
      return (strUser ?? "").ToLower();

    }

    private string[] GetMembership(String key) {
      // Make the call to resolve groups to ACLS
      eventLog.WriteEntry("Getting membership for: " + key + " - Use Domain: " + _useDomain, EventLogEntryType.Information);
      // Only a backslash marks a domain, so a UPN such as "user1@dom" passes through unchanged.
      string userId = key;
      if (!_useDomain && userId.Contains("\\")) {
        userId = userId.Substring(userId.IndexOf("\\") + 1);
      }

      return GetAclsFromAspire(userId);
    }

    private String[] GetAclsFromAspire(String username) {
      try {
        
        // With no service location configured, no request is made and the user gets no extra
        // claims.
        if (String.IsNullOrEmpty(_groupExpansionLocation)) {
          return new String[0];
        }
        eventLog.WriteEntry("Request: " + _groupExpansionLocation + "?username=" + username, EventLogEntryType.Information);
        // The username is escaped for the query string, although the log line above shows it
        // unescaped.
        HttpWebRequest request = WebRequest.Create(_groupExpansionLocation + "?username=" + Uri.EscapeDataString(username)) as HttpWebRequest;
        
        request.Timeout = _groupExpansionTimeout;
        request.UserAgent = "AspireSecurityTrimmer";
        HttpWebResponse response = request.GetResponse() as HttpWebResponse;
        using (StreamReader readstream = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {

          List<String> acls = new List<string>(); 
          using (XmlReader reader = XmlReader.Create(readstream)) {
            while (reader.Read())
            {
              // Only elements named "group" count, wherever they sit in the response; an empty
              // <group/> adds nothing.
              if (reader.NodeType == XmlNodeType.Element && reader.Name.Equals("group") && !reader.IsEmptyElement) {

                // Moves to the group's first child node. Its text becomes the ACL; if that child
                // is not text, its Value (often "") is added.
                reader.Read();
                acls.Add(reader.Value);
              }
            }
            
            return acls.ToArray();
          }
        }
      } catch (Exception e) {
        eventLog.WriteEntry(e.Message + "\n\n\n" + e.StackTrace, EventLogEntryType.Error);
        return new string[0];
      }
    }
  }
}
