/*
 * Gets the running Outlook's MAPI NameSpace wrapped in a scope whose Dispose releases the COM
 * object; the scope is meant for a using block.
 */
using System;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace TelraLin.OutlookPlugin.OutlookApi
{
    internal static class OutlookHelper
    {
        /// <summary>The running Outlook's session; disposing the scope releases it.</summary>
        public static OutlookSessionScope CurrentOutlookSession()
        {
            // Throws InvalidOperationException when there is no add-in instance or it has no
            // Outlook application.
            var application = AddinModule.CurrentInstance?.OutlookApp
                ?? throw new InvalidOperationException("Outlook is not running");
            return new OutlookSessionScope(application.Session);
        }
    }

    internal sealed class OutlookSessionScope : IDisposable
    {
        public OutlookSessionScope(Outlook.NameSpace value)
        {
            Value = value;
        }

        public Outlook.NameSpace Value { get; private set; }

        public void Dispose()
        {
            Utils.ReleaseComObject(Value);
            Value = null;
        }
    }
}
