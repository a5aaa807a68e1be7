/*
 * Runs the connector or the security trimmer from the command line, where the first argument picks
 * full, incremental, get or trim. The connector gets the LobSystemInstance properties of the model
 * file. The trimmer gets name~value pairs plus claims and saved profiles from the arguments. Main
 * reports any exception on standard error with exit code 1, and a wrong command or argument count
 * prints the usage and gives 2.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AspireSecurityTrimmer;
using DranoTro.StagerBDCPlugin.StagerBDCPluginModel;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.MetadataModel.Collections;
using Microsoft.IdentityModel.Claims;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.UserProfiles;

namespace ExampleHost {
  /// <summary>
  /// Does the host's part and no more: loads the connector as SharePoint's Business Connectivity
  /// Services does and calls one of its methods, or the security trimmer as SharePoint Search does
  /// for one query.
  /// </summary>
  public static class Program {
    private const string Usage = "Usage: ExampleHost.exe full | incremental | get ID | trim NAME~VALUE~... [--profile ACCOUNT=SAVED_ACCOUNT_NAME]... CLAIM_TYPE=VALUE...";

    public static int Main(string[] args) {
      string command = args.Length > 0 ? args[0] : string.Empty;
      try {
        return Run(command, args);
      } catch (Exception e) {
        Console.Error.WriteLine(e.Message);
        return 1;
      }
    }

    private static int Run(string command, string[] args) {
      if (command == "full") {
        foreach (AspireDocument document in LoadConnector().GetAspireDocuments()) {
          Print(document);
        }
      } else if (command == "incremental") {
        StagerBDCPlugin connector = LoadConnector();
        // GetNewAspireDocuments runs before GetDeletedAspireDocuments because the connector tests
        // show the stored position advancing after the deleted call, after which new ids come back
        // empty. Both calls share the one timestamp variable by ref.
        DateTime timestamp = DateTime.UtcNow;
        // ToArray reads each sequence once, since the ids are joined for printing and the new ones
        // are also looped over again.
        string[] newIds = connector.GetNewAspireDocuments(ref timestamp).ToArray();
        string[] deletedIds = connector.GetDeletedAspireDocuments(ref timestamp).ToArray();
        Console.WriteLine("New or updated: {0}", string.Join(", ", newIds));
        Console.WriteLine("Deleted: {0}", string.Join(", ", deletedIds));
        foreach (string id in newIds) {
          Print(connector.GetAspireDocument(id));
        }
      } else if (command == "get" && args.Length == 2) {
        Print(LoadConnector().GetAspireDocument(args[1]));
      } else if (command == "trim" && args.Length > 1) {
        // args[1] holds the trimmer's properties, and every later argument is a claim or a
        // --profile pair.
        foreach (Tuple<Claim, bool> access in Trim(args[1], args.Skip(2).ToArray())) {
          Console.WriteLine("{0} | {1} | {2}", access.Item1.ClaimType, access.Item1.Value, access.Item1.Issuer);
        }
      } else {
        Console.Error.WriteLine(Usage);
        return 2;
      }
      return 0;
    }

    /// <summary>
    /// The properties of the model's LobSystemInstance, as the host reads them.
    /// </summary>
    public static INamedPropertyDictionary ReadModelProperties(string modelFile) {
      XNamespace bdc = "http://schemas.microsoft.com/windows/2007/BusinessDataCatalog";
      NamedPropertyDictionary properties = new NamedPropertyDictionary();
      // Each element under the LobSystemInstance's Properties becomes an entry named by its Name
      // attribute, with the element's text as a string value; a later property of the same name
      // overwrites an earlier one.
      foreach (XElement property in XDocument.Load(modelFile).Descendants(bdc + "LobSystemInstance").Elements(bdc + "Properties").Elements()) {
        properties[(string)property.Attribute("Name")] = property.Value;
      }
      return properties;
    }

    /// <summary>
    /// The host creates the connector, then hands it the LobSystemInstance through
    /// IContextProperty before it calls a method.
    /// </summary>
    public static StagerBDCPlugin LoadConnector(INamedPropertyDictionary properties = null) {
      StagerBDCPlugin connector = new StagerBDCPlugin();
      // Without given properties, the model is read from StagerBDCPlugin.bdcm beside the
      // executable, not from the working directory.
      connector.LobSystemInstance = new LobSystemInstance(properties ?? ReadModelProperties(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StagerBDCPlugin.bdcm")));
      return connector;
    }

    /// <summary>
    /// Search initializes the trimmer with the properties given as New-SPEnterpriseSearchSecurityTrimmer's
    /// -Properties, then asks it for the claims of one query's identity.
    /// </summary>
    public static IEnumerable<Tuple<Claim, bool>> Trim(string properties, params string[] profilesAndClaims) {
      NameValueCollection staticProperties = new NameValueCollection();
      // Pairs are taken two at a time, so "ge~URL~useDomain~true" gives ge and useDomain, "ge~"
      // gives ge an empty value, and a trailing name without a value is dropped.
      string[] namesAndValues = properties.Split('~');
      for (int i = 0; i + 1 < namesAndValues.Length; i += 2) {
        staticProperties[namesAndValues[i]] = namesAndValues[i + 1];
      }
      List<Claim> claims = new List<Claim>();
      for (int i = 0; i < profilesAndClaims.Length; i++) {
        if (profilesAndClaims[i] == "--profile" && i + 1 < profilesAndClaims.Length) {
          // Splitting at the first '=' only lets the saved account name or claim value itself hold
          // '='. A profile or claim argument with no '=' throws on the missing second part, and
          // Main reports it.
          string[] accountNames = profilesAndClaims[++i].Split(new[] { '=' }, 2);
          UserProfile profile = new UserProfile();
          profile.Values["SPS-SavedAccountName"] = accountNames[1];
          // Profiles is static, so a profile added here stays for later calls in the same process.
          UserProfileManager.Profiles[accountNames[0]] = profile;
        } else {
          string[] typeAndValue = profilesAndClaims[i].Split(new[] { '=' }, 2);
          claims.Add(new Claim(typeAndValue[0], typeAndValue[1], System.Security.Claims.ClaimValueTypes.String, "SharePoint", "SharePoint"));
        }
      }
      AspireSecurityPreTrimmer trimmer = new AspireSecurityPreTrimmer();
      trimmer.Initialize(staticProperties, new SearchServiceApplication());
      return trimmer.AddAccess(new Dictionary<string, object>(), new ClaimsIdentity(claims));
    }

    private static void Print(AspireDocument document) {
      Console.WriteLine("Document {0}", document.DocumentId);
      Console.WriteLine("  Url: {0}", document.Url);
      Console.WriteLine("  LastModifiedTime: {0:o}", document.LastModifiedTime);
      Console.WriteLine("  Content: {0}", document.Content);
      Console.WriteLine("  UsesPluggableAuth: {0}", document.UsesPluggableAuth);
      foreach (CrawledProperty property in document.CrawledProperties) {
        Console.WriteLine("  {0}: {1}", property.PropertyName, property.PropertyValue);
      }
      Console.WriteLine("  SecurityDescriptor: {0}", document.SecurityDescriptor == null ? "(none)" : Convert.ToBase64String(document.SecurityDescriptor));
    }
  }
}
