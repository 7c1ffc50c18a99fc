using System;
using System.IO;
using System.Text;

namespace Tordadex.MsiEditor.FileOperations.Shortcuts
{
    /// <summary>
    /// A Windows shortcut (.lnk) read from the Shell Link Binary File Format [MS-SHLLINK]: the
    /// header, the LinkInfo (local path of the target) and the StringData strings. The target
    /// ID list and the extra data blocks are not read.
    /// </summary>
    public class ShellLink
    {
        private const int HeaderSize = 0x4C;
        private const uint HasLinkTargetIdList = 0x01;
        private const uint HasLinkInfo = 0x02;
        private const uint HasName = 0x04;
        private const uint HasRelativePath = 0x08;
        private const uint HasWorkingDir = 0x10;
        private const uint HasArguments = 0x20;
        private const uint HasIconLocation = 0x40;
        private const uint IsUnicode = 0x80;
        private const uint VolumeIdAndLocalBasePath = 0x01;

        /// <summary>
        /// Reads the shortcut file at <paramref name="shortCutFile"/>; a file that is not a shell
        /// link throws <see cref="InvalidDataException"/>.
        /// </summary>
        public ShellLink(string shortCutFile)
        {
            this.ShortCutFile = shortCutFile;
            byte[] data = File.ReadAllBytes(shortCutFile);
            if (data.Length < HeaderSize || BitConverter.ToUInt32(data, 0) != HeaderSize)
            {
                throw new InvalidDataException(shortCutFile + " is not a shell link file.");
            }

            uint flags = BitConverter.ToUInt32(data, 0x14);
            this.IconIndex = BitConverter.ToInt32(data, 0x38);
            this.ShowCommand = BitConverter.ToInt32(data, 0x3C);
            int position = HeaderSize;

            if ((flags & HasLinkTargetIdList) != 0)
            {
                position += 2 + BitConverter.ToUInt16(data, position);
            }

            if ((flags & HasLinkInfo) != 0)
            {
                this.Target = ReadLocalPath(data, position);
                position += (int)BitConverter.ToUInt32(data, position);
            }

            bool unicode = (flags & IsUnicode) != 0;
            this.Description = (flags & HasName) != 0 ? ReadStringData(data, ref position, unicode) : null;
            this.RelativePath = (flags & HasRelativePath) != 0 ? ReadStringData(data, ref position, unicode) : null;
            this.WorkingDirectory = (flags & HasWorkingDir) != 0 ? ReadStringData(data, ref position, unicode) : null;
            this.Arguments = (flags & HasArguments) != 0 ? ReadStringData(data, ref position, unicode) : null;
            this.IconLocation = (flags & HasIconLocation) != 0 ? ReadStringData(data, ref position, unicode) : null;
        }

        /// <summary>
        /// Gets the path of the .lnk file itself.
        /// </summary>
        public string ShortCutFile { get; private set; }

        /// <summary>
        /// Gets the full path of the target from the LinkInfo, or null when the link has none.
        /// </summary>
        public string Target { get; private set; }

        /// <summary>
        /// Gets the target's path relative to the .lnk file, or null.
        /// </summary>
        public string RelativePath { get; private set; }

        public string Arguments { get; private set; }

        public string WorkingDirectory { get; private set; }

        public string Description { get; private set; }

        /// <summary>
        /// Gets the file holding the icon, or null when the target's own icon is used.
        /// </summary>
        public string IconLocation { get; private set; }

        public int IconIndex { get; private set; }

        /// <summary>
        /// Gets the window state the target starts in: 1 normal, 3 maximized, 7 minimized (the
        /// SW_ values of the header; the spec treats any other as normal).
        /// </summary>
        public int ShowCommand { get; private set; }

        /// <summary>
        /// The LinkInfo's LocalBasePath (Unicode when present) followed by its CommonPathSuffix.
        /// </summary>
        private static string ReadLocalPath(byte[] data, int start)
        {
            uint headerSize = BitConverter.ToUInt32(data, start + 4);
            uint infoFlags = BitConverter.ToUInt32(data, start + 8);
            if ((infoFlags & VolumeIdAndLocalBasePath) == 0)
            {
                return null;
            }

            string basePath;
            string suffix;
            if (headerSize >= 0x24)
            {
                basePath = ReadNullTerminated(data, start + (int)BitConverter.ToUInt32(data, start + 0x1C), Encoding.Unicode);
                suffix = ReadNullTerminated(data, start + (int)BitConverter.ToUInt32(data, start + 0x20), Encoding.Unicode);
            }
            else
            {
                basePath = ReadNullTerminated(data, start + (int)BitConverter.ToUInt32(data, start + 0x10), EncodingDetector.Ansi);
                suffix = ReadNullTerminated(data, start + (int)BitConverter.ToUInt32(data, start + 0x18), EncodingDetector.Ansi);
            }

            return basePath + suffix;
        }

        private static string ReadNullTerminated(byte[] data, int start, Encoding encoding)
        {
            int width = encoding is UnicodeEncoding ? 2 : 1;
            int end = start;
            while (end + width <= data.Length && (data[end] != 0 || (width == 2 && data[end + 1] != 0)))
            {
                end += width;
            }

            return encoding.GetString(data, start, end - start);
        }

        /// <summary>
        /// One StringData item: a character count, then the characters (UTF-16 or the default
        /// code page), no terminator.
        /// </summary>
        private static string ReadStringData(byte[] data, ref int position, bool unicode)
        {
            int count = BitConverter.ToUInt16(data, position);
            int length = unicode ? count * 2 : count;
            string text = (unicode ? Encoding.Unicode : EncodingDetector.Ansi).GetString(data, position + 2, length);
            position += 2 + length;
            return text;
        }
    }
}
