using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.Lookup.LookupMaps;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// The lookups of the package: <see cref="LookupMaps"/> and <see cref="LookupHelper"/>, built
    /// once the tables are read (<see cref="LoadToEnd"/>) and brought up to date as rows change.
    /// Updates run on the thread of the dispatcher the package was loaded with; a change made on
    /// another thread is followed there. While updates are suspended (a batch of edits) the
    /// changed tables are kept and followed once.
    /// </summary>
    public partial class Msi
    {
        private readonly object lookupSyncRoot = new object();
        private readonly HashSet<string> pendingLookupTables = new HashSet<string>();
        private int lookupSuspendCount;
        private LookupHelper lookupHelper;
        private LookupMaps lookupMaps;

        /// <summary>
        /// Raised after the lookups were brought up to date.
        /// </summary>
        public event EventHandler OnLookupsUpdated;

        /// <summary>
        /// Raised when the directory map and tree were built anew.
        /// </summary>
        public event EventHandler DirectoryMapsUpdated;

        /// <summary>
        /// Raised when the feature tree was built anew (<see cref="UpdateEventArgs.RebuildTree"/>)
        /// or the children of some of its components changed
        /// (<see cref="FeatureMap.UpdatedComponentTreeItems"/>).
        /// </summary>
        public event EventHandler<UpdateEventArgs> FeatureMapsUpdated;

        /// <summary>
        /// Raised when the registry map and tree were built anew.
        /// </summary>
        public event EventHandler RegistryMapsUpdated;

        /// <summary>
        /// Raised when the shortcut list was built anew.
        /// </summary>
        public event EventHandler ShortcutUpdated;

        /// <summary>
        /// Raised when the property map was built anew.
        /// </summary>
        public event EventHandler<UpdateEventArgs> PropertyMapsUpdated;

        public LookupHelper LookupHelper
        {
            get
            {
                lock (this.lookupSyncRoot)
                {
                    return this.lookupHelper ?? (this.lookupHelper = new LookupHelper(this));
                }
            }
        }

        public LookupMaps LookupMaps
        {
            get
            {
                lock (this.lookupSyncRoot)
                {
                    return this.lookupMaps ?? (this.lookupMaps = new LookupMaps(this));
                }
            }
        }

        /// <summary>
        /// Builds the lookups from the tables read, then raises the lookup events through
        /// <paramref name="dispatcher"/>; later changes of rows keep them up to date. Called on the
        /// thread that read the tables.
        /// </summary>
        internal void BuildLookups(Dispatcher dispatcher)
        {
            this.MsiChanged -= this.OnMsiChangedForLookups;
            this.MsiChanged += this.OnMsiChangedForLookups;
            lock (this.pendingLookupTables)
            {
                this.pendingLookupTables.Add(null);
            }

            this.UpdatePendingLookups(false);
            dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => this.RaiseLookupEvents(new string[] { null }, MapParts.All)));
        }

        /// <summary>
        /// Runs a change while the lookups keep what it changes; with <paramref name="update"/>
        /// the changes kept are followed once the last suspension ends, else they wait for the
        /// next update.
        /// </summary>
        internal void SuspendLookupUpdatesDuring(Action change, bool update)
        {
            lock (this.pendingLookupTables)
            {
                this.lookupSuspendCount++;
            }

            try
            {
                change();
            }
            finally
            {
                lock (this.pendingLookupTables)
                {
                    this.lookupSuspendCount--;
                }

                if (update)
                {
                    this.FlushLookupUpdates();
                }
            }
        }

        /// <summary>
        /// Follows the changes kept while updates were suspended.
        /// </summary>
        internal void FlushLookupUpdates()
        {
            this.OnDispatcher(() => this.UpdatePendingLookups(true));
        }

        private void OnMsiChangedForLookups(MsiTable table, MsiRow row, MsiColumn column, MsiChangeType changeType)
        {
            if (!this.LookupMaps.IsLoaded)
            {
                return;
            }

            lock (this.pendingLookupTables)
            {
                this.pendingLookupTables.Add(table == null || changeType == MsiChangeType.TransformApplied ? null : table.TableName);
            }

            this.FlushLookupUpdates();
        }

        /// <summary>
        /// Brings the lookups up to date with the tables changed so far (unless updates are
        /// suspended), and with <paramref name="raiseEvents"/> tells the views.
        /// </summary>
        private void UpdatePendingLookups(bool raiseEvents)
        {
            List<string> tableNames;
            lock (this.pendingLookupTables)
            {
                if (this.lookupSuspendCount > 0 || this.pendingLookupTables.Count == 0)
                {
                    return;
                }

                tableNames = this.pendingLookupTables.ToList();
                this.pendingLookupTables.Clear();
            }

            MapParts parts;
            lock (this.lookupSyncRoot)
            {
                parts = this.LookupMaps.Update(tableNames);
                this.LookupHelper.Update(tableNames);
            }

            if (raiseEvents)
            {
                this.RaiseLookupEvents(tableNames, parts);
            }
        }

        private void RaiseLookupEvents(IList<string> tableNames, MapParts parts)
        {
            string tableName = tableNames.FirstOrDefault();
            foreach (string changed in tableNames)
            {
                this.LookupMaps.RaiseMapsUpdated(changed);
                this.LookupHelper.LookupStorage.RaiseLookupsUpdate(changed);
            }

            if ((parts & MapParts.Directories) != 0)
            {
                Raise(this.DirectoryMapsUpdated, this, EventArgs.Empty);
            }

            if ((parts & MapParts.Features) != 0)
            {
                Raise(this.FeatureMapsUpdated, this, new UpdateEventArgs(tableName, true));
            }
            else if ((parts & MapParts.ComponentChildren) != 0 && this.LookupMaps.FeatureMap.UpdatedComponentTreeItems.Any())
            {
                Raise(this.FeatureMapsUpdated, this, new UpdateEventArgs(tableName, false));
            }

            if ((parts & MapParts.Registry) != 0)
            {
                Raise(this.RegistryMapsUpdated, this, EventArgs.Empty);
            }

            if ((parts & MapParts.Shortcuts) != 0)
            {
                Raise(this.ShortcutUpdated, this, EventArgs.Empty);
            }

            if ((parts & MapParts.Properties) != 0)
            {
                Raise(this.PropertyMapsUpdated, this, new UpdateEventArgs("Property", false));
            }

            Raise(this.OnLookupsUpdated, this, EventArgs.Empty);
        }

        private static void Raise<T>(EventHandler<T> handler, object sender, T e)
        {
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        private static void Raise(EventHandler handler, object sender, EventArgs e)
        {
            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }
}
