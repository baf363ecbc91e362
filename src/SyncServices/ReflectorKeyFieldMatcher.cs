/*
 * Matches candidate items against a chosen set of public readable properties of T. The constructor
 * looks up each property name once through reflection and pairs it with an equality comparer. Wrap
 * captures those property values from one reference item, and Filter lazily yields each candidate
 * whose converted T equals them on every wrapped property. The array passed to Filter must come
 * from Wrap, because Filter casts its elements back to the private wrapper type.
 */
using System.ComponentModel;
using System.Reflection;

namespace TelraLin.OutlookPlugin.SyncServices
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;

	internal class ReflectorKeyFieldMatcher<T>
	{
		private struct PropertyData
		{
			public PropertyInfo PropertyInfo { get; set; }

			public IEqualityComparer EqualityComparer { get; set; }
		}

		private class ReflectorPropertyInfo : IHasNameAndValue
		{
			public PropertyData PropertyData { get; }

			public object Value { get; }

			public ReflectorPropertyInfo(PropertyData propertyData, object source)
			{
				PropertyData = propertyData;
				Value = propertyData.PropertyInfo.GetValue(source);
			}

			public string Name
			{
				get
				{
					// The DisplayName attribute takes precedence over the property's own name.
					return PropertyData.PropertyInfo.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName
						?? PropertyData.PropertyInfo.Name;
				}
			}
		}

		private readonly PropertyData[] keyProperties;

		private static readonly Type sourceType = typeof(T);

		private static PropertyData GetSourcePropertyData(string name)
		{
			var property = sourceType.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
			if (property == null)
			{
				throw new InvalidOperationException("Property " + name + " not found on type " + sourceType.FullName);
			}
			if (!property.CanRead)
			{
				throw new InvalidOperationException("Property " + name + " not found on type " + sourceType.FullName + " does not have read accessor");
			}
			var ret = new PropertyData { PropertyInfo = property };
			// Only an exact DateTime property gets the rounding comparer. DateTime? and every
			// other type use EqualityComparer<P>.Default, fetched by reflection.
			if (property.PropertyType == typeof(DateTime))
			{
				ret.EqualityComparer = DatesRoundingComparer.Default;
			}
			else
			{
				ret.EqualityComparer = (IEqualityComparer)typeof(EqualityComparer<>).MakeGenericType(property.PropertyType)
					.GetProperty("Default", BindingFlags.Public | BindingFlags.Static).GetValue(null);
			}

			return ret;
		}

		public ReflectorKeyFieldMatcher(IEnumerable<string> fieldNames)
		{
			// ToArray resolves every name now, so an unknown or unreadable property throws at
			// construction. An empty list is accepted here, but it makes Filter throw.
			keyProperties = fieldNames.Select(f => GetSourcePropertyData(f)).ToArray();
		}

		public IHasNameAndValue[] Wrap(T source)
		{
			return keyProperties.Select(p => new ReflectorPropertyInfo(p, source)).ToArray();
		}

		public IEnumerable<TData> Filter<TData>(IHasNameAndValue[] keyFields, IEnumerable<TData> potentialMatches, Func<TData, T> converter)
		{
			// Filter is an iterator, so this check runs on first enumeration, not when Filter is
			// called.
			if (keyProperties.Length == 0)
			{
				throw new InvalidOperationException("Keys not defined");
			}

			foreach (var candidate in potentialMatches)
			{
				bool conditionMet = true;

				foreach (var keyField in keyFields.Cast<ReflectorPropertyInfo>())
				{
					// converter runs once per key field for each candidate, until the first
					// mismatch.
					var value = keyField.PropertyData.PropertyInfo.GetValue(converter(candidate));
					if (!keyField.PropertyData.EqualityComparer.Equals(value, keyField.Value))
					{
						conditionMet = false;
						break;
					}
				}

				if (conditionMet)
				{
					yield return candidate;
				}
			}
		}
	}
}
