using System;

namespace NormeTix.Time.Service
{
    public static class ConfigExtensions
    {
        public static string Get(this System.Configuration.Configuration config, string key)
        {
            return config.AppSettings.Settings[key].Value;
        }
        public static void Set(this System.Configuration.Configuration config, string key, string value)
        {
            config.AppSettings.Settings[key].Value = value;
        }
        public static void Set<T>(this System.Configuration.Configuration config, System.Linq.Expressions.Expression<Func<T>> propertySelector)
        {
            var body = (System.Linq.Expressions.LambdaExpression)propertySelector;
            var y = body.Compile();
            var value = y.DynamicInvoke().ToString();

            var key = PropertyName<T>(propertySelector);
            config.Set(key, value);
        }
        public static string PropertyName<TProperty>(this System.Linq.Expressions.Expression<Func<TProperty>> propertySelector)
        {
            var body = (System.Linq.Expressions.LambdaExpression)propertySelector;
            System.Linq.Expressions.MemberExpression me;
            if (body.Body is System.Linq.Expressions.UnaryExpression)
            {
                var ue = (System.Linq.Expressions.UnaryExpression)body.Body;
                me = (System.Linq.Expressions.MemberExpression)ue.Operand;
            }
            else
            {
                me = (System.Linq.Expressions.MemberExpression)body.Body;
            }

            return me.Member.Name;
        }
    }
}
