// Stand-in for SharePoint Search's own trimmer contract: only what this project calls.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Principal;
using Microsoft.IdentityModel.Claims;

namespace Microsoft.Office.Server.Search.Administration {
  public class SearchServiceApplication {
  }
}

namespace Microsoft.Office.Server.Search.Query {
  using Microsoft.Office.Server.Search.Administration;

  /// <summary>
  /// Search calls Initialize once, then AddAccess for each query; the claims returned are added to
  /// the user's own before results are trimmed.
  /// </summary>
  public interface ISecurityTrimmerPre {
    void Initialize(NameValueCollection staticProperties, SearchServiceApplication searchApplication);

    IEnumerable<Tuple<Claim, bool>> AddAccess(IDictionary<string, object> sessionProperties, IIdentity userIdentity);
  }
}
