// Stand-in for the group expansion service that the security trimmer (AspireSecurityTrimmer) asks:
// a small HTTP server that answers GET ?username=U with XML holding one <group> element for each
// group of U, read from a text file of users and their groups.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace GroupExpansion {
  public static class Program {
    public const string DefaultUrl = "http://localhost:50505/groupExpansion";

    public static void Main(string[] args) {
      Stubs.Listener.Run(args, "Usage: GroupExpansion.exe USERS_FILE [BASE_URL]", DefaultUrl, Start);
    }

    /// <summary>
    /// Starts answering under url; close the returned listener to end.
    /// </summary>
    public static HttpListener Start(string url, string usersFile) {
      return Stubs.Listener.Start(url, context => {
        XElement groups = new XElement("groups", GroupsOf(usersFile, context.Request.QueryString["username"]).Select(group => new XElement("group", group)));
        byte[] bytes = Encoding.UTF8.GetBytes(groups.ToString());
        context.Response.ContentType = "text/xml";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
      });
    }

    /// <summary>
    /// Each line of the file is a user, a colon, then the user's groups separated by commas; a user
    /// that the file does not hold has no groups.
    /// </summary>
    private static IEnumerable<string> GroupsOf(string usersFile, string user) {
      foreach (string line in File.ReadAllLines(usersFile)) {
        int colon = line.IndexOf(':');
        if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), user, StringComparison.OrdinalIgnoreCase)) {
          return line.Substring(colon + 1).Split(',').Select(group => group.Trim()).Where(group => group.Length > 0);
        }
      }
      return Enumerable.Empty<string>();
    }
  }
}
