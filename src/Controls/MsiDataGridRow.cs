/*
 * A DataGrid row container with two extra bool dependency properties, IsAdded and IsDeleted, both
 * false by default. Nothing in this class sets or reads them; as dependency properties they can be
 * bound, styled or used in triggers like any other row property.
 */
namespace Tordadex.MsiEditor.Wpf.Controls
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// MsiDataGridRow
    /// </summary>
    public class MsiDataGridRow : DataGridRow
    {
        /// <summary>
        /// IsAddedProperty
        /// </summary>
        public static readonly DependencyProperty IsAddedProperty = DependencyProperty.Register("IsAdded", typeof(bool), typeof(MsiDataGridRow), new UIPropertyMetadata(false));

        /// <summary>
        /// IsDeletedProperty
        /// </summary>
        public static readonly DependencyProperty IsDeletedProperty = DependencyProperty.Register("IsDeleted", typeof(bool), typeof(MsiDataGridRow), new UIPropertyMetadata(false));

        /// <summary>
        /// IsAdded property
        /// </summary>
        public bool IsAdded
        {
            // Reads the dependency property, so a value set by a binding or style is returned as
            // well as one set through the setter.
            get { return (bool)this.GetValue(IsAddedProperty); }
            set { this.SetValue(IsAddedProperty, value); }
        }

        /// <summary>
        /// IsDeleted property
        /// </summary>
        public bool IsDeleted
        {
            get { return (bool)this.GetValue(IsDeletedProperty); }
            set { this.SetValue(IsDeletedProperty, value); }
        }
    }
}
