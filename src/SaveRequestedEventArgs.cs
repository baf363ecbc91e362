/*
 * Event data that carries the sync parameters for a requested save.
 */
using System;
using TelraLin.OutlookPlugin.SyncServices;

namespace TelraLin.OutlookPlugin
{
    class SaveRequestedEventArgs : EventArgs
    {
        public SyncParameters SyncParameters { get; set; }
    }
}
