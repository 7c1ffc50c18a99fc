using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Tordadex.Common.Logging;

namespace Tordadex.MsiEditor.Plugins
{
    /// <summary>
    /// Finds the plug-ins in the assemblies (*.dll) of a folder.
    /// </summary>
    public class PluginLoader
    {
        private readonly string folder;

        public PluginLoader(string folder)
        {
            this.folder = folder;
            this.PluginList = new List<PluginListItem>();
        }

        public List<PluginListItem> PluginList { get; private set; }

        /// <summary>
        /// Fills <see cref="PluginList"/> with the public classes implementing
        /// <see cref="IEditorPlugin"/>, named by an instance of each. An assembly that cannot be
        /// loaded is skipped.
        /// </summary>
        public void LoadPlugins()
        {
            this.PluginList.Clear();
            if (!Directory.Exists(this.folder))
            {
                return;
            }

            foreach (string file in Directory.GetFiles(this.folder, "*.dll"))
            {
                var found = new List<PluginListItem>();
                try
                {
                    foreach (Type type in Assembly.LoadFrom(file).GetExportedTypes())
                    {
                        if (type.IsClass && !type.IsAbstract && typeof(IEditorPlugin).IsAssignableFrom(type))
                        {
                            var plugin = (IEditorPlugin)Activator.CreateInstance(type);
                            found.Add(new PluginListItem(plugin.Name, type));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Plug-ins are outside code: whatever fails while loading one skips its assembly.
                    Logger.Log(LogLevel.Warning, ex, "The plug-in assembly '{0}' cannot be loaded", file);
                    continue;
                }

                this.PluginList.AddRange(found);
            }
        }
    }
}
