using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Threading;
using System.Xml.Serialization;
using Tordadex.MsiEditor.Lookup.MsiStandartTables;

namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// Imports registry values read from .reg files: a Registry row for each of
    /// <see cref="RegItems"/> (and the Registry table when the package has none), and for a value
    /// that goes to a new component, that component (its key path the registry value) with its
    /// FeatureComponents row in <see cref="SelectedNewFeatureName"/>. <see cref="Do"/> runs on a
    /// worker thread and changes the package through <see cref="Dispatcher"/>; setting
    /// <see cref="isCanceled"/> stops it and leaves the package as it was. The rows are added by
    /// <see cref="AddRowOperation"/>s kept in <see cref="Operations"/>, which undo and the history
    /// file use.
    /// </summary>
    public class ImportRegFileOperation : BaseUndoRedo
    {
        /// <summary>
        /// How many rows are added in one call on the dispatcher, between two looks at
        /// <see cref="isCanceled"/>.
        /// </summary>
        private const int BatchSize = 50;

        /// <summary>
        /// Set from the progress window to stop <see cref="Do"/> or
        /// <see cref="UpdateComponentFields"/>; read by the callers afterwards.
        /// </summary>
        [XmlIgnore]
        public volatile bool isCanceled;

        /// <summary>
        /// The new component proposed for each key ("root\key").
        /// </summary>
        private readonly Dictionary<string, string> newComponents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private bool registryTableExisted;

        /// <summary>
        /// How many of <see cref="Operations"/> are done.
        /// </summary>
        private int applied;

        public ImportRegFileOperation()
        {
            this.Type = OperationType.AddNekRows;
            this.TableName = MsiStandardTables.Registry.GetTableName();
            this.Operations = new List<BaseUndoRedo>();
        }

        /// <summary>
        /// Initializes a new instance of the ImportRegFileOperation class for
        /// <paramref name="msi"/>; whether it has a Registry table now decides whether undo
        /// takes the table out again.
        /// </summary>
        public ImportRegFileOperation(Msi msi)
            : this()
        {
            this.Msi = msi;
            this.registryTableExisted = msi.Tables[MsiStandardTables.Registry] != null;
        }

        /// <summary>
        /// Gets or sets the values to import.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<RegItem> RegItems { get; set; }

        /// <summary>
        /// Gets or sets the feature that new components join.
        /// </summary>
        [XmlIgnore]
        public string SelectedNewFeatureName { get; set; }

        /// <summary>
        /// Gets or sets a Feature row made in the import window; it is added when it is the
        /// selected feature.
        /// </summary>
        [XmlIgnore]
        public MsiRow SelectedNewFeatureRow { get; set; }

        /// <summary>
        /// Gets or sets the dispatcher of the thread that owns the package's views; without one,
        /// the package is changed on the calling thread.
        /// </summary>
        [XmlIgnore]
        public Dispatcher Dispatcher { get; set; }

        /// <summary>
        /// Gets or sets the operations that make the import, in order.
        /// </summary>
        public List<BaseUndoRedo> Operations { get; set; }

        /// <summary>
        /// Fills each value's <see cref="RegItem.ComponentList"/> with the components of the
        /// package and selects the one that already has Registry rows under the value's key.
        /// </summary>
        public void UpdateComponentFields()
        {
            List<string> components = this.Msi.Tables[MsiStandardTables.Component].Rows.Select(row => row.RowState == MsiRowState.Deleted ? null : (string)row["Component"]).ToList();
            var owners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            MsiTable registry = this.Msi.Tables[MsiStandardTables.Registry];
            foreach (MsiRow row in registry == null ? Enumerable.Empty<MsiRow>() : registry.Rows.Where(row => row.RowState != MsiRowState.Deleted))
            {
                string key = KeyOf(Convert.ToInt32(row["Root"]), row["Key"] as string);
                if (!owners.ContainsKey(key))
                {
                    owners.Add(key, (string)row["Component_"]);
                }
            }

            foreach (RegItem item in this.RegItems)
            {
                if (this.isCanceled)
                {
                    return;
                }

                item.ComponentList.Clear();
                for (int index = 0; index < components.Count; index++)
                {
                    if (components[index] != null)
                    {
                        item.ComponentList.Add(new ComboboxItem(components[index], index, false));
                    }
                }

                string owner;
                owners.TryGetValue(KeyOf(item), out owner);
                item.Component = item.ComponentList.FirstOrDefault(component => component.Name == owner);
            }
        }

        /// <summary>
        /// Gives each value without a component a new component, one for each key, and offers it
        /// in the value's list.
        /// </summary>
        public void AddNewComponents(ObservableCollection<RegItem> regItems)
        {
            foreach (RegItem item in regItems.Where(item => item.Component == null))
            {
                string name = this.NewComponentName(item);
                item.Component = item.ComponentList.FirstOrDefault(component => component.Name == name);
                if (item.Component == null)
                {
                    item.ComponentList.Add(new ComboboxItem(name, -1, true));
                    item.Component = item.ComponentList.Last();
                }
            }
        }

        public override void Do()
        {
            this.applied = 0;
            bool build = this.Operations.Count == 0;
            if (build && (!this.registryTableExisted || this.Msi.Tables[MsiStandardTables.Registry] == null))
            {
                this.Operations.Add(new AddPredefinedTableOperation(MsiStandardTables.Registry.GetTableName(), this.Msi));
            }

            this.ApplyPending();
            if (build && !this.isCanceled)
            {
                this.Operations.AddRange(this.NewRowOperations());
                this.Description = string.Format("Import .reg files: {0} registry value(s)", this.RegItems.Count);
                this.ApplyPending();
            }

            if (this.isCanceled)
            {
                this.OnDispatcher(() =>
                {
                    for (int index = this.applied - 1; index >= 0; index--)
                    {
                        this.Operations[index].Undo();
                    }
                });
                this.Operations.Clear();
            }
        }

        public override void Undo()
        {
            this.Msi.SuspendLookupUpdatesDuring(
                () =>
                {
                    foreach (BaseUndoRedo operation in Enumerable.Reverse(this.Operations))
                    {
                        operation.Undo();
                    }
                },
                true);
        }

        internal override void Bind(Msi msi)
        {
            base.Bind(msi);
            BindAll(this.Operations, msi);
        }

        internal override void Mark()
        {
            MarkAll(this.Operations);
        }

        private static string KeyOf(int root, string key)
        {
            return root + "\\" + key;
        }

        private static string KeyOf(RegItem item)
        {
            return KeyOf(item.RootIndex, item.ParentKeyWithoutRoot);
        }

        private static string NewIdentifier()
        {
            return "reg" + Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        private string NewComponentName(RegItem item)
        {
            string name;
            if (!this.newComponents.TryGetValue(KeyOf(item), out name))
            {
                this.newComponents.Add(KeyOf(item), name = NewIdentifier());
            }

            return name;
        }

        /// <summary>
        /// The rows of the import, made on the calling thread: the selected new feature, then
        /// for each value its Registry row, before it the Component and FeatureComponents rows
        /// of its component when that is new.
        /// </summary>
        private List<BaseUndoRedo> NewRowOperations()
        {
            var operations = new List<BaseUndoRedo>();
            MsiRow feature = this.SelectedNewFeatureRow;
            if (feature != null && feature.RowState == MsiRowState.New && (string)feature["Feature"] == this.SelectedNewFeatureName)
            {
                operations.Add(new AddRowOperation(feature));
            }

            var created = new HashSet<string>();
            foreach (RegItem item in this.RegItems)
            {
                bool isNew = item.Component == null || item.Component.IsNew;
                string component = item.Component == null ? this.NewComponentName(item) : item.Component.Name;
                MsiRow registry = this.Msi.Tables[MsiStandardTables.Registry].NewRow();
                registry["Registry"] = NewIdentifier();
                registry["Root"] = (short)item.RootIndex;
                registry["Key"] = item.ParentKeyWithoutRoot;
                registry["Name"] = item.Name;
                registry["Value"] = item.Value;
                registry["Component_"] = component;
                if (isNew && created.Add(component))
                {
                    MsiRow row = this.Msi.Tables[MsiStandardTables.Component].NewRow();
                    row["Component"] = component;
                    row["ComponentId"] = Guid.NewGuid().ToString("B").ToUpperInvariant();
                    row["Directory_"] = "TARGETDIR";
                    row["Attributes"] = (short)ComponentAttributes.Registry;
                    row["KeyPath"] = registry["Registry"];
                    operations.Add(new AddRowOperation(row));
                    row = this.Msi.Tables[MsiStandardTables.FeatureComponent].NewRow();
                    row["Feature_"] = this.SelectedNewFeatureName;
                    row["Component_"] = component;
                    operations.Add(new AddRowOperation(row));
                }

                operations.Add(new AddRowOperation(registry));
            }

            return operations;
        }

        /// <summary>
        /// Does the operations not done yet, a batch at a time, until all are done or the import
        /// is cancelled.
        /// </summary>
        private void ApplyPending()
        {
            while (this.applied < this.Operations.Count && !this.isCanceled)
            {
                int end = Math.Min(this.applied + BatchSize, this.Operations.Count);
                // The lookups follow each batch once.
                this.OnDispatcher(() => this.Msi.SuspendLookupUpdatesDuring(
                    () =>
                    {
                        for (; this.applied < end; this.applied++)
                        {
                            this.Operations[this.applied].Do();
                        }
                    },
                    true));
            }
        }

        /// <summary>
        /// Runs <paramref name="action"/> on the <see cref="Dispatcher"/>'s thread and waits for
        /// it; an exception it throws is thrown here.
        /// </summary>
        private void OnDispatcher(Action action)
        {
            if (this.Dispatcher == null || this.Dispatcher.CheckAccess())
            {
                action();
                return;
            }

            Exception error = null;
            using (var done = new ManualResetEvent(false))
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        done.Set();
                    }
                }));
                done.WaitOne();
            }

            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }
    }
}
