/*
 * Compiles typed getter and setter delegates for a property from expression trees, so values are
 * read and written through delegates instead of PropertyInfo.GetValue and SetValue.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Utils{
    public static class PropertyInfoExtensions {
        public static Func<T, object> GetValueGetter<T>(this PropertyInfo propertyInfo) {
            // T must be exactly the declaring type; a base or derived type throws
            // ArgumentException.
            if (typeof(T) != propertyInfo.DeclaringType) {
                throw new ArgumentException();
            }

            var instance = Expression.Parameter(propertyInfo.DeclaringType, "i");
            var property = Expression.Property(instance, propertyInfo);
            // TypeAs to object boxes the value of a value-type property.
            var convert = Expression.TypeAs(property, typeof(object));
            return (Func<T, object>)Expression.Lambda(convert, instance).Compile();
        }

        public static Action<T, object> GetValueSetter<T>(this PropertyInfo propertyInfo) {
            if (typeof(T) != propertyInfo.DeclaringType) {
                throw new ArgumentException();
            }

            var instance = Expression.Parameter(propertyInfo.DeclaringType, "i");
            var argument = Expression.Parameter(typeof(object), "a");
            // The object argument is cast to the property type, so a value of the wrong type
            // throws InvalidCastException when the setter runs.
            var setterCall = Expression.Call(
                instance,
                propertyInfo.GetSetMethod(),
                Expression.Convert(argument, propertyInfo.PropertyType));
            return (Action<T, object>)Expression.Lambda(setterCall, instance, argument).Compile();
        }
    }
}
