// Stand-in for the Business Connectivity Services types that SharePoint ships: only what this
// project calls, and what the host hands a connector.
using System;
using System.Collections.Generic;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.MetadataModel.Collections;
using Microsoft.BusinessData.Runtime;

namespace Microsoft.BusinessData.MetadataModel.Collections {
  public interface INamedPropertyDictionary : IDictionary<string, object> {
  }

  public class NamedPropertyDictionary : Dictionary<string, object>, INamedPropertyDictionary {
  }
}

namespace Microsoft.BusinessData.MetadataModel {
  public interface IMethodInstance {
  }

  public interface ILobSystemInstance {
    INamedPropertyDictionary GetProperties();
  }

  /// <summary>
  /// A LobSystemInstance of the model, with the properties that the model gives it.
  /// </summary>
  public class LobSystemInstance : ILobSystemInstance {
    private readonly INamedPropertyDictionary properties;

    public LobSystemInstance(INamedPropertyDictionary properties) {
      this.properties = properties;
    }

    public INamedPropertyDictionary GetProperties() {
      return properties;
    }
  }
}

namespace Microsoft.BusinessData.Runtime {
  public interface IExecutionContext {
  }

  public class ObjectNotFoundException : Exception {
    public ObjectNotFoundException(string message, Exception innerException)
      : base(message, innerException) {
    }
  }
}

namespace Microsoft.BusinessData.SystemSpecific {
  /// <summary>
  /// The host sets these on a connector's instance before it calls a method.
  /// </summary>
  public interface IContextProperty {
    IExecutionContext ExecutionContext { get; set; }

    ILobSystemInstance LobSystemInstance { get; set; }

    IMethodInstance MethodInstance { get; set; }
  }
}
