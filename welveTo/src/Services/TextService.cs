using iChen.Persistence.Server;
using System;
using System.Threading.Tasks;

namespace welveTo.Services
{
  /// <summary>
  /// Text Service
  /// </summary>
  public class TextService : ITextService, IDisposable
  {
    /// <summary>
    /// Text Map Cache
    /// </summary>
    private readonly TextMapCache cache;

    /// <summary>
    /// Constructor
    /// </summary>
    public TextService() { cache = new TextMapCache(); }

    /// <summary>
    /// Dispose
    /// </summary>
    public void Dispose() { }

    /// <summary>
    /// Get Text Id
    /// </summary>
    /// <param name="text">Text</param>
    /// <returns>Text Id</returns>
    public async Task<int> GetTextId(string text) { return (await cache.GetTextIdAsync(text).ConfigureAwait(false)); }

    /// <summary>
    /// Get Text
    /// </summary>
    /// <param name="id">Text Id</param>
    /// <returns>Text</returns>
    public async Task<string> GetText(int id) { return (await cache.GetTextAsync(id).ConfigureAwait(false)); }
  }
};
