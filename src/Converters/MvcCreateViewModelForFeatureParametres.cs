/*
 * Supplies the data context for the parameters panel of the selected tree item. Values are the
 * view, the tree item and an optional update flag. For features and components it returns the view
 * model already set as the view's DataContext, refreshing it from the item when the flag is true.
 * For the IROOT item it returns a placeholder object and, on update, queues a refresh of the
 * feature/component tree selection through the dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Tordadex.MsiEditor.Lookup.LookupMaps;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.ViewModels;
using Tordadex.MsiEditor.Wpf.Views;
using System.Windows.Threading;


namespace Tordadex.MsiEditor.Wpf.Converters
{
    public class MvcCreateViewModelForFeatureParametres : IMultiValueConverter
    {
        public object Convert( object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            // A second value that is not a TreeItemBase, including null, yields null before the
            // other values are read.
            if ( !(values[1] is TreeItemBase) )
                return null;

            bool update = false;
            if ( values[2] != null )
            {
                // The update flag stays false when the value is missing or does not parse, so the
                // view model is returned without refreshing.
                bool.TryParse( values[2].ToString(), out update );
            }
            var current = values[1] as TreeItemBase;
            switch (current.TreeItemType)
            {
                case TreeItemType.Feature:
                    // The view must match the item type; a different view type or a missing view
                    // model returns null.
                    var currentFeatureView = values[0] as FeatureParametresView;
                    if ( currentFeatureView == null )
                        return null;

                    var featureParametresViewModel = currentFeatureView.DataContext as FeatureParametersViewModel;
                    if ( featureParametresViewModel == null )
                        return null;

                    if ( update )
                    {
                        featureParametresViewModel.UpdateViewModel( current as FeatureTreeItem ); 
                    }
                    return featureParametresViewModel;

                case TreeItemType.Component:
                    var currentComponentView = values[0] as ComponentParametersView;
                    if ( currentComponentView == null )
                        return null;

                    var componentParametersViewModel = currentComponentView.DataContext as ComponentParametersViewModel;
                    if ( componentParametersViewModel == null )
                        return null;
                    if ( update )
                    {
                        componentParametersViewModel.UpdateViewModel( current as ComponentTreeItem );
                    }
                    return componentParametersViewModel;
                case TreeItemType.IROOT:
                {
                    var currentGridView = values[0] as Grid;
                    if (currentGridView == null)
                        return null;
                    if (update)
                    {
                        // The tree refresh is posted with BeginInvoke, so it runs later on the
                        // dispatcher instead of inside this conversion.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(
                            () => 
                            { 
                                GeneralConfig.MainWindowViewModel.CurrentView.UpdateSelectedItemInFeatureComponentTree(); 
                            }));
                        // Both branches return a new object, so the binding gets a non-null value;
                        // the Grid is only type-checked.
                        return new object();
                    }
                    return new object();
                }
            }
            // Tree item types other than Feature, Component and IROOT give null.
            return null;
        }

        public object[] ConvertBack( object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture )
        {
            throw new NotImplementedException();
        }
    }
}
