/*
 * Reads the DisplayAttribute of a member named by a lambda such as x => x.Name or () => item.Name.
 * It takes the last attribute GetAttributes returns, or null when there is none.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;

namespace NormeTix.Support
{
	public static class DataAnnotationsExtensions
	{
		public static DisplayAttribute GetDisplayAttribute<T, Tfield>(this T instance, Expression<Func<T, Tfield>> memberSelector)
		{
			var memberExpression = memberSelector.Body as MemberExpression;
			// Any body that is not a plain member access is rejected, for example a conversion
			// such as x => (object)x.Id.
			if (memberExpression == null)
			{
				throw new ArgumentException("Invalid Member Selection Expression", "memberSelector");
			}

			var attribute = memberExpression.Member
				.GetAttributes<DisplayAttribute>(inherit: true)
				.LastOrDefault();

			return attribute;
		}

		public static DisplayAttribute GetDisplayAttribute<Tfield>(Expression<Func<Tfield>> memberSelector)
		{
			var memberExpression = memberSelector.Body as MemberExpression;
			if (memberExpression == null)
			{
				throw new ArgumentException("Invalid Member Selection Expression", "memberSelector");
			}

			var attribute = memberExpression.Member
				.GetAttributes<DisplayAttribute>(inherit: true)
				.LastOrDefault();

			return attribute;
		}
	}
}
