/*
 * Declares a disposable, asynchronous lookup between text strings and integer IDs in both
 * directions.
 */
using System;
using System.Threading.Tasks;

namespace welveTo.Services {
    public interface ITextService : IDisposable {
        Task<int> GetTextId(string text);
        Task<string> GetText(int id);
    }
}
