/*
 * Checks that the event broker taken from the container is the same one the server core uses. It
 * also checks that publishers and subscribers resolved through the container are wired by matching
 * topic names. One publisher raises numbered pings to two filterable listeners and one plain
 * listener, and each listener records the numbers it receives. The final lists show which raises
 * each listener got as filters are applied and registrations are removed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SimpleEventBroker;
using Unity;
using Utils;
using Xunit;

namespace welveTo.Tests
{
    /// <summary>
    /// N numbers each raise, so a listener's Got list shows exactly which raises reached it.
    /// </summary>
    public class PingArgs : BaseEventArgs { public int N; }

    public class PingPublisher : BaseDO
    {
        public PingPublisher(ILogger log) : base(log) { }
        [Publishes("BrokerTests.Ping")] public event EventHandler<PingArgs> Ping;
        public void Raise(PingArgs args) => Ping?.Invoke(this, args);
    }

    /// <summary>A subscriber known only by its Guid id.</summary>
    public class PingGidListener : BaseDO
    {
        public PingGidListener(ILogger log) : base(log) { }
        public readonly List<int> Got = new List<int>();
        [SubscribesTo("BrokerTests.Ping")] public void HandleEvent(object sender, PingArgs args) => Got.Add(args.N);
    }

    /// <summary>
    /// The IEventFilter members let a filter built from IP, port and client type pick out one
    /// instance; Port is settable so two instances can differ.
    /// </summary>
    public class PingListener : PingGidListener, IEventFilter
    {
        public PingListener(ILogger log) : base(log) { }
        public string ID => null;
        public string IP => "10.0.0.1";
        public int Port { get; set; }
        public string OrgId => null;
        public CLIENT_TYPE ClientType => CLIENT_TYPE.TERMINAL;
    }

    [Collection("server")]
    public class BrokerTests
    {
        readonly ServerFixture fx;
        public BrokerTests(ServerFixture fx) { this.fx = fx; }

        [Fact]
        public void Container_WiresPublishersToSubscribers_FiltersAndUnregisters()
        {
            var broker = fx.Container.Resolve<EventBroker>();
            // Reads Core's private eventBroker field by reflection; the test needs the same
            // instance so the listeners below sit on the broker the server raises through.
            Assert.Same(broker, typeof(Core).GetField("eventBroker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fx.Core));

            var pub = fx.Container.Resolve<PingPublisher>();
            var a = fx.Container.Resolve<PingListener>(); a.Port = 1;
            var b = fx.Container.Resolve<PingListener>(); b.Port = 2;
            var g = fx.Container.Resolve<PingGidListener>();
            var toB = FilterBuilder.BuildFilter("10.0.0.1", 2, CLIENT_TYPE.TERMINAL);

            pub.Raise(new PingArgs { N = 1 });
            pub.Raise(new PingArgs { N = 2, Filter = toB });                      // a filter not applied: everyone
            // Only b carries a matching filter; g has no IEventFilter members and is expected to
            // miss this raise as well.
            pub.Raise(new PingArgs { N = 3, Filter = toB, ApplyFilter = true });  // only the matching filter
            pub.Raise(new PingArgs { N = 6, Filter = FilterBuilder.BuildFilter(g.GID), ApplyFilter = true });  // only that id
            // From here on the order matters: after g and b leave, raise 4 reaches a alone, and
            // after the publisher leaves, raise 5 reaches no one.
            broker.UnregisterSubscriberAllEvent(g);
            broker.UnregisterSubscriberAllEvent(b);
            pub.Raise(new PingArgs { N = 4 });
            broker.UnregisterPublisherAllEvent(pub);
            pub.Raise(new PingArgs { N = 5 });
            broker.UnregisterSubscriberAllEvent(a);

            // Trace: a got 1 and 2 unfiltered, missed 3 (port 1) and 6 (not g's id), then got 4; b
            // got 1, 2, 3; g got 1, 2, 6.
            Assert.Equal(new[] { 1, 2, 4 }, a.Got);
            Assert.Equal(new[] { 1, 2, 3 }, b.Got);
            Assert.Equal(new[] { 1, 2, 6 }, g.Got);
        }
    }
}
