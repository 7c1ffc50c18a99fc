using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Tordadex.MsiEditor.Lookup.LookupMaps
{
    /// <summary>
    /// An item of the directory, feature/component or registry tree. Setting
    /// <see cref="EditedName"/> renames what the item stands for, and
    /// <see cref="DeleteLinkedMapItems"/> deletes it with the rows that depend on it; each is one
    /// operation of the package's history. <see cref="FullPathInTree"/> is the names from the
    /// root joined with "\", by which <see cref="FindTreeItem(IEnumerable, string)"/> finds an
    /// item again after a tree was built anew.
    /// </summary>
    public abstract class TreeItemBase : INotifyPropertyChanged
    {
        private bool isExpanded;
        private bool isSelected;
        private bool isInEdit;
        private bool isCancelEdit;

        protected TreeItemBase(LookupMaps lookupMaps, string name, TreeItemType treeItemType, TreeItemBase parent)
        {
            this.LookupMaps = lookupMaps;
            this.Name = name;
            this.TreeItemType = treeItemType;
            this.Parent = parent;
            this.Children = new List<TreeItemBase>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; private set; }

        public TreeItemType TreeItemType { get; private set; }

        public TreeItemBase Parent { get; private set; }

        public List<TreeItemBase> Children { get; internal set; }

        /// <summary>
        /// Gets the level of the item: 0 for a root.
        /// </summary>
        public int Depth
        {
            get { return this.Parent == null ? 0 : this.Parent.Depth + 1; }
        }

        public string FullPathInTree
        {
            get { return this.Parent == null ? this.Name : this.Parent.FullPathInTree + "\\" + this.Name; }
        }

        public bool IsExpanded
        {
            get { return this.isExpanded; }
            set { this.Set(ref this.isExpanded, value, "IsExpanded"); }
        }

        public bool IsSelected
        {
            get { return this.isSelected; }
            set { this.Set(ref this.isSelected, value, "IsSelected"); }
        }

        /// <summary>
        /// Gets or sets whether the item's name is being edited.
        /// </summary>
        public bool IsInEdit
        {
            get { return this.isInEdit; }
            set { this.Set(ref this.isInEdit, value, "IsInEdit"); }
        }

        /// <summary>
        /// Gets or sets whether the edit of the name was cancelled.
        /// </summary>
        public bool IsCancelEdit
        {
            get { return this.isCancelEdit; }
            set { this.Set(ref this.isCancelEdit, value, "IsCancelEdit"); }
        }

        /// <summary>
        /// Gets the name; setting another non-empty name renames the item.
        /// </summary>
        public string EditedName
        {
            get
            {
                return this.Name;
            }

            set
            {
                if (!string.IsNullOrEmpty(value) && value != this.Name)
                {
                    this.Rename(value);
                }
            }
        }

        internal LookupMaps LookupMaps { get; private set; }

        /// <summary>
        /// The item at <paramref name="path"/> (names joined with "\") under
        /// <paramref name="roots"/>, expanding the items on the way; null when there is none.
        /// </summary>
        public static TreeItemBase FindTreeItem(IEnumerable roots, string path)
        {
            return FindTreeItem(roots, path, true);
        }

        /// <summary>
        /// The item at <paramref name="path"/> (names joined with "\") under
        /// <paramref name="roots"/>, expanding the items on the way when <paramref name="expand"/>;
        /// null when there is none. Names match exactly, else ignoring case.
        /// </summary>
        public static TreeItemBase FindTreeItem(IEnumerable roots, string path, bool expand)
        {
            if (roots == null || string.IsNullOrEmpty(path))
            {
                return null;
            }

            IEnumerable<TreeItemBase> level = roots.Cast<TreeItemBase>();
            TreeItemBase found = null;
            foreach (string name in path.Split('\\'))
            {
                if (found != null)
                {
                    if (expand)
                    {
                        found.IsExpanded = true;
                    }

                    level = found.Children;
                }

                found = level.FirstOrDefault(item => item.Name == name) ?? level.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
                if (found == null)
                {
                    return null;
                }
            }

            return found;
        }

        /// <summary>
        /// Selects <paramref name="item"/> alone in the tree of <paramref name="roots"/> and
        /// expands its parents.
        /// </summary>
        public static void SelectItemInTree(IEnumerable roots, TreeItemBase item)
        {
            foreach (TreeItemBase other in Walk(roots.Cast<TreeItemBase>()).Where(other => other != item))
            {
                other.IsSelected = false;
            }

            for (TreeItemBase parent = item.Parent; parent != null; parent = parent.Parent)
            {
                parent.IsExpanded = true;
            }

            item.IsSelected = true;
        }

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Deletes what the item stands for and the rows that depend on it, as one operation of
        /// the history.
        /// </summary>
        public abstract void DeleteLinkedMapItems();

        /// <summary>
        /// The items of a tree, each before its children.
        /// </summary>
        internal static IEnumerable<TreeItemBase> Walk(IEnumerable<TreeItemBase> roots)
        {
            foreach (TreeItemBase item in roots)
            {
                yield return item;
                foreach (TreeItemBase child in Walk(item.Children))
                {
                    yield return child;
                }
            }
        }

        /// <summary>
        /// Gives the items of a tree built anew the expanded and selected states of the items at
        /// the same paths in the tree it replaces.
        /// </summary>
        internal static void CopyState(IEnumerable<TreeItemBase> oldRoots, IEnumerable<TreeItemBase> newRoots)
        {
            if (oldRoots == null)
            {
                return;
            }

            var states = new Dictionary<string, TreeItemBase>();
            foreach (TreeItemBase item in Walk(oldRoots))
            {
                states[item.FullPathInTree] = item;
            }

            foreach (TreeItemBase item in Walk(newRoots))
            {
                TreeItemBase old;
                if (states.TryGetValue(item.FullPathInTree, out old))
                {
                    item.isExpanded = old.isExpanded;
                    item.isSelected = old.isSelected;
                }
            }
        }

        /// <summary>
        /// Renames what the item stands for, as one operation of the history.
        /// </summary>
        protected abstract void Rename(string newName);

        /// <summary>
        /// The path the item has once renamed to <paramref name="newName"/>.
        /// </summary>
        protected string PathWithName(string newName)
        {
            return this.Parent == null ? newName : this.Parent.FullPathInTree + "\\" + newName;
        }

        private void Set(ref bool field, bool value, string propertyName)
        {
            if (field != value)
            {
                field = value;
                this.OnPropertyChanged(propertyName);
            }
        }
    }
}
