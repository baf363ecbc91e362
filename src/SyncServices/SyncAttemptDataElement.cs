using System;
using System.Collections.Generic;

namespace TelraLin.OutlookPlugin.SyncServices
{
    /// <summary>
    /// One sync run of a folder type: its stage and outcome, written by the sync thread and read by
    /// the progress pane.
    /// </summary>
    public class SyncAttemptDataElement
    {
        private readonly List<SyncElementObject> _objects = new List<SyncElementObject>();

        public FolderType ItemsType { get; set; }
        public DateTime Started { get; set; }
        /// <summary>Null while the run is still going.</summary>
        public DateTime? Completed { get; set; }
        public bool AttemptFromUi { get; set; }
        public bool CurrentSession { get; set; }
        public string CurrentStage { get; set; }
        public string Error { get; set; }
        public bool Success { get; set; }
        public SyncDirection Direction { get; set; }
        public int Examined { get; set; }
        public int SkippedNoCategory { get; set; }
        public int SkippedPrivate { get; set; }

        /// <summary>A copy of the per-item results so far, safe to read while the run adds more.</summary>
        public SyncElementObject[] Objects
        {
            get { lock (_objects) { return _objects.ToArray(); } }
        }

        public void Add(SyncElementObject element)
        {
            lock (_objects) { _objects.Add(element); }
        }
    }

    /// <summary>The result of syncing one item in one direction.</summary>
    public class SyncElementObject
    {
        public string Id { get; set; }
        public bool Success { get; set; }
        public SyncDirection SyncDirection { get; set; }
        public bool IsDeleted { get; set; }
        public ApiDataEntity Data { get; set; }
        public string ErrorDescription { get; set; }
    }
}
