using System.Collections.Generic;
using System.Windows.Media;
using System.Windows;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    /// <summary>
    /// Represents a custom WPF-style
    /// </summary>
    public class CustomStyle
    {
        /// <summary>
        /// Gets or sets Name.
        /// </summary>
        public CustomStyleName Name
        {
            // All members are plain auto-properties with no checks. Nothing here clamps or relates
            // values to each other.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets StyleType.
        /// </summary>
        public CustomStyleType StyleType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets Priority.
        /// </summary>
        public int Priority
        {
            // Any int is accepted. No range or ordering is enforced here.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether EnabledBackground.
        /// </summary>
        public bool EnabledBackground
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets Background.
        /// </summary>
        public System.Windows.Media.Brush Background
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets BackgroundOpacity.
        /// </summary>
        public double BackgroundOpacity
        {
            // Opacities default to 0 and are not limited to the 0 to 1 range here.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether EnabledBorder.
        /// </summary>
        public bool EnabledBorder
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets BorderBrush.
        /// </summary>
        public Brush BorderBrush
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets BorderThickness.
        /// </summary>
        public int BorderThickness
        {
            // Whole units only, since the type is int. Defaults to 0.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets BorderOpacity.
        /// </summary>
        public double BorderOpacity
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether EnabledForeground.
        /// </summary>
        public bool EnabledForeground
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets Foreground.
        /// </summary>
        public Brush Foreground
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets ForegroundOpacity.
        /// </summary>
        public double ForegroundOpacity
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets Triggers.
        /// </summary>
        public List<Trigger> Triggers
        {
            // Null until assigned, so code reading the triggers must handle a missing list.
            get;
            set;
        }
    }
}
