namespace Tordadex.MsiEditor.Wpf.Views
{
    using System;
    using System.Collections.ObjectModel;
    using System.Windows;
    using Tordadex.MsiEditor.Wpf.ViewModels;

    /// <summary>
    /// The new-row editor: a field per column of the table (<see cref="NewRowViewModel"/>). OK
    /// closes it only when the fields are valid; the check sets their error texts.
    /// </summary>
    public partial class NewRowWindow : Window
    {
        private readonly Func<bool> validate;

        public NewRowWindow(ObservableCollection<NewRowViewModel> fields, Func<bool> validate)
        {
            this.InitializeComponent();
            this.validate = validate;
            this.DataContext = fields;
        }

        private void BtnOkClick(object sender, RoutedEventArgs e)
        {
            if (this.validate())
            {
                this.DialogResult = true;
            }
        }
    }
}
