/*
 * Option enums for sync settings and for internal sync steps. Each user-facing value carries a
 * LocalizedDescription key that names the resource text shown for it. Only SyncingPeriod,
 * SyncWindowStart and SyncWindowEnd give their numeric values a meaning; the others are plain
 * choices.
 */
namespace TelraLin.OutlookPlugin.SyncServices
{
    public enum SyncDirection
    {
        /// <summary>
        /// BothWays is first, so a default SyncDirection is BothWays.
        /// </summary>
        [LocalizedDescription("BothWays")]
        BothWays,
        [LocalizedDescription("SyncDirectionOL2CS")]
        OutlookToTelraLin,
        [LocalizedDescription("SyncDirectionCS2OL")]
        TelraLinToOutlook
    }

    public enum SyncConflictResolution
    {
        /// <summary>
        /// Decides which side's version is kept when an item changed on both sides.
        /// </summary>
        [LocalizedDescription("OutlookAlwaysWins")]
        OutlookAlwaysWins,
        [LocalizedDescription("CSAlwaysWins")]
        TelraLinAlwaysWins
    }

    /// <summary>The value is the period in hours; 0 turns automatic sync off.</summary>
    public enum SyncingPeriod
    {
        /// <summary>
        /// Never is 0, so a zero period means no automatic sync. EveryWeek is 168, which is 7 × 24
        /// hours.
        /// </summary>
        [LocalizedDescription("DoNotSyncAutomatically")]
        Never = 0,
        [LocalizedDescription("Every1Hour")]
        Every1h = 1,
        [LocalizedDescription("Every8Hours")]
        Every8h = 8,
        [LocalizedDescription("Every24Hours")]
        Every24h = 24,
        [LocalizedDescription("EveryWeek")]
        EveryWeek = 168
    }

    public enum SyncDownloadPolicy
    {
        [LocalizedDescription("OnlySyncMyRecords")]
        OnlyMyObjects,
        [LocalizedDescription("SyncEverything")]
        Everything
    }

    /// <summary>How far back the calendar window reaches; other values are months.</summary>
    public enum SyncWindowStart
    {
        /// <summary>
        /// TwoWeeks is the exception to the months rule: its value 0 is not a month count.
        /// ThreeMonths = 3 reaches three months back.
        /// </summary>
        [LocalizedDescription("Period2Weeks")]
        TwoWeeks = 0,
        [LocalizedDescription("Period1Month")]
        OneMonth = 1,
        [LocalizedDescription("Period3Months")]
        ThreeMonths = 3
    }

    /// <summary>How far forward the calendar window reaches; other values are months.</summary>
    public enum SyncWindowEnd
    {
        [LocalizedDescription("Period1Month")]
        OneMonth = 1,
        [LocalizedDescription("Period3Months")]
        ThreeMonths = 3,
        [LocalizedDescription("Period6Months")]
        SixMonths = 6,
        /// <summary>
        /// OneYear is 12, meaning twelve months forward.
        /// </summary>
        [LocalizedDescription("Period1Year")]
        OneYear = 12
    }

    public enum MapAddressType
    {
        /// <summary>
        /// None is first, so a default MapAddressType maps no address.
        /// </summary>
        [LocalizedDescription("DoNotMapAddress")]
        None,
        [LocalizedDescription("BusinessAddress")]
        Business,
        [LocalizedDescription("HomeAddress")]
        Home,
        [LocalizedDescription("MailingAddress")]
        Mailing,
        [LocalizedDescription("OtherAddress")]
        Other
    }

    internal enum RemoteDataFieldDefaultSelection
    {
        None,
        KeyByDefault,
        SelectedByDefault
    }

    /// <summary>
    /// The scope passed to IRestApiClient's GetSnapshot, GetDeleted and Lookup.
    /// </summary>
    internal enum SnapshotScope
    {
        AllObjects,
        OwnedBySelfOnly
    }

    /// <summary>
    /// The operation passed to IRestApiClient.UpdateData for a batch of items.
    /// </summary>
    internal enum ModeUpdate
    {
        Insert,
        Update,
        Upsert,
        Delete
    }
}
