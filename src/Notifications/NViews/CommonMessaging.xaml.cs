namespace Tordadex.MsiEditor.Wpf.Notifications.NViews
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Threading;

    using Tordadex.MsiEditor.Wpf.Notifications.NModels;

    /// <summary>
    /// A notice shown without taking the focus: the title, an icon for the message type, the
    /// message and, when asked for, the download link. It closes itself after
    /// <see cref="ShowingTime"/>; <see cref="ResetTimeShowing"/> starts that time again. It sits
    /// under the given control, or else in the bottom right corner of the work area.
    /// </summary>
    public partial class CommonMessaging
    {
        /// <summary>
        /// How long the notice stays.
        /// </summary>
        private static readonly TimeSpan ShowingTime = TimeSpan.FromSeconds(7);

        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = ShowingTime };

        private readonly UIElement control;

        public CommonMessaging()
        {
            this.InitializeComponent();
            this.timer.Tick += (sender, e) => this.Close();
            this.DataContextChanged += this.OnDataContextChanged;
        }

        /// <summary>
        /// A notice about <paramref name="control"/>, placed under it.
        /// </summary>
        public CommonMessaging(UIElement control)
            : this()
        {
            this.control = control;
        }

        /// <summary>
        /// Starts the showing time again, for a notice whose text was just replaced.
        /// </summary>
        public void ResetTimeShowing()
        {
            this.timer.Stop();
            this.timer.Start();
        }

        /// <summary>
        /// The model asks for the close when its link is followed.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var oldModel = e.OldValue as CommonMessagingModel;
            if (oldModel != null)
            {
                oldModel.RequestClose -= this.ModelRequestClose;
            }

            var newModel = e.NewValue as CommonMessagingModel;
            if (newModel != null)
            {
                newModel.RequestClose += this.ModelRequestClose;
            }
        }

        private void ModelRequestClose(object sender, EventArgs e)
        {
            this.Close();
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // IsLinkShow raises no change notification, and both are set after the DataContext,
            // so their bindings are read again now that the model is complete.
            this.imgIcon.GetBindingExpression(Image.SourceProperty).UpdateTarget();
            this.tbLink.GetBindingExpression(UIElement.VisibilityProperty).UpdateTarget();
            this.UpdateLayout();
            this.Place();
            var model = this.DataContext as CommonMessagingModel;
            if (model != null)
            {
                model.IsWindowShowing = true;
            }

            this.timer.Start();
        }

        private void WindowClosed(object sender, EventArgs e)
        {
            this.timer.Stop();
            var model = this.DataContext as CommonMessagingModel;
            if (model != null)
            {
                model.IsWindowShowing = false;
            }
        }

        /// <summary>
        /// Under the control when it is on screen, else in the bottom right corner of the work area.
        /// </summary>
        private void Place()
        {
            PresentationSource source = this.control != null ? PresentationSource.FromVisual(this.control) : null;
            if (source != null && source.CompositionTarget != null)
            {
                Point bottomLeft = this.control.PointToScreen(new Point(0, this.control.RenderSize.Height));
                Matrix fromDevice = source.CompositionTarget.TransformFromDevice;
                bottomLeft = fromDevice.Transform(bottomLeft);
                this.Left = bottomLeft.X;
                this.Top = bottomLeft.Y;
                return;
            }

            Rect workArea = SystemParameters.WorkArea;
            this.Left = workArea.Right - this.ActualWidth;
            this.Top = workArea.Bottom - this.ActualHeight;
        }
    }
}
