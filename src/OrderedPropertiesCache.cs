/*
 * Uses reflection to build a view of the public properties of each sync data type. The view has a
 * name lookup holding every property and a sorted list holding only those with a DisplayName. One
 * shared instance is built for each folder type and chosen by GetDataCache, with ApiDataEntity
 * used for Undefined. Each entry carries its display name, category, category rank and
 * remote-field attribute, and the list is sorted once at construction using PropertyInfoSortable's
 * ordering.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using TelraLin.OutlookPlugin.SyncServices;

namespace TelraLin.OutlookPlugin
{
	class OrderedPropertiesCache
	{
		/// <summary>
		/// These instances are shared, so RemoveByName on one of them changes it for every caller;
		/// Clone copies the list and the dictionary first.
		/// </summary>
		private static OrderedPropertiesCache baseCache = new OrderedPropertiesCache(typeof(ApiDataEntity));
		private static OrderedPropertiesCache eventCache = new OrderedPropertiesCache(typeof(EventData));
		private static OrderedPropertiesCache contactCache = new OrderedPropertiesCache(typeof(ContactData));

		public static OrderedPropertiesCache GetDataCache(FolderType folderType)
		{
			switch (folderType)
			{
				case FolderType.Calendar:
					return eventCache;

				case FolderType.Contacts:
					return contactCache;

				case FolderType.Undefined:
					return baseCache;
			}

			throw new NotSupportedException(folderType.ToString());
		}

		private readonly List<PropertyInfoSortable<PropertyInfo>> cachedSortedProperties;
		private readonly Dictionary<string, PropertyInfoSortable<PropertyInfo>> propertiesByNames;

		internal PropertyInfoSortable<PropertyInfo> PropertyData(string propertyName)
		{
			// Throws KeyNotFoundException for an unknown name.
			return propertiesByNames[propertyName];
		}

		public PropertyInfo GetPropertyInfo(string propertyName)
		{
			return this.PropertyData(propertyName).Info;
		}

		public OrderedPropertiesCache Clone() => new OrderedPropertiesCache(this);

		public IEnumerable<PropertyInfoSortable<PropertyInfo>> CachedProperties => cachedSortedProperties;

		public bool RemoveByName(string propertyName)
		{
			if (propertiesByNames.ContainsKey(propertyName))
			{
				var propertyData = this.propertiesByNames[propertyName];
				// List.Remove matches by the struct's default value equality, which finds the same
				// entry stored in both collections.
				this.cachedSortedProperties.Remove(propertyData);
				this.propertiesByNames.Remove(propertyName);
				return true;
			}

			return false;
		}

		private OrderedPropertiesCache(OrderedPropertiesCache source)
		{
			this.DataType = source.DataType;
			this.cachedSortedProperties = new List<PropertyInfoSortable<PropertyInfo>>(source.cachedSortedProperties);
			this.propertiesByNames = new Dictionary<string, PropertyInfoSortable<PropertyInfo>>(source.propertiesByNames);
		}

		public OrderedPropertiesCache(Type type)
		{
			this.DataType = type;
			this.propertiesByNames = new Dictionary<string, PropertyInfoSortable<PropertyInfo>>();
			this.cachedSortedProperties = new List<PropertyInfoSortable<PropertyInfo>>();
			var props = type.GetProperties();
			foreach (var p in props)
			{
				var item = new PropertyInfoSortable<PropertyInfo>
				{
					Info = p,
				};

				var attrib = p.GetCustomAttribute<DisplayNameAttribute>();
				item.DisplayName = attrib?.DisplayName;

				item.DataFieldAttribute = p.GetCustomAttribute<RemoteDataFieldAttribute>();
				// Properties without the attribute get a SortIndex of int.MaxValue, so they sort
				// after every explicitly indexed property.
				if (item.DataFieldAttribute == null)
				{
					RemoteDataFieldAttribute defaultAttrib = new RemoteDataFieldAttribute();
					defaultAttrib.SortIndex = int.MaxValue;
					item.DataFieldAttribute = defaultAttrib;
				}

				// Only properties with a display name enter the sorted list, but every public
				// property goes into the name map.
				if (!string.IsNullOrEmpty(item.DisplayName))
				{
					var categoryAttrib = p.GetCustomAttribute<CategoryAttribute>();
					item.CategoryName = categoryAttrib?.Category;

					switch (item.CategoryName)
					{
						case "Main":
							item.CategorySortIndex = 0;
							break;

						case "System":
							item.CategorySortIndex = 99;
							break;

						default:
							item.CategorySortIndex = 10;
							break;
					}

					this.cachedSortedProperties.Add(item);
				}

				this.propertiesByNames.Add(p.Name, item);
			}

			this.cachedSortedProperties.Sort();
		}

		public Type DataType { get; }
	}


	struct PropertyInfoSortable<T> : IComparable<PropertyInfoSortable<T>>
	{
		public int CategorySortIndex { get; set; }

		public string CategoryName { get; set; }

		public string DisplayName { get; set; }

		public RemoteDataFieldAttribute DataFieldAttribute { get; set; }

		public T Info { get; set; }

		/// <summary>
		/// Orders by SortIndex, then by category rank, then by category name and display name
		/// ignoring case. For an equal SortIndex, a Main property (0) comes before one in any other
		/// category (10), which comes before System (99).
		/// </summary>
		public int CompareTo(PropertyInfoSortable<T> other)
		{
			var res = this.DataFieldAttribute.SortIndex.CompareTo(other.DataFieldAttribute.SortIndex);
			if (res == 0)
			{
				res = CategorySortIndex.CompareTo(other.CategorySortIndex);
				if (res == 0)
				{
					res = string.Compare(CategoryName, other.CategoryName, true);
					if (res == 0)
					{
						res = string.Compare(DisplayName, other.DisplayName, true);
					}
				}
			}

			return res;
		}
	}
}
