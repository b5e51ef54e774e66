using System;
using Unity.Builder;
using Unity.Extension;
using Unity.Policy;
using Unity.Resolution;

namespace welveTo
{
    /// <summary>
    /// Makes Unity give every constructor parameter of type ILogger a FileLog named after the class
    /// that declares the constructor.
    /// </summary>
    class LoggingExtension : UnityContainerExtension
    {
        protected override void Initialize()
        {
            // A new FileLog is created on each resolve, so loggers are not shared between
            // instances; c.DeclaringType is the type whose constructor asked for it.
            Context.Policies.Set(typeof(ILogger), typeof(ResolveDelegateFactory),
                (ResolveDelegateFactory)((ref BuilderContext _) =>
                    (ref BuilderContext c) => new FileLog(c.DeclaringType ?? typeof(FileLog))));
        }
    }
}
