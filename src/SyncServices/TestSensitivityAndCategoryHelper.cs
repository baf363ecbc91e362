/*
 * Applies the sync settings to a wrapped Outlook item. TestSensitivity rejects any non-zero
 * sensitivity unless private items are included, and TestCategory, only when custom categories are
 * enabled, requires the configured category through a test-only lookup that builds no new category
 * list.
 */
using TelraLin.OutlookPlugin.Properties;
using System;
using System.Linq;

namespace TelraLin.OutlookPlugin.SyncServices
{
    /// <summary>
    /// Used for testing when output is RDO or AddinExpress item wrapper.
    /// </summary>
    internal class TestSensitivityAndCategoryHelper
    {
        public SyncParameters SyncParameters { get; set; }
        public IOutlookItemWrapper Item { get; set; }

        public bool TestSensitivity()
        {
            if (!SyncParameters.Settings.IncludePrivate && Item.Sensitivity != 0)
                return false;
            return true;
        }

        public bool TestCategory()
        {
            if (SyncParameters.Settings.UseCustomCategory)
            {
                var testCategoryResult = TestCategoryResult.HasOutlookCategory(Item, true);

                if (!testCategoryResult.Contains)
                    return false;
            }
            return true;
        }
    }
}
