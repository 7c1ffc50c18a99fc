using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tordadex.MsiEditor.FileOperations;
using Xunit;

namespace Tordadex.MsiEditor.Tests
{
    public class CabinetBuilderTests
    {
        [Fact]
        public void WritesTheFilesIntoACompressedCabinet()
        {
            string folder = TestPackage.NewFolder();
            string text = Path.Combine(folder, "readme.txt");
            File.WriteAllText(text, string.Concat(Enumerable.Repeat("A line of sample text.\r\n", 1000)));
            string binary = Path.Combine(folder, "data.bin");
            var bytes = new byte[70000];
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(binary, bytes);
            string cabinet = Path.Combine(folder, "files.cab");

            CabinetBuilder.Create(
                cabinet,
                new[] { new KeyValuePair<string, string>(text, "readme.txt"), new KeyValuePair<string, string>(binary, "data.bin") },
                true);

            string extracted = Path.Combine(folder, "extracted");
            Directory.CreateDirectory(extracted);
            TestPackage.Run("gcab", string.Format("-x -C \"{0}\" \"{1}\"", extracted, cabinet), folder);
            Assert.Equal(new[] { "data.bin", "readme.txt" }, Directory.GetFiles(extracted).Select(Path.GetFileName).OrderBy(name => name));
            Assert.Equal(File.ReadAllBytes(text), File.ReadAllBytes(Path.Combine(extracted, "readme.txt")));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(extracted, "data.bin")));
            Assert.True(new FileInfo(cabinet).Length < bytes.Length + 1000, "the text is compressed");
        }

        [Fact]
        public void FailsWhenASourceFileIsMissing()
        {
            string folder = TestPackage.NewFolder();
            string cabinet = Path.Combine(folder, "files.cab");

            IOException exception = Assert.Throws<IOException>(() => CabinetBuilder.Create(
                cabinet, new[] { new KeyValuePair<string, string>(Path.Combine(folder, "missing.txt"), "missing.txt") }, false));

            Assert.Contains("FCI error 1 ", exception.Message);
            Assert.False(File.Exists(cabinet));
        }
    }
}
