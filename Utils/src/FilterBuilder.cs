/*
 * Builds dispatch callbacks that pass an event to a subscriber only when the subscriber's
 * Reference object matches given criteria. Each returned Action takes the subscriber, the sender
 * and the event arguments. On a match it calls the subscriber's MethodDelegate with the sender and
 * arguments; otherwise it does nothing. A subscriber whose Reference lacks the interface an
 * overload checks is skipped without error.
 */
using System;
namespace Utils
{
    public class FilterBuilder
    {
        /// <summary>
        /// Matches only when IP, port and client type all agree; the IP comparison is ordinal and
        /// case-sensitive.
        /// </summary>
        public static Action<Subscriber,object,BaseEventArgs> BuildFilter(string ip,int port ,CLIENT_TYPE clientType)
        {
              return ((sub, s, args) =>
                {
                    if (sub.Reference is IEventFilter)
                    {
                        var client = (IEventFilter)sub.Reference;
                        if (client.IP == ip && client.Port == port && client.ClientType == clientType)
                        {
                            sub.MethodDelegate(s, args);
                        }
                    }
                });

        }
        /// <summary>
        /// Matches every IEventFilter subscriber of the given client type, whatever its address or
        /// organisation.
        /// </summary>
        public static Action<Subscriber, object, BaseEventArgs> BuildFilter(CLIENT_TYPE clientType)
        {
            return ((sub, s, args) =>
            {
                if (sub.Reference is IEventFilter)
                {
                    var client = (IEventFilter)sub.Reference;
                    if (client.ClientType == clientType)
                    {
                        sub.MethodDelegate(s, args);
                    }
                }
            });

        }
        /// <summary>
        /// Passes a null ID, so the ID check is skipped and only organisation and type are
        /// compared.
        /// </summary>
        public static Action<Subscriber, object, BaseEventArgs> BuildFilter(string orgId ,  CLIENT_TYPE clientType)
        {
            return BuildFilter(orgId, null, clientType);
        }
        public static Action<Subscriber, object, BaseEventArgs> BuildFilter(string orgId,string ID, CLIENT_TYPE clientType)
        {
            return ((sub, s, args) =>
            {
                if (sub.Reference is IEventFilter)
                {
                    var client = (IEventFilter)sub.Reference;
                    if (client.ClientType != clientType)
                        return;
                    // Organisation ids must both be null or be equal ignoring case, so "ABC"
                    // matches "abc", but null never matches "abc".
                    if (client.OrgId == null  && orgId != null)
                        return;
                    if (orgId == null && client.OrgId != null)
                        return;
                    if (client.OrgId != null && !client.OrgId.Equals(orgId,StringComparison.InvariantCultureIgnoreCase))
                        return;

                    // A null ID works as a wildcard; otherwise the client's ID must be exactly
                    // equal.
                    if (ID != null && client.ID != ID)
                        return;

                    sub.MethodDelegate(s, args);
                }
            });

        }
        public static Action<Subscriber, object, BaseEventArgs> BuildFilter(Guid gId)
        {
            return ((sub, s, args) =>
            {
                // Only IGId is tested here, so a Reference that implements IEventFilter but not
                // IGId never matches, even though it has a GID.
                if (sub.Reference is IGId)
                {
                    var client = (IGId)sub.Reference;
                    if (client.GID == gId)
                    {
                        sub.MethodDelegate(s, args);
                    }
                }
            });

        }
    }
}
