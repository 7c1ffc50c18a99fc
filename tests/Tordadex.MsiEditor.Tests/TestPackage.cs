using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using Tordadex.MsiEditor.Lookup.ConfigurationXmlStructure;
using Tordadex.MsiEditor.UndoRedo;

namespace Tordadex.MsiEditor.Tests
{
    /// <summary>
    /// The test package: Data/Sample.wxs built once with wixl, handed to each test as a copy in a
    /// folder of its own.
    /// </summary>
    internal static class TestPackage
    {
        private static readonly Lazy<string> Built = new Lazy<string>(() => BuildWithWixl("Sample.wxs"));

        public static string DataFolder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data"); }
        }

        /// <summary>
        /// A fresh copy of the test package.
        /// </summary>
        public static string Copy()
        {
            string path = Path.Combine(NewFolder(), "sample.msi");
            File.Copy(Built.Value, path);
            return path;
        }

        /// <summary>
        /// A fresh copy of the test package built without its Registry row, so without a
        /// Registry table.
        /// </summary>
        public static string CopyWithoutRegistry()
        {
            string path = Copy();
            Run("msibuild", string.Format("\"{0}\" -q \"DROP TABLE `Registry`\"", path), DataFolder);
            return path;
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "msieditor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Opens the package at <paramref name="path"/> as the program does, with the program's
        /// lookup configuration.
        /// </summary>
        public static Msi Open(string path)
        {
            var msi = new Msi(new UndoRedoHistory(), LookupConfig.Deserialize(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LookupConfig.xml")));
            msi.Load(path);
            return msi;
        }

        /// <summary>
        /// Opens the package and reads the rest of it and its lookups, as the program does on open.
        /// </summary>
        public static Msi OpenLoaded(string path)
        {
            return LoadToEnd(Open(path));
        }

        /// <summary>
        /// Reads the rest of an open package and its lookups, pumping the dispatcher.
        /// </summary>
        public static Msi LoadToEnd(Msi msi)
        {
            var frame = new DispatcherFrame();
            msi.OnCompletelyLoaded += (sender, e) => frame.Continue = false;
            msi.LoadToEnd(Dispatcher.CurrentDispatcher);
            Dispatcher.PushFrame(frame);
            return msi;
        }

        private static string BuildWithWixl(string wxs)
        {
            string output = Path.Combine(NewFolder(), Path.ChangeExtension(wxs, ".msi"));
            Run("wixl", string.Format("-o \"{0}\" \"{1}\"", output, wxs), DataFolder);
            return output;
        }

        /// <summary>
        /// Runs a tool of msitools, failing the test when it fails.
        /// </summary>
        public static void Run(string tool, string arguments, string folder)
        {
            var start = new ProcessStartInfo(tool, arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(tool + " failed: " + errors);
                }
            }
        }
    }
}
