using iChen.Persistence.Cloud;

namespace welveTo.Services
{
  /// <summary>
  /// Cloud Shared Cache
  /// </summary>
  public class CloudSharedCache : CloudCache
  {
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="config">Configuration</param>
    public CloudSharedCache(IConfig config) : base(config.CloudCache_Connection) { }
  }
};
