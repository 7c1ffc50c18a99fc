/*
 * Tests for three file helpers: a reader for shell shortcut (.lnk) files, encoding detection
 * followed by INI parsing, and the generator of 8.3 short names for package files. Each test
 * writes its input into a fresh folder from TestPackage and then checks the parsed values. The
 * short-name test works on a copy of the sample package and relies on a counter kept between
 * calls, so it resets that counter before its first check and again before its last. The Parse
 * helper writes every text to the same bad.ini path, so a later load of that file sees the last
 * text written.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Tordadex.MsiEditor.FileOperations;
using Tordadex.MsiEditor.FileOperations.Shortcuts;
using Xunit;

namespace Tordadex.MsiEditor.Tests
{
    public class FileOperationsTests
    {
        [Fact]
        public void ReadsAShortcutFile()
        {
            string path = Path.Combine(TestPackage.NewFolder(), "Sample App.lnk");
            // The shortcut bytes come from AddFilesTests.MakeShellLink, which is given only the
            // target and working directory, so the description, arguments, icon and show command
            // checked below are values that helper writes in itself.
            File.WriteAllBytes(path, AddFilesTests.MakeShellLink(@"C:\Program Files\Sample\app.exe", @"C:\Program Files\Sample"));

            var link = new ShellLink(path);

            Assert.Equal(@"C:\Program Files\Sample\app.exe", link.Target);
            Assert.Equal("Starts the sample", link.Description);
            Assert.Equal(@"C:\Program Files\Sample", link.WorkingDirectory);
            Assert.Equal("/quiet", link.Arguments);
            Assert.Equal(@"C:\Program Files\Sample\app.exe", link.IconLocation);
            Assert.Equal(2, link.IconIndex);
            Assert.Equal(7, link.ShowCommand);
            // The file has the .lnk extension but holds plain text; the constructor must throw
            // InvalidDataException, so the reader goes by the content rather than the name.
            string notALink = Path.Combine(TestPackage.NewFolder(), "text.lnk");
            File.WriteAllText(notALink, "not a shortcut");
            Assert.Throws<InvalidDataException>(() => new ShellLink(notALink));
        }

        [Fact]
        public void ReadsIniFilesInTheirEncodings()
        {
            string folder = TestPackage.NewFolder();
            // The text covers ';' and '#' comment lines, a blank line, spaces around '=', a
            // non-ASCII 'é' that survives only when the encoding is detected correctly, and a
            // value that holds '='. The expected entries below show that only the first '=' splits
            // key from value, so "Data=C:\Data=1" gives key "Data" and value "C:\Data=1".
            const string Text = "; settings\r\n[Main]\r\nName = Café\r\n# other\r\n\r\n[Paths]\r\nData=C:\\Data=1\r\n";
            var files = new Dictionary<string, Encoding>
            {
                { "bom.ini", new UTF8Encoding(true) },
                { "utf16.ini", Encoding.Unicode },
                { "utf8.ini", new UTF8Encoding(false) },
                { "ansi.ini", Encoding.GetEncoding(1252) },
            };

            foreach (KeyValuePair<string, Encoding> file in files)
            {
                string path = Path.Combine(folder, file.Key);
                // GetPreamble gives a BOM only for the UTF-8-with-BOM and UTF-16 files. The
                // BOM-less UTF-8 file and the 1252 file have no preamble, so the detector must
                // tell them apart by content: 'é' is the two bytes C3 A9 in UTF-8 and the single
                // byte E9 in 1252.
                File.WriteAllBytes(path, file.Value.GetPreamble().Concat(file.Value.GetBytes(Text)).ToArray());

                Encoding detected = EncodingDetector.GetFileEncoding(path, null);
                Assert.Equal(file.Value.CodePage, detected.CodePage);
                Assert.Equal(IniFileParser.ParseResult.Success, IniFileParser.ValidateAndFill(path, detected));

                var ini = new IniFile(path);
                Assert.True(ini.IsLoadSuccess);
                // FileName is the bare file name, not the full path written above.
                Assert.Equal(file.Key, ini.FileName);
                Assert.Equal(
                    new[] { "Main|Name|Café", @"Paths|Data|C:\Data=1" },
                    ini.Entries.Select(entry => entry.Section + "|" + entry.Key + "|" + entry.Value));
            }

            // A key before any section gives KeyOutsideSection. A line with no '=', an unclosed
            // '[' and an empty key before '=' each give InvalidLine.
            Assert.Equal(IniFileParser.ParseResult.KeyOutsideSection, Parse(folder, "Name=1\r\n[Main]\r\n"));
            Assert.Equal(IniFileParser.ParseResult.InvalidLine, Parse(folder, "[Main]\r\nno equals sign\r\n"));
            Assert.Equal(IniFileParser.ParseResult.InvalidLine, Parse(folder, "[Main\r\nName=1\r\n"));
            Assert.Equal(IniFileParser.ParseResult.InvalidLine, Parse(folder, "[Main]\r\n=1\r\n"));
            // At this point bad.ini still holds the last text written by Parse, which has an empty
            // key, so the load fails.
            Assert.False(new IniFile(Path.Combine(folder, "bad.ini")).IsLoadSuccess);
            // A file with a section but no entries also counts as a failed load.
            File.WriteAllText(Path.Combine(folder, "empty.ini"), "[Main]\r\n");
            Assert.False(new IniFile(Path.Combine(folder, "empty.ini")).IsLoadSuccess);
        }

        [Fact]
        public void GivesShortNamesUnusedInThePackage()
        {
            // Seeds the package with short names already in use: LONGNA~1 for a file, and SAMPLE~1
            // and SAMPLE~2 in a DefaultDir that has both a target and a source part. The generator
            // must skip all three.
            Msi msi = TestPackage.Open(TestPackage.Copy());
            msi.Tables["File"].Rows.GetByKeys("ReadmeFile")["FileName"] = "LONGNA~1.TXT|Long name one.txt";
            msi.Tables["Directory"].Rows.GetByKeys("INSTALLDIR")["DefaultDir"] = "SAMPLE~1|Sample Folder:SAMPLE~2|Sample Source";
            ShortNamesHelper.ResetShortFileNamesCounter();

            // A name that already fits 8.3 comes back unchanged, with no "short|long" pair.
            Assert.Equal("notes.txt", ShortNamesHelper.GetFileName("notes.txt", msi));
            // The prefix is the first six characters with the spaces removed, in upper case, so
            // "Long name two.txt" gives LONGNA. Because ~1 is already taken in the File table, the
            // result is LONGNA~2.
            Assert.Equal("LONGNA~2.TXT|Long name two.txt", ShortNamesHelper.GetFileName("Long name two.txt", msi));
            // Dots before the last one are dropped from the prefix, and the number carries on from
            // this prefix's last one, giving ~3.
            Assert.Equal("LONGNA~3.TXT|long.name.three.txt", ShortNamesHelper.GetFileName("long.name.three.txt", msi));
            // Directory names are counted as well: SAMPLE~1 and SAMPLE~2 come from the target and
            // source parts of DefaultDir, so the next is ~3. A name with no dot gets no extension.
            Assert.Equal("SAMPLE~3|Sample Folder 2", ShortNamesHelper.GetFileName("Sample Folder 2", msi));
            // '+' and ';' become '_', and the extension is cut to three characters. The numbering
            // is kept for each prefix, so A_B_C starts at ~1 while LONGNA is at ~3.
            Assert.Equal("A_B_C~1.HTM|a+b;c.html", ShortNamesHelper.GetFileName("a+b;c.html", msi));
            // These calls use ~4 to ~9 for the LONGNA prefix.
            for (int number = 4; number <= 9; number++)
            {
                ShortNamesHelper.GetFileName("Long name " + number + ".txt", msi);
            }

            // A two-digit number shortens the prefix to five characters, which keeps the name at
            // eight: LONGN~10.
            Assert.Equal("LONGN~10.TXT|Long name 10.txt", ShortNamesHelper.GetFileName("Long name 10.txt", msi));

            ShortNamesHelper.ResetShortFileNamesCounter();
            // After the reset, only LONGNA~1 is still found in the package, because the numbers
            // handed out above were never written to it. So ~2 is given again.
            Assert.Equal("LONGNA~2.TXT|Long name two.txt", ShortNamesHelper.GetFileName("Long name two.txt", msi));
        }

        /// <summary>
        /// Writes the text to bad.ini in the folder, detects its encoding, and returns what
        /// ValidateAndFill reports for that file.
        /// </summary>
        private static IniFileParser.ParseResult Parse(string folder, string text)
        {
            string path = Path.Combine(folder, "bad.ini");
            File.WriteAllText(path, text);
            return IniFileParser.ValidateAndFill(path, EncodingDetector.GetFileEncoding(path, null));
        }
    }
}
