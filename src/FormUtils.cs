/*
 * Extension helper that suspends a control's layout and returns a disposable that resumes it,
 * meant for a using block around bulk changes.
 */
using System;
using System.Windows.Forms;

namespace TelraLin.OutlookPlugin
{
    internal static class FormUtils
    {
        /// <summary>Holds the control's layout until the returned object is disposed.</summary>
        public static IDisposable SuspendRedraw(this Control control)
        {
            control.SuspendLayout();
            return new LayoutResumer(control);
        }

        private sealed class LayoutResumer : IDisposable
        {
            private Control control;

            public LayoutResumer(Control control)
            {
                this.control = control;
            }

            public void Dispose()
            {
                // ResumeLayout(true) runs the pending layout at once. Nulling the control makes
                // any second Dispose a no-op.
                control?.ResumeLayout(true);
                control = null;
            }
        }
    }
}
