using iChen.Persistence;

namespace welveTo.Services
{
  /// <summary>
  /// In-Memory Shared Cache
  /// </summary>
  public class InMemorySharedCache : InMemoryCache
  {
    /// <summary>
    /// Constructor
    /// </summary>
    public InMemorySharedCache() { }
  }
};
