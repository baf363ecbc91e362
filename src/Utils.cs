/*
 * Helpers shared across the plugin: array comparison and copying, null handling, combo box
 * binding, plugin info text, field filters, COM release, shell opening, error notification and log
 * formatting. Each combo box overload ends in one private SetValue. That method fills the list,
 * selects the matching item and returns a proxy that reads and writes the selection through a
 * value accessor. Enum item lists are built once per type by reflection and cached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TelraLin.OutlookPlugin.CirrusData;
using TelraLin.OutlookPlugin.Properties;

namespace TelraLin.OutlookPlugin
{
    internal static class Utils
    {
        /// <summary>
        /// Null and empty count as the same. Otherwise the elements are compared in order with
        /// Equals, so [1,2] and [2,1] differ.
        /// </summary>
        public static bool AreSame<T>(T[] source, T[] other) where T : IEquatable<T>
        {
            if (source == null || source.Length == 0)
            {
                return other == null || other.Length == 0;
            }

            if (other == null || source.Length != other.Length)
            {
                return false;
            }

            for (var i = 0; i < source.Length; i++)
            {
                if (!source[i].Equals(other[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A plain element copy is a full copy because T is a value type; null stays null.
        /// </summary>
        public static T[] Clone<T>(T[] source) where T : struct
        {
            if (source == null)
            {
                return null;
            }

            var result = new T[source.Length];
            Array.Copy(source, result, source.Length);
            return result;
        }

        public static string WithDefault(string value, string defaultValue)
        {
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        /// <summary>
        /// Lazy: yields nothing for null, and otherwise each element of source.
        /// </summary>
        public static IEnumerable<T> Nz<T>(IEnumerable<T> source)
        {
            if (source == null)
            {
                yield break;
            }

            foreach (var value in source)
            {
                yield return value;
            }
        }

        /// <summary>
        /// Lists only enum members with a non-empty Description, shown by that text. Throws for a
        /// non-enum T and adds no default item.
        /// </summary>
        public static IValueAccessor<T> SetValue<T>(this ComboBox combo, T value)
        {
            if (!typeof(T).IsEnum)
            {
                throw new InvalidOperationException("Must be enum: " + typeof(T).FullName);
            }

            return SetValue(combo, value, GetEnumDataInfo<T>(), d => d.Value, (d1, d2) => Equals(d1, d2),
                default(EnumDataInfo<T>), false, null);
        }

        /// <summary>
        /// Equality looks only at Value, and ToString supplies the text the combo box shows.
        /// </summary>
        private struct EnumDataInfo<T> : IEquatable<EnumDataInfo<T>>
        {
            public T Value { get; set; }

            public string Name { get; set; }

            public bool Equals(EnumDataInfo<T> other)
            {
                return Value.Equals(other.Value);
            }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Keyed by enum type. Each entry is the EnumDataInfo&lt;T&gt;[] for that type, which the
        /// cast in GetEnumDataInfo relies on.
        /// </summary>
        private static ConcurrentDictionary<Type, object> enumDataInfoCache = new ConcurrentDictionary<Type, object>();

        private static IEnumerable<EnumDataInfo<T>> GetEnumDataInfo<T>()
        {
            return (EnumDataInfo<T>[]) enumDataInfoCache.GetOrAdd(
                typeof(T),
                t =>
                {
                    return CreateEnumDataInfoList<T>();
                });
        }

        private static EnumDataInfo<T>[] CreateEnumDataInfoList<T>()
        {
            var list = new List<EnumDataInfo<T>>();
            var enumType = typeof(T);
            // The enum's hidden value__ field also passes this filter, but it has no Description,
            // so it is skipped.
            var members = enumType.GetMembers().Where(m => m.DeclaringType == enumType);
            foreach (var member in members)
            {
                var descriptionAttribute = member.GetCustomAttribute<DescriptionAttribute>();
                var description = descriptionAttribute?.Description;
                if (!string.IsNullOrEmpty(description))
                {
                    list.Add(new EnumDataInfo<T>()
                        { Name = description, Value = (T) Enum.Parse(enumType, member.Name) });
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Strings are matched ignoring case and no default item is added; the label is stored on
        /// the returned proxy.
        /// </summary>
        public static IValueAccessor<string> SetValue(
            ComboBox combo, string value, IEnumerable<string> sourceValues, Label label)
        {
            return SetValue(combo, value, sourceValues, s => s,
                (s1, s2) => string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase), (string) null, false, label);
        }

        /// <summary>
        /// A default item is added at the top only when defaultItem is given, and it is selected
        /// when value is null.
        /// </summary>
        public static IValueAccessor<string> SetValue<T>(
            this ComboBox combo, string value,
            IEnumerable<T> sourceValues, Func<T, string> valueAccessor, T? defaultItem = null, Label textLabel = null) where T : struct
        {
            return SetValue(
                combo, value, sourceValues, valueAccessor, (s1, s2) => string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase),
                defaultItem ?? default(T), defaultItem != null, textLabel);
        }

        /// <summary>
        /// Filling happens between BeginUpdate and EndUpdate so the combo redraws once. The first
        /// item whose value matches is selected.
        /// </summary>
        private static IValueAccessor<TValue> SetValue<T, TValue>(
            ComboBox combo, TValue value,
            IEnumerable<T> sourceValues, Func<T, TValue> valueAccessor, Func<TValue, TValue, bool> equalityComparer,
            T defaultValue, bool addDefaultValue, Label label)
        {
            combo.BeginUpdate();
            combo.Items.Clear();
            int initialIndex = -1;
            if (addDefaultValue)
            {
                combo.Items.Add(defaultValue);
                if (value == null)
                {
                    initialIndex = 0;
                }
            }

            foreach (var t in sourceValues)
            {
                int index = combo.Items.Add(t);
                // Only the first match counts.
                if (initialIndex < 0 && equalityComparer(valueAccessor(t), value))
                {
                    initialIndex = index;
                }
            }

            if (combo.Items.Count > 0)
            {
                // Example: with no match, initialIndex stays -1 and Math.Max selects index 0. An
                // empty list leaves the selection as it is.
                combo.SelectedIndex = Math.Max(0, initialIndex);
            }

            combo.EndUpdate();
            return new ValueAccessorProxy<T, TValue>() { ComboBox = combo, Label = label, ValueAccessor = valueAccessor };
        }

        private class ValueAccessorProxy<T, TValue> : IValueAccessor<TValue>, IComboBoxProxy 
        {
            public TValue Value
            {
                get
                {
                    var item = ComboBox.SelectedItem;
                    // Returns default(TValue) when nothing is selected or the selected item is not
                    // a T.
                    return item is T ? ValueAccessor.Invoke((T)item) : default(TValue);
                }
                set
                {
                    // The setter compares with Equals, not the case-insensitive comparer used when
                    // filling. A value with no matching item leaves the selection unchanged.
                    if (!Equals(Value, value))
                    {
                        for (var i = 0; i < ComboBox.Items.Count; i++)
                        {
                            var item = ComboBox.Items[i];
                            if (item is T && ValueAccessor.Invoke((T) item).Equals(value))
                            {
                                ComboBox.SelectedIndex = i;
                                break;
                            }
                        }
                    }
                }
            }

            public ComboBox ComboBox { get; set; }

            public Label Label { get; set; }

            public Func<T, TValue> ValueAccessor { get; set; }
        }

        public static string GetPluginTextInfo()
        {
            try
            {
                return string.Format(CultureInfo.CurrentUICulture,
                    Resources.PluginVersionShowMask, AddinModule.CurrentInstance?.AddinName,
                    Assembly.GetExecutingAssembly().GetName().Version);
            }
            catch
            {
                // Any exception while building the text gives this fixed name instead.
                return "TelraLin Plugin";
            }
        }

        public static bool IsFieldNameExcludedFromSync(string fieldName)
        {
            // Compared case-sensitively with the three field names.
            return RestApiClient.FieldObjectId == fieldName || RestApiClient.FieldModificationDate == fieldName ||
                   RestApiClient.FieldOutlookId == fieldName;
        }

        public static bool IsTextDataType(FieldDataType dataType)
        {
            // Every other data type counts as text.
            if (dataType == FieldDataType.None || dataType == FieldDataType.Photo || dataType == FieldDataType.Lookup ||
                dataType == FieldDataType.Reference)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Releases a COM object; anything that is not one (a managed stand-in) is left alone.
        /// </summary>
        public static void ReleaseComObject(object value)
        {
            if (value != null && System.Runtime.InteropServices.Marshal.IsComObject(value))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(value);
            }
        }

        /// <summary>
        /// Opens a URL or document with the desktop's program for it. Mono's Process.Start never
        /// reaches the desktop opener, so on Unix xdg-open is started with the target.
        /// </summary>
        public static void OpenWithShell(string target)
        {
            // Process.Start can return null when no new process is started, and using accepts
            // null. The returned handle is disposed at once, while the opened program keeps
            // running.
            using (Environment.OSVersion.Platform == PlatformID.Unix
                ? System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false })
                : System.Diagnostics.Process.Start(target))
            {
            }
        }

        public static void ShowEx(Exception ex)
        {
            ClassFactory.Instance.NotificationService.NotifyError(ex);
        }

        public static string FormatLogMessage(string message)
        {
            // Prefixes the local time in the current culture's short time format, without a date.
            return DateTime.Now.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern) + " " + message;
        }
    }
}
