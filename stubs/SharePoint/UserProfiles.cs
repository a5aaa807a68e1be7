// Stand-in for SharePoint's own user profile service: profiles are the host's data, held in
// memory; the host adds them to UserProfileManager.Profiles.
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace Microsoft.Office.Server.UserProfiles {
  public class UserProfileManager {
    /// <summary>
    /// The profiles by account name.
    /// </summary>
    public static readonly IDictionary<string, UserProfile> Profiles = new Dictionary<string, UserProfile>(StringComparer.OrdinalIgnoreCase);

    public UserProfileManager(SPServiceContext serviceContext) {
    }

    public UserProfile GetUserProfile(string accountName) {
      UserProfile profile;
      if (!Profiles.TryGetValue(accountName, out profile)) {
        throw new KeyNotFoundException("No user profile for " + accountName);
      }
      return profile;
    }
  }

  public class UserProfile {
    /// <summary>
    /// The profile's values by property name.
    /// </summary>
    public IDictionary<string, string> Values { get; } = new Dictionary<string, string>();

    public ProfileValueCollection GetProfileValueCollection(string propertyName) {
      return new ProfileValueCollection(Values[propertyName]);
    }
  }

  public class ProfileValueCollection {
    private readonly string value;

    public ProfileValueCollection(string value) {
      this.value = value;
    }

    public override string ToString() {
      return value;
    }
  }
}
