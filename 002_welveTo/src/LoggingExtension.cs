using System;
using Microsoft.Practices.ObjectBuilder2;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.ObjectBuilder;
using System.Reflection;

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
            Context.Policies.SetDefault<IConstructorSelectorPolicy>(new LoggingConstructorSelectorPolicy());
        }
    }

    class LoggingConstructorSelectorPolicy : DefaultUnityConstructorSelectorPolicy
    {
        protected override IDependencyResolverPolicy CreateResolver(ParameterInfo parameter)
        {
            // Any other parameter type falls through to Unity's normal resolution.
            if (parameter.ParameterType == typeof(ILogger))
                return new LoggerResolverPolicy(parameter.Member.DeclaringType);

            return base.CreateResolver(parameter);
        }
    }

    class LoggerResolverPolicy : IDependencyResolverPolicy
    {
        private readonly Type _dependantType;

        public LoggerResolverPolicy(Type dependantType)
        {
            _dependantType = dependantType;
        }

        public object Resolve(IBuilderContext context)
        {
            // A new FileLog is created on each resolve, so loggers are not shared between
            // instances.
            return new FileLog(_dependantType);
        }
    }
}
