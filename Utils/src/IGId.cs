/*
 * Exposes only a Guid, which FilterBuilder's Guid overload matches subscribers against.
 */
using System;
namespace Utils
{
    public interface IGId
    {
        Guid GID { get; }
    }
}
