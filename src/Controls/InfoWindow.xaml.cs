/*
 * Shows a modal message window centred on the main window, with one button per entry in Buttons:
 * each key becomes the button's name, each value its caption. ShowDialog builds the buttons,
 * blocks until the window closes, then returns the key of the clicked button. OnLoaded sizes the
 * window to its content and centres it on the owner. Fill Buttons before calling ShowDialog.
 */
namespace Tordadex.MsiEditor.Wpf.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using Tordadex.MsiEditor.Wpf.Configuration;

    public partial class InfoWindow
    {
        private string currentButton;

        public InfoWindow()
        {
            InitializeComponent();
            // Returned as-is when the window closes without a button click.
            currentButton = string.Empty;
            Buttons = new Dictionary<string, string>();
            Owner = GeneralConfig.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Loaded += OnLoaded;
        }

        public Dictionary<string, string> Buttons { get; set; }

        public string Message
        {
            get { return tbMessage.Text; }
            set { tbMessage.Text = value; }
        }

        public string ShowDialog()
        {
            Button btn;
            foreach (string key in Buttons.Keys)
            {
                btn = new Button();
                // WPF requires Name to be a valid identifier, so each key must be one.
                btn.Name = key;
                btn.Content = Buttons[key];
                btn.Margin = new Thickness(5);
                btn.Click += this.OnClick;
                panelButtons.Children.Add(btn);
            }

            // Blocks until OnClick or the user closes the window; the bool? result is ignored.
            base.ShowDialog();

            return currentButton;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            tbMessage.Margin = new Thickness(5);
            panelButtons.Margin = new Thickness(5);

            // For example, a 40-high message plus 30-high buttons gives 120.
            this.Height = tbMessage.ActualHeight + panelButtons.ActualHeight + 50;
            this.Width = tbMessage.ActualWidth > panelButtons.ActualWidth ? tbMessage.ActualWidth + 20 : panelButtons.ActualWidth + 20;

            if (Owner != null)
            {
                double y = Owner.Top + (Owner.Height - ActualHeight) / 2;
                double x = Owner.Left + (Owner.Width - ActualWidth) / 2;
                // Keeps the window from starting above or left of the screen origin.
                Top = y < 0 ? 0 : y;
                Left = x < 0 ? 0 : x;
            }
        }

        private void OnClick(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null)
            {
                return;
            }

            if (Buttons.Keys.Contains(btn.Name))
            {
                currentButton = btn.Name;
            }

            Close();
        }
    }
}
