/*
 * Checks that PluginLoader lists only the types implementing IEditorPlugin that it finds in a
 * folder. The loader must skip an assembly with no plug-in and a DLL that is not an assembly at
 * all. The assemblies are compiled at run time with CSharpCodeProvider.
 */
using System.CodeDom.Compiler;
using System.Linq;
using System.IO;
using System.Windows.Threading;
using Microsoft.CSharp;
using Tordadex.MsiEditor.Plugins;
using Xunit;

namespace Tordadex.MsiEditor.Tests
{
    public class PluginTests
    {
        [Fact]
        public void ListsThePluginsOfTheAssembliesInTheFolder()
        {
            string folder = TestPackage.NewFolder();
            Compile(Path.Combine(folder, "Sample.Plugin.dll"), "public class SamplePlugin : Tordadex.MsiEditor.Plugins.IEditorPlugin { public string Name { get { return \"Sample plug-in\"; } } public void Initialize(Tordadex.MsiEditor.Msi msi, System.Windows.Threading.Dispatcher dispatcher) { } public void Shutdown() { } }");
            Compile(Path.Combine(folder, "Sample.Helpers.dll"), "public class Helper { }");
            // This file must be skipped; LoadPlugins must not throw on it.
            File.WriteAllText(Path.Combine(folder, "native.dll"), "not an assembly");

            var loader = new PluginLoader(folder);
            loader.LoadPlugins();

            PluginListItem plugin = Assert.Single(loader.PluginList);
            Assert.Equal("Sample plug-in", plugin.Name);
            Assert.Equal("SamplePlugin", plugin.PluginType.Name);
        }

        private static void Compile(string output, string source)
        {
            // The editor assembly supplies IEditorPlugin and Msi, and the Dispatcher's assembly
            // supplies the type of Initialize's second parameter.
            var parameters = new CompilerParameters(new[] { typeof(Msi).Assembly.Location, typeof(Dispatcher).Assembly.Location }, output);
            using (var compiler = new CSharpCodeProvider())
            {
                CompilerResults results = compiler.CompileAssemblyFromSource(parameters, source);
                // On failure the compiler's output lines become the assertion message.
                Assert.False(results.Errors.HasErrors, string.Join("\n", results.Output.Cast<string>()));
            }
        }
    }
}
