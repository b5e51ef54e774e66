using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Utils;

namespace SimpleEventBroker
{
    /// <summary>
    /// Marks a public event whose raises are forwarded to every subscriber of the named event.
    /// </summary>
    [AttributeUsage(AttributeTargets.Event, AllowMultiple = true)]
    public class PublishesAttribute : Attribute
    {
        public string EventName { get; }
        public PublishesAttribute(string eventName) { EventName = eventName; }
    }

    /// <summary>
    /// Marks a public method (object sender, TArgs args) that is called when the named event is
    /// raised.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class SubscribesToAttribute : Attribute
    {
        public string EventName { get; }
        public SubscribesToAttribute(string eventName) { EventName = eventName; }
    }

    /// <summary>
    /// Joins publishers and subscribers by event name. The lists are copied on every change, so a
    /// raise works on a snapshot and no handler runs under the lock.
    /// </summary>
    public class EventBroker
    {
        private class Publication
        {
            public object Publisher;
            public Guid GID;
            public EventInfo Event;
            public Delegate Handler;
        }

        private class Forwarder
        {
            private readonly EventBroker broker;
            private readonly string eventName;
            public Forwarder(EventBroker broker, string eventName) { this.broker = broker; this.eventName = eventName; }
            public void Handle(object sender, EventArgs args) => broker.Fire(eventName, sender, args);
        }

        private static readonly MethodInfo ForwarderHandle = typeof(Forwarder).GetMethod(nameof(Forwarder.Handle));

        private readonly object sync = new object();
        private Dictionary<string, Subscriber[]> subscribers = new Dictionary<string, Subscriber[]>();
        private List<Publication> publications = new List<Publication>();

        /// <summary>
        /// Wires every [Publishes] event and [SubscribesTo] method of the object, inherited ones
        /// included.
        /// </summary>
        public void Register(object item)
        {
            var gid = (item as IGId)?.GID ?? Guid.Empty;
            var type = item.GetType();

            foreach (var ev in type.GetEvents(BindingFlags.Public | BindingFlags.Instance))
            {
                foreach (PublishesAttribute attr in ev.GetCustomAttributes(typeof(PublishesAttribute), true))
                {
                    var handler = Delegate.CreateDelegate(ev.EventHandlerType, new Forwarder(this, attr.EventName), ForwarderHandle);
                    ev.AddEventHandler(item, handler);
                    lock (sync)
                        publications = new List<Publication>(publications) { new Publication { Publisher = item, GID = gid, Event = ev, Handler = handler } };
                }
            }

            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                foreach (SubscribesToAttribute attr in method.GetCustomAttributes(typeof(SubscribesToAttribute), true))
                {
                    var sub = new Subscriber(item, gid, DelegateBuilder.BuildDelegate<Action<object, object>>(item, method));
                    lock (sync)
                    {
                        var copy = new Dictionary<string, Subscriber[]>(subscribers);
                        copy[attr.EventName] = copy.TryGetValue(attr.EventName, out var list) ? list.Concat(new[] { sub }).ToArray() : new[] { sub };
                        subscribers = copy;
                    }
                }
            }
        }

        /// <summary>
        /// Calls each subscriber of the event. Arguments that ask for filtering let their Filter
        /// decide, and the Filter calls the subscriber itself when it passes.
        /// </summary>
        public void Fire(string eventName, object sender, EventArgs args)
        {
            if (!subscribers.TryGetValue(eventName, out var list))
                return;

            var filtered = args as BaseEventArgs;
            foreach (var sub in list)
            {
                try
                {
                    if (filtered != null && filtered.ApplyFilter && filtered.Filter != null)
                        filtered.Filter(sub, sender, filtered);
                    else
                        sub.MethodDelegate(sender, args);
                }
                catch (Exception ex)
                {
                    // One failing subscriber must not keep the event from the others.
                    Trace.TraceError("Event [{0}] subscriber {1} failed: {2}", eventName, sub.Reference.GetType().Name, ex);
                }
            }
        }

        public void UnregisterSubscriberAllEvent(IGId item)
        {
            if (item == null) return;
            lock (sync)
                subscribers = subscribers.ToDictionary(kv => kv.Key, kv => kv.Value.Where(s => s.GID != item.GID).ToArray());
        }

        public void UnregisterPublisherAllEvent(IGId item)
        {
            if (item == null) return;
            List<Publication> removed;
            lock (sync)
            {
                removed = publications.Where(p => p.GID == item.GID).ToList();
                publications = publications.Where(p => p.GID != item.GID).ToList();
            }
            foreach (var p in removed)
                p.Event.RemoveEventHandler(p.Publisher, p.Handler);
        }
    }
}
