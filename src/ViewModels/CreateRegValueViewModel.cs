/*
 * Collects a registry value's name, type and text from a dialog and adds it under the registry key
 * selected in the MSI view's tree. The dialog binds Value, Type and ValidationRule, and changing
 * Type re-raises the other two so the input picks up that type's rules. AddRegValueCommand runs
 * AddRegValue with the dialog window as its argument. That method reads the owning component from
 * a named control, creates the Registry table if needed, converts the text for the chosen type and
 * hands the result to the MSI view model before closing the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Tordadex.MsiEditor.Helpers;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.Lookup.LookupMaps;
using Tordadex.MsiEditor.UndoRedo;
using Tordadex.MsiEditor.Wpf.Commands;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Controls;
using Tordadex.MsiEditor.Wpf.Controls.ValidationRules;
using Tordadex.MsiEditor.Wpf.Notifications;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    public class CreateRegValueViewModel : ViewModelBase
    {
        /// <summary>
        /// Each value type maps to the rules bound to the Value input; expandable string, multiline
        /// string and binary map to null, so the lookup in ValidationRule must accept a null result
        /// for them.
        /// </summary>
        private readonly Dictionary<RegistryType, Collection<ValidationRule>> validationRules = new Dictionary<RegistryType, Collection<ValidationRule>>
            {
                { RegistryType.expandable, null },
                { RegistryType.integer, new Collection<ValidationRule>(new List<ValidationRule> {new UIntegerValidationRule()})},
                { RegistryType.multilineString, null},
                { RegistryType.binary, null },
                { RegistryType.singleline, new Collection<ValidationRule>(new List<ValidationRule> {new SingleLineValidationRule()}) }
            };

        /// <summary>
        /// Created on first read of AddRegValueCommand, so every read returns the same instance.
        /// </summary>
        private Command addRegValueCommand;

        private RegistryType registryType;

        private string registryValue;

        public CreateRegValueViewModel(MsiViewModel msiViewModel)
        {
            CurrentMsiView = msiViewModel;
        }

        public string Name { get; set; }

        public string Value
        {
            get
            {
                return this.registryValue;
            }

            set
            {
                if (this.registryValue != value)
                {
                    this.registryValue = value;
                    this.OnPropertyChanged("Value");
                }
            }
        }

        public RegistryType Type
        {
            get
            {
                return this.registryType;
            }

            set
            {
                if (this.registryType != value)
                {
                    // Value and ValidationRule are raised as well, so bindings re-read this type's
                    // rules and the current text.
                    this.registryType = value;
                    this.OnPropertyChanged("Type");
                    this.OnPropertyChanged("ValidationRule");
                    this.OnPropertyChanged("Value");
                }
            }
        }

        public RegistryType[] RegTypes
        {
            get
            {
                // Built anew on each read, listing every RegistryType member in enum order.
                return Enum.GetValues(typeof(RegistryType)).Cast<RegistryType>().ToArray();
            }
        }

        public Collection<ValidationRule> ValidationRule
        {
            get
            {
                // Gives null for the types mapped to null, so the input then has no rules to
                // check.
                return this.validationRules[this.Type];
            }
        }

        public MsiViewModel CurrentMsiView { get; set; }

        public object Component { get; set; }

        public Command AddRegValueCommand
        {
            get
            {
                return this.addRegValueCommand ?? (this.addRegValueCommand = new Command(this.AddRegValue));
            }
        }

        private void AddRegValue(object obj)
        {
            // The command parameter must be the dialog window; any other argument makes the
            // command do nothing.
            var window = obj as Window;
            if (window == null)
            {
                return;
            }

            var contentControl = window.FindName("ComponentControl") as MsiContentControl;
            if (contentControl == null)
            {
                return;
            }

            // The component comes from the data context of the window's "ComponentControl"; a
            // missing or blank value stops the add with nothing changed.
            var viewModel = contentControl.DataContext as CellViewModelForTabs;
            if (viewModel == null || viewModel.Value == null || string.IsNullOrEmpty(viewModel.Value.ToString()))
            {
                return;
            }

            var table = this.CurrentMsiView.Msi.Tables[MsiStandartTables.MsiStandardTables.Registry.ToString()];

            // When no Registry table comes back, one is created first. The operation is recorded
            // in the undo history and then applied, so the add below has a table to write to.
            if (table == null)
            {
                var undoRedo = new AddPredefinedTableOperation("Registry", this.CurrentMsiView.Msi);
                this.CurrentMsiView.Msi.UndoRedoHistory.Do(undoRedo);
                undoRedo.Do();
            }

            Component = viewModel.Value;
            var registryView = this.CurrentMsiView.SelectedRegistryInTree;
            // Drops the first segment of the tree path, which is the root, and keeps the rest as
            // the key; for example "HKLM\Software\App" gives "Software\App", and a path with no
            // backslash gives an empty key.
            string key = registryView.FullPathInTree.Contains('\\') ? registryView.FullPathInTree.Split(new[] { '\\' }, 2)[1] : string.Empty;
            // The raw text is converted to its MSI form according to the selected type before it
            // is stored.
            var valueAfterFormat = Helper.GetMsiValueFromString(this.Value, this.Type);

            this.CurrentMsiView.AddRegistryValue(this.CurrentMsiView.SelectedRegistryInTree, Name, valueAfterFormat, Component.ToString(), key);

            // The window closes only after a successful add; every early return above leaves it
            // open.
            window.Close();
        }
    }
}
