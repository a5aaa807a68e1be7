using DranoTro.SharePoint.BDC.LogWriter;

namespace DranoTro.SharePoint.BDC.AspireDal
{
    /// <summary>
    /// Provides Batch Dao constants
    /// </summary>
    public class BatchDaoConstants
    {
       /// <summary>
       /// The DEFAULT_MAX_BATCH_COUNT
       /// </summary>
       public const int DEFAULT_MAX_BATCH_COUNT = 10;
       /// <summary>
       /// The DEFAULT_BATCH_SIZE
       /// </summary>
       public const int DEFAULT_BATCH_SIZE = 10;
    }
}
