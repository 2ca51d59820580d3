/*
 * Turns a lambda such as () => Hosts into the string "Hosts", so a property-change notification
 * can name a property without a hand-typed string.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace DrateZa
{
    public static class PropertySupport
    {
        /// <summary>
        /// Gives the name of the property in an expression such as () =&gt; Hosts.
        /// </summary>
        public static string ExtractPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            if (propertyExpression == null)
            {
                throw new ArgumentNullException("propertyExpression");
            }
            MemberExpression memberExpression = propertyExpression.Body as MemberExpression;
            // Fields, method calls and properties wrapped in a conversion (T is object, the
            // property is a value type) give null here and throw below.
            PropertyInfo property = memberExpression?.Member as PropertyInfo;
            if (property == null)
            {
                throw new ArgumentException("The expression is not a property access.", "propertyExpression");
            }
            return property.Name;
        }
    }
}
