/*
 * Compiles expression-tree delegates of type T that call a given MethodInfo, passing the
 * delegate's Invoke parameters to the method's parameters by position with a cast. Method
 * parameters that the delegate does not supply are filled by CreateParam, first from the queued
 * extra values in order and then with defaults. The first overload captures a fixed target
 * instance, while the second takes the target from the delegate's first argument, so one delegate
 * can call the method on any instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Utils{
    public static class DelegateBuilder {
        public static T BuildDelegate<T>(
            object instance,
            MethodInfo method,
            params object[] missingParamValues) {

            // One queue serves all parameters, so each extra value is used once, in the order
            // given.
            Queue<object> queueMissingParams = new Queue<object>(missingParamValues);

            // The lambda's parameters are built from the Invoke signature of T.
            MethodInfo delMeth = typeof(T).GetMethod("Invoke");
            ParameterInfo[] delParams = delMeth.GetParameters();

            ParameterExpression[] paramsOfDelegate
                = delParams
                    .Select(tp => Expression.Parameter(tp.ParameterType, tp.Name))
                    .ToArray();

            ParameterInfo[] parameters = method.GetParameters();

            if(method.IsStatic) {
                var expressParams
                    = parameters
                        .Select((p, i) =>
                        CreateParam(paramsOfDelegate, i, p, queueMissingParams))
                        .ToArray();

                var expressBody = Expression.Call(method, expressParams);
                var lambda = Expression.Lambda<T>(
                    expressBody,
                    paramsOfDelegate);

                return lambda.Compile();
            } else {
                // The instance is captured as a constant, so the compiled delegate always calls
                // that same object.
                var instanceConst = Expression.Constant(instance);

                var expressParams
                    = parameters
                        .Select((p, i) =>
                        CreateParam(paramsOfDelegate, i, p, queueMissingParams))
                        .ToArray();

                var expressBody = Expression.Call(instanceConst, method, expressParams);
                var lambda = Expression.Lambda<T>(
                    expressBody,
                    paramsOfDelegate);

                return lambda.Compile();
            }
        }

        public static T BuildDelegate<T>(
            MethodInfo method,
            params object[] missingParamValues) {

            Queue<object> queueMissingParams = new Queue<object>(missingParamValues);

            MethodInfo delMeth = typeof(T).GetMethod("Invoke");
            ParameterInfo[] delParams = delMeth.GetParameters();

            ParameterExpression[] paramsOfDelegate
                = delParams
                    .Select(tp => Expression.Parameter(tp.ParameterType, tp.Name))
                    .ToArray();

            ParameterInfo[] parameters = method.GetParameters();

            if(method.IsStatic) {
                var expressParams
                    = parameters
                        .Select((p, i) =>
                        CreateParam(paramsOfDelegate, i, p, queueMissingParams))
                        .ToArray();

                var expressBody = Expression.Call(method, expressParams);
                var lambda = Expression.Lambda<T>(
                    expressBody,
                    paramsOfDelegate);

                return lambda.Compile();
            } else {
                // Delegate argument 0 is the target, cast to the declaring type, so method
                // parameter i reads delegate argument i + 1. Example: an Action<object, object>
                // bound to an instance method taking one string uses argument 0 as the target and
                // casts argument 1 to string.
                var instanceConst = Expression.Convert(paramsOfDelegate[0], method.DeclaringType);

                var expressParams
                    = parameters
                        .Select((p, i) =>
                        CreateParam(paramsOfDelegate, i + 1, p, queueMissingParams))
                        .ToArray();

                var expressBody = Expression.Call(instanceConst, method, expressParams);
                var lambda = Expression.Lambda<T>(
                    expressBody,
                    paramsOfDelegate);

                return lambda.Compile();
            }
        }

        /// <summary>
        /// Chooses the expression for one method parameter: the delegate argument at index i if one
        /// exists, else the next queued value, else default for a value type or a typed null.
        /// Example: a static three-parameter method under a one-argument delegate with one extra
        /// value gets the argument, the extra value and then a default.
        /// </summary>
        private static Expression CreateParam(
           ParameterExpression[] paramsOfDelegate,
           int i,
           ParameterInfo callParamType,
           Queue<object> queueMissingParams) {

            if(i < paramsOfDelegate.Length) {
                return Expression.Convert(
                    paramsOfDelegate[i],
                    callParamType.ParameterType);
            } else if(queueMissingParams.Count > 0) {
                // The constant takes the runtime type of the queued value, so a value that does
                // not fit the parameter makes Expression.Call throw while the delegate is being
                // built.
                return Expression.Constant(queueMissingParams.Dequeue());
            } else if(callParamType.ParameterType.IsValueType) {
                return Expression.Constant(
                    Activator.CreateInstance(callParamType.ParameterType));
            } else {
                return Expression.Constant(null, callParamType.ParameterType);
            }
        }
    }
}
