namespace Tordadex.MsiEditor.Wpf.PluginHost
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Threading;
    using Tordadex.MsiEditor.Plugins;
    using Tordadex.MsiEditor.Wpf.ViewModels;

    /// <summary>
    /// Runs the plug-ins on one open package: each run creates the plug-in and starts it on the
    /// package with the UI dispatcher; when the package closes, every plug-in started on it is
    /// shut down.
    /// </summary>
    public class EditorPluginHost
    {
        private readonly List<IEditorPlugin> loadedPlugins = new List<IEditorPlugin>();
        private readonly Msi msi;
        private readonly Dispatcher uiDispatcher;

        /// <summary>
        /// Initializes the host of the package shown by <paramref name="view"/>.
        /// </summary>
        public EditorPluginHost(MsiViewModel view, Msi msi, Dispatcher uiDispatcher)
        {
            this.msi = msi;
            this.uiDispatcher = uiDispatcher;
        }

        /// <summary>
        /// Creates the plug-in of <paramref name="plugin"/> and starts it on the package.
        /// </summary>
        public void LoadPlugin(PluginListItem plugin)
        {
            var instance = (IEditorPlugin)Activator.CreateInstance(plugin.PluginType);
            instance.Initialize(this.msi, this.uiDispatcher);
            this.loadedPlugins.Add(instance);
        }

        /// <summary>
        /// Shuts down every plug-in started on the package.
        /// </summary>
        public void FinalizeAllPlugins()
        {
            foreach (IEditorPlugin plugin in this.loadedPlugins)
            {
                plugin.Shutdown();
            }

            this.loadedPlugins.Clear();
        }
    }
}
