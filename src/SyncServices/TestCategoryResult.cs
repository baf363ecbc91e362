using TelraLin.OutlookPlugin.Properties;
using System;
using System.Linq;

namespace TelraLin.OutlookPlugin.SyncServices
{
    /// <summary>
    /// Helper to supply an abstract version of COM objects for testing. Standard testing is the same for various AddinExpress and RDO outlook items.
    /// </summary>
    internal struct TestCategoryResult
    {
        /// <summary>
        /// Read once from settings when the type is first used; it can be overwritten later through
        /// the setter.
        /// </summary>
        public static string OutlookCategory { get; set; } = Settings.Default.OutlookCategoryName;
        public string NewCategories { get; set; }
        public bool Contains { get; set; }

        public static TestCategoryResult HasOutlookCategory(IOutlookItemWrapper outlookItem, bool testOnly)
        {
            // With no category configured, every item counts as a member, and NewCategories stays
            // null.
            if (String.IsNullOrEmpty(OutlookCategory))
                return new TestCategoryResult { Contains = true };

            var itemCategories = outlookItem.Categories ?? "";

            TestCategoryResult result = default(TestCategoryResult);

            if (!String.IsNullOrEmpty(itemCategories))
            {
                // Matching trims each entry and ignores case, so "Work, telralin" matches
                // "TelraLin".
                var categories = itemCategories.Split(',');
                for (int i = 0; i < categories.Length; i++)
                {
                    var categoryTrimmed = categories[i].Trim();
                    if (String.Equals(categoryTrimmed, OutlookCategory, StringComparison.OrdinalIgnoreCase))
                    {
                        result.Contains = true;
                        if (testOnly)
                            break;
                    }
                    // The trimmed array is not used afterwards; the new string is built from the
                    // original text.
                    categories[i] = categoryTrimmed;
                }
                if (!testOnly && !result.Contains)
                {
                    // Appends to the untouched original, e.g. "Work" becomes "Work, TelraLin".
                    result.NewCategories = $"{itemCategories}, {OutlookCategory}";
                }
            }
            else if (!testOnly)
            {
                result.NewCategories = OutlookCategory;
            }
            return result;
        }
    }
}
