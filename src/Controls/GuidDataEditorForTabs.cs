/*
 * Changes only the look of the inherited GUID editor: it looks up the resource dictionary keyed
 * "ResourceDictionaryGen" and gives the Generate button its "CommonButtonStyle" style. If that
 * dictionary is not found, the default style stays, but a missing btnGenerate raises an exception.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// The GuidDataEditorForTabs.
    /// </summary>
    public class GuidDataEditorForTabs : GuidDataEditor
    {
        /// <summary>
        /// Creates new GuidDataEditorForTabs control
        /// </summary>
        public GuidDataEditorForTabs()
        {
            var resources = this.TryFindResource("ResourceDictionaryGen") as ResourceDictionary;
            if (resources == null)
            {
                return;
            }

            Button button = FindName("btnGenerate") as Button;
            if (button == null)
            {
                var message = "Control with name 'btnGenerate' doesn't exist in GuidDataEditor control.";
                throw new Exception(message);
            }

            button.Style = resources["CommonButtonStyle"] as Style;
        }
    }
}
