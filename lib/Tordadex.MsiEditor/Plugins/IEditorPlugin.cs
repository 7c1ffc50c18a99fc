using System.Windows.Threading;

namespace Tordadex.MsiEditor.Plugins
{
    /// <summary>
    /// The plug-in contract: a public class with a parameterless constructor in an assembly of the
    /// Plugins folder. The editor's plug-in host creates one per run on an open package.
    /// </summary>
    public interface IEditorPlugin
    {
        /// <summary>
        /// Gets the name shown in the plug-in menu.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Starts the plug-in on the open package; <paramref name="dispatcher"/> is the UI
        /// dispatcher.
        /// </summary>
        void Initialize(Msi msi, Dispatcher dispatcher);

        /// <summary>
        /// Ends the plug-in, when its package closes.
        /// </summary>
        void Shutdown();
    }
}
