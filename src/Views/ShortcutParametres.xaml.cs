/*
 * Declares the bindable inputs of the shortcut parameters control: the current MSI view model, a
 * shortcut identifier and a read-only flag. Each is a WPF dependency property, so XAML bindings
 * and styles can set it. The CLR properties below only read and write those registrations.
 */
namespace Tordadex.MsiEditor.Wpf.Views
{
    using System.Windows;
    using System.Windows.Controls;

    using Tordadex.MsiEditor.Wpf.ViewModels;

    /// <summary>
    /// Interaction logic for ShortcutParametres.xaml
    /// </summary>
    public partial class ShortcutParametres
    {
        /// <summary>
        /// Defaults to null until a parent binds a view model.
        /// </summary>
        public static readonly DependencyProperty CurrentMsiViewProperty =
            DependencyProperty.Register(
                "CurrentMsiView",
                typeof(MsiViewModel),
                typeof(ShortcutParametres),
                new UIPropertyMetadata(null));

        /// <summary>
        /// Defaults to an empty string rather than null, so bound text shows blank before an id is
        /// set.
        /// </summary>
        public static readonly DependencyProperty ShortcutIdProperty = DependencyProperty.Register(
            "ShortcutId", typeof(string), typeof(ShortcutParametres), new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// Dependency property to bind readonly state
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(ShortcutParametres));

        public ShortcutParametres()
        {
            this.InitializeComponent();
        }

        public MsiViewModel CurrentMsiView
        {
            get
            {
                return (MsiViewModel)this.GetValue(CurrentMsiViewProperty);
            }

            set
            {
                this.SetValue(CurrentMsiViewProperty, value);
            }
        }

        /// <summary>
        /// WPF bindings call SetValue directly and bypass these wrappers, so any logic added to a
        /// setter would not run for bound updates.
        /// </summary>
        public string ShortcutId
        {
            get
            {
                return (string)GetValue(ShortcutIdProperty);
            }

            set
            {
                SetValue(ShortcutIdProperty, value);
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return (bool)GetValue(IsReadOnlyProperty);
            }

            set
            {
                SetValue(IsReadOnlyProperty, value);
            }
        }
    }
}
