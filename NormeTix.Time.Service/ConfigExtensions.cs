/*
 * Extension methods that read and write appSettings entries of a Configuration. The generic Set
 * takes a lambda such as () => settings.Port, runs it, and stores the result's ToString() text
 * under the member's name, which PropertyName pulls out of the expression tree.
 */
using System;
using System.Configuration;
using System.Linq.Expressions;

namespace NormeTix.Time.Service
{
    public static class ConfigExtensions
    {
        public static string Get(this Configuration config, string key)
        {
            return config.AppSettings.Settings[key].Value;
        }
        public static void Set(this Configuration config, string key, string value)
        {
            config.AppSettings.Settings[key].Value = value;
        }
        public static void Set<T>(this Configuration config, Expression<Func<T>> propertySelector)
        {
            var value = propertySelector.Compile().DynamicInvoke().ToString();

            var key = PropertyName(propertySelector);
            config.Set(key, value);
        }
        public static string PropertyName<TProperty>(this Expression<Func<TProperty>> propertySelector)
        {
            MemberExpression member;
            // When the lambda's result is converted, for example a value-type property returned as
            // object, the body is a Convert node wrapping the member access, so its operand is
            // unwrapped first.
            if (propertySelector.Body is UnaryExpression)
            {
                var unary = (UnaryExpression)propertySelector.Body;
                member = (MemberExpression)unary.Operand;
            }
            else
            {
                member = (MemberExpression)propertySelector.Body;
            }

            return member.Member.Name;
        }
    }
}
