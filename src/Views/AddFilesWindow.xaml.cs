/*
 * Connects the file-adding window to its AddFilesViewModel. Once the window is loaded, it closes
 * when the view model raises WindowClose and forwards grid selections. Each component combo box
 * choice is passed on as a feature name. After the first render it runs the view model's startup
 * command, if there is one. Resizes are routed to SetWindowResized.
 */
namespace Tordadex.MsiEditor.Wpf.Views {
    using System;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Xaml;

    public partial class AddFilesWindow : System.Windows.Window {

        public AddFilesWindow() {
            this.InitializeComponent();

            this.SizeChanged += new System.Windows.SizeChangedEventHandler(this.SaveStateWindowSizeChanged);

            this.GetWindowSize();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
            // The owner gets focus before the base closing logic runs, so this happens even if
            // another handler later cancels the close.
            if (this.Owner != null)
                this.Owner.Focus();

            base.OnClosing(e);
        }

        private void WindowLoaded(object sender, RoutedEventArgs e1) {
            // This is a direct cast, so a DataContext that is not an AddFilesViewModel throws
            // here, and a null one fails on the next line.
            var vm = (Wpf.ViewModels.AddFilesViewModel)this.DataContext;
            vm.WindowClose += (s, e) => this.Close();
            // The grid's selection goes to SelectionChangedCommand; the component combo boxes in
            // the rows raise the same routed event, so only the grid's own changes count.
            this.lvFiles.SelectionChanged += (s, e) => {
                if (e.OriginalSource == this.lvFiles)
                    vm.SelectionChangedCommand.Execute(this.lvFiles.SelectedItems);
            };
        }

        protected void SaveStateWindowSizeChanged(object sender, SizeChangedEventArgs e) {
            this.SetWindowResized(e.NewSize);
        }

        protected void GetWindowSize() {
        }

        protected void SetWindowResized(System.Windows.Size size) {
        }

        private void CompSel_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            Wpf.ViewModels.AddFilesViewModel vm = this.DataContext as Wpf.ViewModels.AddFilesViewModel;

            if (vm == null)
                return;

            if (e.AddedItems.Count == 0)
                return;

            // Only the first newly selected item is used, and its string form becomes the feature
            // name handed to UpdateComponents.
            String feature = e.AddedItems[0].ToString();

            if (String.IsNullOrEmpty(feature))
                return;

            if (!string.IsNullOrEmpty(feature))
                vm.UpdateComponents(feature);
        }

        private void Window_ContentRendered(object sender, EventArgs e) {
            var vm = (Wpf.ViewModels.AddFilesViewModel)this.DataContext;

            if (vm.ExecutedCommandOnShowForm != null)
                Wpf.Helpers.DispatcherHelper.CheckBeginInvokeOnUI(() => vm.ExecutedCommandOnShowForm.Execute(null));
        }
    }
}
