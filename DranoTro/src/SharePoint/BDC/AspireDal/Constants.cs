namespace DranoTro.SharePoint.BDC.AspireDal{
  /// <summary>
  /// Definition of all BCS constants
  /// </summary>
  public class Constants {
     /// <summary>
     /// The INCLUDE_FIRST_DOCUMENT
     /// </summary>
     public const string INCLUDE_FIRST_DOCUMENT = "includeFirstDocument";
     /// <summary>
     /// The CONTENT
     /// </summary>
     public const string CONTENT = "content";
     /// <summary>
     /// The PUBLISHER
     /// </summary>
     public const string PUBLISHER = "publisher";
     /// <summary>
     /// The TOKEN
     /// </summary>
     public const string TOKEN = "token";
     /// <summary>
     /// The TYPE_PROPERTY
     /// </summary>
     public const string TYPE_PROPERTY = "type";
     /// <summary>
     /// The RECORD_ID_PROPERTY
     /// </summary>
     public const string RECORD_ID_PROPERTY = "recordId";

     /// <summary>
     /// The DELETE_ACTION
     /// </summary>
     public const string DELETE_ACTION = "delete";
   }

}
