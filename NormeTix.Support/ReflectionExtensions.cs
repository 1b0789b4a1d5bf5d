using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace NormeTix.Support
{
	/// <summary>
	/// Provides extension methods for reusable code related to
	/// accessing and manipulation of reflected data.
	/// </summary>
	public static class ReflectionExtensions
	{
		/// <summary>
		/// Gets the reflected name of the provided selector expression.
		/// </summary>
		/// <typeparam name="Tvalue">The static value type of the provided selector.</typeparam>
		/// <param name="selector">A lambda member of the named field or property with delegate static type of <typeparamref name="Tvalue"/>.</param>
		/// <returns>Field or property name of the given expression.</returns>
		public static string GetPropertyOrFieldName<Tvalue>(Expression<Func<Tvalue>> selector)
		{
			// Only a bare member access is accepted. If Tvalue differs from the member's type, the
			// compiler wraps the access in a conversion node, and this check throws.
			var memberExpression = selector.Body as MemberExpression;
			if (memberExpression == null)
				throw new ArgumentException("The given expression does not resolve to an " + typeof(MemberExpression).Name, "selector");
			return memberExpression.Member.Name;
		}

		/// <summary>
		/// Gets the attributes of the specified type that exist on the given <see cref="MemberInfo"/>.
		/// </summary>
		/// <typeparam name="T">The attribute type to look for.</typeparam>
		/// <param name="memberInfo">The <see cref="MemberInfo"/> to inspect.</param>
		/// <param name="inherit">Determines whether to look for attributes from classes in the inheritance chain. Defaults to <see langword="true"/>.</param>
		/// <returns>An array of attributes from <paramref name="memberInfo"/> that are of type <typeparamref name="T"/>.</returns>
		public static T[] GetAttributes<T>(this MemberInfo memberInfo, bool inherit = true)
			where T : Attribute
		{
			Guard.ArgumentNotNull("memberInfo", memberInfo);

			// The result is empty, never null, when no attribute of type T is present.
			return memberInfo.GetCustomAttributes(typeof(T), inherit).Cast<T>().ToArray();
		}

		/// <summary>
		/// Checks whether the specified type exists on the given <see cref="MemberInfo"/>.
		/// </summary>
		/// <typeparam name="T">The attribute type to look for.</typeparam>
		/// <param name="memberInfo">The <see cref="MemberInfo"/> to inspect.</param>
		/// <param name="inherit">Determines whether to look for attributes from classes in the inheritance chain. Defaults to <see langword="true"/>.</param>
		/// <returns><see langword="true"/> if an attribute of type <typeparamref name="T"/> is found; <see langword="false"/> otherwise.</returns>
		public static bool HasAttribute<T>(this MemberInfo memberInfo, bool inherit = true)
			where T : Attribute
		{
			Guard.ArgumentNotNull("memberInfo", memberInfo);

			return memberInfo.GetCustomAttributes(typeof(T), inherit).Any();
		}

		/// <summary>
		/// Gets the properties that have an attribute of type <typeparamref name="T"/> on the given <paramref name="type"/>.
		/// </summary>
		/// <typeparam name="T">The attribute type to look for.</typeparam>
		/// <param name="type">The <see cref="Type"/> to get the properties from.</param>
		/// <param name="inherit">Determines whether to look for attributes from classes in the inheritance chain. Defaults to <see langword="true"/>.</param>
		/// <returns>An array of properties that have am attribute of type <typeparamref name="T"/>.</returns>
		public static PropertyInfo[] GetPropertiesWithAttribute<T>(this Type type, bool inherit = true)
			where T : Attribute
		{
			Guard.ArgumentNotNull("type", type);

			// GetProperties() without binding flags returns only public properties, both instance
			// and static.
			return type.GetProperties().Where(p => HasAttribute<T>(p, inherit)).ToArray();
		}

		/// <summary>
		/// Gets the properties that have an attribute of type <typeparamref name="T"/> on the given <paramref name="type"/>.
		/// </summary>
		/// <typeparam name="T">The attribute type to look for.</typeparam>
		/// <param name="type">The <see cref="Type"/> to get the properties from.</param>
		/// <param name="inherit">Determines whether to look for attributes from classes in the inheritance chain. Defaults to <see langword="true"/>.</param>
		/// <returns>An array of properties that have am attribute of type <typeparamref name="T"/>.</returns>
		public static Tuple<PropertyInfo, T>[] GetPropertiesAndAttribute<T>(this Type type, bool inherit = true)
			where T : Attribute
		{
			Guard.ArgumentNotNull("type", type);

			return type
				.GetProperties()
				.Select(p =>
				{
					// When several attributes of T are present, the last one returned is used. A
					// property without one yields null here.
					var attribute = p.GetAttributes<T>(inherit).LastOrDefault();
					return attribute != null ? new Tuple<PropertyInfo, T>(p, attribute) : null;
				})
				.NonNulls()
				.ToArray();
		}

		/// <summary>
		/// Checks whether this property is an indexing property.
		/// </summary>
		/// <param name="propertyInfo">The <see cref="PropertyInfo"/> to inspect.</param>
		/// <returns><see langword="true"/> if this property has indexing parameters; <see langword="false"/> otherwise.</returns>
		public static bool IsIndexer(this PropertyInfo propertyInfo)
		{
			Guard.ArgumentNotNull("propertyInfo", propertyInfo);

			// True only for properties like this[int]; ordinary properties have no index
			// parameters.
			return propertyInfo.GetIndexParameters().Length > 0;
		}

		/// <summary>
		/// Checks whether this property has a public getter.
		/// </summary>
		/// <param name="propertyInfo">The <see cref="PropertyInfo"/> to inspect.</param>
		/// <returns><see langword="true"/> if the <see cref="PropertyInfo"/> has a public getter; <see langword="false"/> otherwise.</returns>
		public static bool HasPublicGetter(this PropertyInfo propertyInfo)
		{
			Guard.ArgumentNotNull("propertyInfo", propertyInfo);

			// The parameterless overload returns null for a getter that is non-public as well as
			// for a missing one.
			return propertyInfo.GetGetMethod() != null;
		}

		/// <summary>
		/// Checks whether this property has a public setter.
		/// </summary>
		/// <param name="propertyInfo">The <see cref="PropertyInfo"/> to inspect.</param>
		/// <returns><see langword="true"/> if the <see cref="PropertyInfo"/> has a public setter; <see langword="false"/> otherwise.</returns>
		public static bool HasPublicSetter(this PropertyInfo propertyInfo)
		{
			Guard.ArgumentNotNull("propertyInfo", propertyInfo);

			return propertyInfo.GetSetMethod() != null;
		}

		/// <summary>
		/// Gets the default value of the property. If the property does not have a
		/// <see cref="DefaultValueAttribute" />, this will instantiate the propertyInfo's
		/// type if value type otherwise null.
		/// </summary>
		/// <param name="propertyInfo">The <see cref="PropertyInfo" /> to get the default value for.</param>
		/// <returns>The default value for this property.</returns>
		public static object GetDefaultValue(this PropertyInfo propertyInfo)
		{
			Guard.ArgumentNotNull("propertyInfo", propertyInfo);

			// An explicit DefaultValueAttribute wins even when its value is null. Otherwise a
			// value type gets a zero-filled instance, e.g. 0 for int or false for bool. For int?
			// the result is null.
			var attribute = propertyInfo.GetAttributes<DefaultValueAttribute>().LastOrDefault();
			if (attribute != null)
				return attribute.Value;

			if (propertyInfo.PropertyType.IsValueType)
				return Activator.CreateInstance(propertyInfo.PropertyType);

			return null;
		}

		/// <summary>
		/// Gets the name that should be displayed for a Type. Unlike Type.Name,
		/// this handles generic types and nested types correctly.
		/// </summary>
		/// <param name="type">The Type.</param>
		/// <param name="flags">Flags controlling how the name is generated.</param>
		/// <returns>
		/// The name that should be displayed for the type.
		/// </returns>
		public static string GetDisplayName(this Type type,
			TypeDisplayNameFlags flags = TypeDisplayNameFlags.FullyQualifiedNames, 
			char genericBegin = '<', char genericEnd = '>')
		{
			// A null default type means the namespace and assembly of the outermost type are
			// always written.
			return GetDisplayName(type, null, flags, genericBegin, genericEnd);
		}

		private static string GetDisplayName(Type type, Type defaultType, TypeDisplayNameFlags flags,
					char genericBegin = '<', char genericEnd = '>')
		{
			if (type == null)
				throw new ArgumentNullException("type");

			// Primitive-like types return their type code name without namespace, whatever the
			// flags: int gives "Int32" and string gives "String". Enums report their underlying
			// type's code, so they are excluded here and keep their own name.
			TypeCode typeCode = Type.GetTypeCode(type);
			if (typeCode != TypeCode.Object && !type.IsEnum)
				return typeCode.ToString();

			string name = "";
			if ((flags & TypeDisplayNameFlags.IncludeNamespace) == TypeDisplayNameFlags.IncludeNamespace)
			{
				// Generic arguments are rendered relative to the enclosing type, so their
				// namespace is written only when it differs from the outer type's.
				if (defaultType == null || type.Namespace != defaultType.Namespace)
					name += type.Namespace + ".";
			}

			name += GetTypeName(type, flags, genericBegin, genericEnd);

			// This is an equality test, not a flag test, so the assembly suffix appears only when
			// the flags are exactly FullyQualifiedNames. Each generic argument gets its own suffix
			// only when its assembly differs from the outer type's.
			if (flags == TypeDisplayNameFlags.FullyQualifiedNames)
			{
				if (defaultType == null || type.Assembly != defaultType.Assembly)
					name += ";assembly=" + type.Assembly.GetName().Name;
			}

			return name;
		}

		private static string GetGenericTypeName(Type type, TypeDisplayNameFlags flags, 
			char genericBegin, char genericEnd)
		{
			var prefix = "";
			if (type.IsNested)
				prefix = GetTypeName(type.DeclaringType, flags, genericBegin, genericEnd) + "+";

			// A name such as "Dictionary`2" has its arity suffix stripped. A nested type that
			// declares no new type parameters has no backtick, hence the negative check.
			int index = type.Name.IndexOf('`');

			string args = string.Join(", ",
				type.GetGenericArguments().Select(t => GetDisplayName(t, type, flags, genericBegin, genericEnd)).ToArray());

			return prefix + (index < 0 ? type.Name : type.Name.Substring(0, index)) + genericBegin + args + genericEnd;
		}

		private  static string GetNormalTypeName(Type type, TypeDisplayNameFlags flags, 
			char genericBegin, char genericEnd)
		{
			if (type.IsNested)
				return GetTypeName(type.DeclaringType, flags, genericBegin, genericEnd) + "+" + type.Name;
			else
				return type.Name;
		}

		private static string GetTypeName(Type type, TypeDisplayNameFlags flags, 
			char genericBegin, char genericEnd)
		{
			// Open definitions must be tested first, because IsGenericType is also true for them.
			if (type.IsGenericTypeDefinition)
				return GetGenericTypeDefinitionName(type, flags, genericBegin, genericEnd);
			else if (type.IsGenericType)
				return GetGenericTypeName(type, flags, genericBegin, genericEnd);
			else
				return GetNormalTypeName(type, flags, genericBegin, genericEnd);
		}

		private static string GetGenericTypeDefinitionName(Type type, 
			TypeDisplayNameFlags flags, char genericBegin, char genericEnd)
		{
			var prefix = "";
			if (type.IsNested)
				prefix = GetTypeName(type.DeclaringType, flags, genericBegin, genericEnd) + "+";

			var typeName = type.Name;
			// "Dictionary`2" splits into "Dictionary" and "2", giving one comma and
			// "Dictionary<,>". "List`1" gives "List<>".
			string[] parts = typeName.Split('`');
			if (parts.Length == 1)
				return prefix + typeName;
			int num = int.Parse(parts[1], CultureInfo.InvariantCulture);

			string commas;
			if (num > 1)
				commas = new string(',', num - 1);
			else
				commas = "";

			return prefix + parts[0] + genericBegin + commas + genericEnd;
		}
	}
}
