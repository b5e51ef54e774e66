/*
 * Exposes the identity values that FilterBuilder compares to decide whether a subscriber gets an
 * event.
 */
using System;
namespace Utils
{
    public interface IEventFilter
    {
        string ID { get; }
        string IP { get; }
        int Port { get; }
        string OrgId { get; }
        CLIENT_TYPE ClientType { get; }
        Guid GID { get; }
    }
}
