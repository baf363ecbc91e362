/*
 * Describes how one Outlook folder is synchronized and supplies the defaults for it.
 * SyncParameters gathers a SyncSettings value, object and address mapping data and field names,
 * compares itself member by member, clones with fresh mapping objects and builds per-folder-type
 * defaults. MapLocalAccountIdField picks the account-id field from remote object descriptors.
 * SyncSettings turns its relative window choices into a TimeWindow of dates around today, which
 * then tests whether a date falls inside it. The localized attributes resolve their text through
 * the resource manager both at construction and on every read.
 */
using System;
using System.Globalization;
using System.Linq;
using TelraLin.OutlookPlugin.Entities;
using TelraLin.OutlookPlugin.SyncServices.Adapters;
using TelraLin.OutlookPlugin.CirrusData;
using TelraLin.OutlookPlugin.Properties;

namespace TelraLin.OutlookPlugin.SyncServices
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class SyncParameters : IEquatable<SyncParameters>, ISpecialFieldsMapping
    {
        public Boolean SyncEnabled { get; set; }
        public FolderType FolderType { get; set; }
        public SyncSettings Settings { get; set; }

        public MapObjectData MapObjectData { get; set; }

        public string MapCompanyObjectId { get; set; }
        public string MapCompanyField { get; set; }

        /// <summary>
        /// Falls back to the configured account-id field when no company object is set or no field
        /// relates to it.
        /// </summary>
        public string MapLocalAccountIdField(ObjectDescriptor[] remoteDescriptors)
        {
            if (!string.IsNullOrEmpty(MapCompanyObjectId))
            {
                // Finds the descriptor whose ApiName equals the mapped object id; the
                // company-related field is searched only among that descriptor's fields.
                ObjectDescriptor mappedObjectDescriptor = remoteDescriptors.FirstOrDefault(t => t.ApiName == MapObjectData.MapObjectId);
                // FieldDescriptor is a value type, so the cast to its nullable form lets
                // FirstOrDefault return null when no field relates to the company object, instead
                // of a default struct. A null Fields array also yields null through ?., and both
                // cases lead to the settings fallback.
                FieldDescriptor? maybeMapCompanyField = mappedObjectDescriptor.Fields?.Where(f => f.IsRelatedTo(MapCompanyObjectId)).Cast<FieldDescriptor?>().FirstOrDefault();
                if (maybeMapCompanyField.HasValue)
                {
                    return maybeMapCompanyField.Value.Name;
                }
            }
            return Properties.Settings.Default.AccountIdFieldName;
        }

        public string MapPictureField { get; set; }

        public MapAddressData MapAddressData { get; set; }

        /// <summary>
        /// Compares every property of this class; the nested settings and mapping members use their
        /// own Equals, so equality depends on how those types define it.
        /// </summary>
        public bool Equals(SyncParameters other)
        {
            return SyncEnabled == other.SyncEnabled
                && FolderType == other.FolderType
                && Settings.Equals(other.Settings)
                && MapObjectData.Equals(other.MapObjectData)
                && MapCompanyObjectId == other.MapCompanyObjectId
                && MapCompanyField == other.MapCompanyField
                && MapPictureField == other.MapPictureField
                && MapAddressData.Equals(other.MapAddressData);
        }


        /// <summary>
        /// MemberwiseClone copies the strings and the SyncSettings struct along with the rest. The
        /// two mapping members are then replaced by the results of their own Clone methods rather
        /// than kept as the shallow copy left them.
        /// </summary>
        public SyncParameters Clone()
        {
            var clone = (SyncParameters)MemberwiseClone();
            clone.MapObjectData = MapObjectData.Clone();
            clone.MapAddressData = MapAddressData.Clone();
            return clone;
        }

        /// <summary>
        /// Contacts default to one-way download where TelraLin wins, every 24 hours, with picture,
        /// address and company mappings. Calendar defaults to two-way sync where Outlook wins,
        /// every 8 hours, with no field mappings. Any other folder type gets only FolderType,
        /// leaving Settings as a default struct and the mapping members null; SyncEnabled stays
        /// false in every case.
        /// </summary>
        public static SyncParameters CreateDefault(FolderType folderType)
        {
            switch (folderType)
            {
                case FolderType.Contacts:
                    return new SyncParameters
                    {
                        FolderType = FolderType.Contacts,
                        Settings = new SyncSettings
                        {
                            SyncDirection = SyncDirection.TelraLinToOutlook,
                            ConflictBehavior = SyncConflictResolution.TelraLinAlwaysWins,
                            IncludePrivate = false,
                            UseCustomCategory = true,
                            SyncingPeriod = SyncingPeriod.Every24h,
                            DownloadPolicy = SyncDownloadPolicy.OnlyMyObjects,
                            SyncWindowEnd = SyncWindowEnd.SixMonths,
                            SyncWindowStart = SyncWindowStart.TwoWeeks,
                        },
                        MapPictureField = "Picture",
                        MapAddressData = new MapAddressData
                        {
                            MapAddressType = MapAddressType.None,
                            CityField = "City",
                            StreetField = "Street",
                            CountryField = "Country",
                            POBoxField = "",
                            PostalCodeField = "ZIP",
                            StateField = "State_Province",
                        },
                        MapCompanyObjectId = Properties.Settings.Default.DefaultMapObjectIdCompanies
                    };
                case FolderType.Calendar:
                    return new SyncParameters
                    {
                        FolderType = FolderType.Calendar,
                        Settings = new SyncSettings
                        {
                            SyncDirection = SyncDirection.BothWays,
                            ConflictBehavior = SyncConflictResolution.OutlookAlwaysWins,
                            IncludePrivate = false,
                            UseCustomCategory = true,
                            SyncingPeriod = SyncingPeriod.Every8h,
                            DownloadPolicy = SyncDownloadPolicy.OnlyMyObjects,
                            SyncWindowEnd = SyncWindowEnd.SixMonths,
                            SyncWindowStart = SyncWindowStart.TwoWeeks,
                        },
                    };
                default:
                    return new SyncParameters
                    {
                        FolderType = folderType
                    };
            }
        }
    }

    /// <summary>
    /// Carries per-property ordering, default selection and default match for remote data fields;
    /// it can be placed once on a property and is not inherited.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    class RemoteDataFieldAttribute : Attribute
    {
        public int SortIndex { get; set; }
        public RemoteDataFieldDefaultSelection ByDefault { get; set; }
        public string DefaultMatch { get; set; }
    }
    [System.Runtime.InteropServices.ComVisible(false)]
    public struct FieldMatch : IEquatable<FieldMatch>
    {
        public String FieldInOutlook { get; set; }
        public String FieldInTelraLin { get; set; }

        /// <summary>
        /// IsFullMatch needs both names non-empty while HasData needs either, so an Outlook name
        /// with an empty TelraLin name has data but is not a full match.
        /// </summary>
        public bool IsFullMatch => !String.IsNullOrEmpty(FieldInTelraLin) && !String.IsNullOrEmpty(FieldInOutlook);
        public bool HasData => !String.IsNullOrEmpty(FieldInTelraLin) || !String.IsNullOrEmpty(FieldInOutlook);

        public bool Equals(FieldMatch other)
        {
            return FieldInOutlook == other.FieldInOutlook && FieldInTelraLin == other.FieldInTelraLin;
        }
    }

    [System.Runtime.InteropServices.ComVisible(false)]
    public struct SyncSettings : IEquatable<SyncSettings>
    {
        public SyncDirection SyncDirection { get; set; }
        public SyncConflictResolution ConflictBehavior { get; set; }
        public SyncDownloadPolicy DownloadPolicy { get; set; }
        public OutlookFolderId OutlookFolderId { get; set; }
        public SyncingPeriod SyncingPeriod { get; set; }
        public Boolean IncludePrivate { get; set; }
        public bool UseCustomCategory { get; set; }
        public SyncWindowStart SyncWindowStart { get; set; }
        public SyncWindowEnd SyncWindowEnd { get; set; }

        public bool Equals(SyncSettings other)
        {
            return SyncDirection == other.SyncDirection
                && ConflictBehavior == other.ConflictBehavior
                && DownloadPolicy == other.DownloadPolicy
                && OutlookFolderId.Equals(other.OutlookFolderId)
                && SyncingPeriod == other.SyncingPeriod
                && IncludePrivate == other.IncludePrivate
                && UseCustomCategory == other.UseCustomCategory
                && SyncWindowStart == other.SyncWindowStart
                && SyncWindowEnd == other.SyncWindowEnd;
        }

        /// <summary>
        /// With the defaults SixMonths and TwoWeeks, the window runs from 14 days before today to
        /// six months after it.
        /// </summary>
        public TimeWindow ResolveTimeWindow()
        {
            // Both bounds start from DateTime.Today, the local date at midnight, so the window
            // covers whole days no matter when it is resolved.
            var dateMin = DateTime.Today;
            var dateMax = dateMin;
            switch (SyncWindowEnd)
            {
                case SyncWindowEnd.OneMonth:
                    dateMax = dateMax.AddMonths(1);
                    break;
                case SyncWindowEnd.OneYear:
                    dateMax = dateMax.AddYears(1);
                    break;
                case SyncWindowEnd.SixMonths:
                    dateMax = dateMax.AddMonths(6);
                    break;
                case SyncWindowEnd.ThreeMonths:
                    dateMax = dateMax.AddMonths(3);
                    break;
                default:
                    // Unlisted values are read as a month count from their numeric value, so an
                    // underlying value of 12 adds 12 months.
                    dateMax = dateMax.AddMonths((int)SyncWindowEnd);
                    break;
            }
            switch (SyncWindowStart)
            {
                case SyncWindowStart.OneMonth:
                    dateMin = dateMin.AddMonths(-1);
                    break;
                case SyncWindowStart.ThreeMonths:
                    dateMin = dateMin.AddMonths(-3);
                    break;
                case SyncWindowStart.TwoWeeks:
                    dateMin = dateMin.AddDays(-14);
                    break;
                default:
                    // Same fallback going backwards: the numeric value is subtracted in months.
                    dateMin = dateMin.AddMonths(-(int)SyncWindowStart);
                    break;
            }
            return new TimeWindow
            {
                DateMin = dateMin,
                DateMax = dateMax,
            };
        }
    }

    /// <summary>
    /// The base class receives the text localized at construction, while the override looks the key
    /// up again on each read, so a later change of Properties.Resources.Culture shows up. A key
    /// absent from the resources yields null.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class LocalizedDescriptionAttribute : System.ComponentModel.DescriptionAttribute
    {
        private readonly string _key;

        private static string Localize(string key)
        {
            return Properties.Resources.ResourceManager.GetString(key, Properties.Resources.Culture);
        }

        /// <param name="key">Chave do recurso localizado.</param>
        public LocalizedDescriptionAttribute(string key) : base(Localize(key))
        {
            // Kept so Description can localize again on each access.
            _key = key;
        }

        public override string Description => Localize(_key);
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
    public class LocalizedDisplayNameAttribute : System.ComponentModel.DisplayNameAttribute
    {
        private readonly string _key;
        private readonly string _mask;

        /// <summary>
        /// A null or empty mask returns the resource text as is. Otherwise the mask is a composite
        /// format string with the text as {0}, so a mask of "{0}:" turns "City" into "City:".
        /// </summary>
        private static string Localize(string key, string mask)
        {
            string resource = Properties.Resources.ResourceManager.GetString(key, Properties.Resources.Culture);
            if (string.IsNullOrEmpty(mask))
            {
                return resource;
            }
            return string.Format(Properties.Resources.Culture, mask, resource);
        }

        public LocalizedDisplayNameAttribute(string key, string maskSuffix) : base(Localize(key, maskSuffix))
        {
            _key = key;
            _mask = maskSuffix;
        }

        /// <summary>
        /// Chains with a null mask, so the display name is the plain resource text.
        /// </summary>
        public LocalizedDisplayNameAttribute(string key) : this(key, null)
        {
        }

        public override string DisplayName => Localize(_key, _mask);
    }

    [System.Runtime.InteropServices.ComVisible(false)]
    public struct TimeWindow
    {
        public DateTime DateMin { get; set; }
        public DateTime DateMax { get; set; }

        /// <summary>
        /// Compares only the date part of value against inclusive bounds, so any time of day on
        /// DateMax still counts, given that ResolveTimeWindow produces midnight bounds.
        /// </summary>
        public bool IsInTimeWindow(DateTime value)
        {
            var evalDate = value.Date;
            return DateMin <= evalDate && DateMax >= evalDate;
        }
    }
}
