/*
 * Tests whether a PropertyChanged notification concerns the given properties. A null or empty
 * property name counts as a change to all properties, so such a notification matches every query.
 */
using System.Linq;
using System.ComponentModel;
using System;

namespace NormeTix.Support
{
    public static class NotifyPropertyChangedExtensions
    {
        public static bool AffectsAll(this PropertyChangedEventArgs e)
        {
            Guard.ArgumentNotNull("e", e);
            return String.IsNullOrEmpty(e.PropertyName);
        }

        public static bool AffectsAnyOf(this PropertyChangedEventArgs e, params string[] propertyNames)
        {
            Guard.ArgumentNotNull("e", e);
            Guard.ArgumentNotNullOrEmpty("propertyNames", propertyNames);
            // For example, a name of "Count" matches a query for Count and Items, and an empty
            // name matches any query.
            return e.AffectsAll() || propertyNames.Contains(e.PropertyName);
        }

        public static bool Affects(this PropertyChangedEventArgs e, string propertyName)
        {
            Guard.ArgumentNotNull("e", e);
            Guard.ArgumentNotNullOrEmpty("propertyName", propertyName);
            return e.AffectsAll() || e.PropertyName == propertyName;
        }
    }
}
