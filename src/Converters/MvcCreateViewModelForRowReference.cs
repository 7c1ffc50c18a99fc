/*
 * Refreshes the row-references panel when its bound row changes. It clears the list's sorting,
 * updates the panel's view model from the MsiRowView and scrolls to the first link. Every path
 * returns null, so the binding serves only this side effect.
 */
using System;
using System.Linq;
using System.Windows.Data;

using Tordadex.MsiEditor.Wpf.ViewModels;
using Tordadex.MsiEditor.Wpf.Views;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.Controls.GridViewSorting;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    public class MvcCreateViewModelForRowReference : IMultiValueConverter
    {
        #region Implementation of IMultiValueConverter

        public object Convert( object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            var rowReferencesView = values[0] as RowReferencesView;
            if ( rowReferencesView == null )
                return null;
            // Sorting is cleared before the links are reloaded by UpdateViewModel.
            GridViewSort.ResetSorting(rowReferencesView.RowReference);
            var rowReferencesViewModel = rowReferencesView.DataContext as RowReferencesViewModel;
            if ( rowReferencesViewModel == null )
                return null;
            // A second value that is not an MsiRowView reaches UpdateViewModel as null.
            var msiTableView = values[1] as MsiRowView;
            
            rowReferencesViewModel.UpdateViewModel( msiTableView );
            // Scrolls only when at least one link exists, bringing the first link into view.
            if (rowReferencesViewModel.RowLinks != null && rowReferencesViewModel.RowLinks.Count > 0)
            rowReferencesView.RowReference.ScrollIntoView(rowReferencesViewModel.RowLinks.First());
            return null;
        }

        public object[] ConvertBack( object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture )
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
