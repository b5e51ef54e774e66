using SimpleEventBroker;
using System;
using Unity;
using Unity.Builder;
using Unity.Extension;
using Unity.Lifetime;
using Unity.Strategies;

namespace EventBrokerExtension
{
    /// <summary>
    /// Hands the container's one EventBroker to every constructor that asks for it, and registers
    /// each object the container builds with that broker.
    /// </summary>
    public class SimpleEventBrokerExtension : UnityContainerExtension
    {
        private readonly EventBroker broker = new EventBroker();

        protected override void Initialize()
        {
            Context.Container.RegisterInstance(broker, new ExternallyControlledLifetimeManager());
            Context.Strategies.Add(new EventBrokerWireupStrategy(broker), UnityBuildStage.Initialization);
        }

        private class EventBrokerWireupStrategy : BuilderStrategy
        {
            private readonly EventBroker broker;

            public EventBrokerWireupStrategy(EventBroker broker) { this.broker = broker; }

            public override void PostBuildUp(ref BuilderContext context)
            {
                // The factories' delegates and the broker itself have nothing to wire.
                if (context.Existing != null && !(context.Existing is EventBroker) && !(context.Existing is Delegate))
                    broker.Register(context.Existing);
            }
        }
    }
}
