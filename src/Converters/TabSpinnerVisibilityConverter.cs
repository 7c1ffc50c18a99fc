using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Tordadex.MsiEditor.Lookup;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    /// <summary>
    /// Converter for visibility of Spinner on tab
    /// </summary>
    public class TabSpinnerVisibilityConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        /// <summary>
        /// Convert method for the visibility of the Tab spinner
        /// </summary>
        /// <param name="values">
        /// In values array:
        /// on index 0 - collection of lookup items,
        /// on index 1 - [bool] loading flag
        /// </param>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Index 0 is the items, index 1 the loading flag. A flag that is not a bool counts as
            // still loading.
            if (values != null)
            {
                // Hide the spinner, if we have information from the lookup
                if (values[0] is IEnumerable<SpecialLookupCollectionItem>)
                {
                    // Lookup items
                    IEnumerable<SpecialLookupCollectionItem> vmCollection =
                        values[0] as IEnumerable<SpecialLookupCollectionItem>;

                    // Loading flag
                    bool isLoading = values[1] is bool ? (bool)values[1] : true;

                    // Check for the existence items
                    bool isEmpty = vmCollection.Any();

                    // If collection has no items and the flag is set, or collection has items - hide the spinner
                    if ((vmCollection != null && !isEmpty && isLoading)
                        || (vmCollection != null && isEmpty))
                        return Visibility.Hidden;
                }
                else if (values[0] is IEnumerable<string>)
                {
                    // Directory names
                    IEnumerable<string> vmCollection =
                        values[0] as IEnumerable<string>;

                    // Loading flag
                    bool isLoading = values[1] is bool ? (bool)values[1] : true;

                    // Check for the existence items
                    bool isEmpty = vmCollection.Any();

                    // If collection has no items and the flag is set, or collection has items - hide the spinner
                    if ((vmCollection != null && !isEmpty && isLoading)
                        || (vmCollection != null && isEmpty))
                        return Visibility.Hidden;
                }

                // Otherwise the flag decides
                if (values[1] != null)
                {
                    // The spinner is hidden while the flag is true and shown once it is false. An
                    // absent flag or null values keep it visible.
                    bool loadingPortsOngoing = values[1] is bool ? (bool)values[1] : true;

                    return loadingPortsOngoing ? Visibility.Hidden : Visibility.Visible;
                }
            }
            return Visibility.Visible;
        }

        /// <summary>
        /// Convert back - not implemented
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
