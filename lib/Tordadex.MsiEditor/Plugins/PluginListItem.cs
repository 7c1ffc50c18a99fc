using System;

namespace Tordadex.MsiEditor.Plugins
{
    /// <summary>
    /// A plug-in found by <see cref="PluginLoader"/>: its name and the type that implements
    /// <see cref="IEditorPlugin"/>.
    /// </summary>
    public class PluginListItem
    {
        public PluginListItem(string name, Type pluginType)
        {
            this.Name = name;
            this.PluginType = pluginType;
        }

        public string Name { get; private set; }

        public Type PluginType { get; private set; }
    }
}
