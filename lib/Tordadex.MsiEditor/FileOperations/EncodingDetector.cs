using System.Globalization;
using System.IO;
using System.Text;

namespace Tordadex.MsiEditor.FileOperations
{
    /// <summary>
    /// Finds the encoding of a text file: its byte order mark, else UTF-8 when the bytes are valid
    /// UTF-8 with at least one non-ASCII character, else the given default (the ANSI code page).
    /// </summary>
    public static class EncodingDetector
    {
        /// <summary>
        /// Gets the ANSI code page of the current culture (the code page Windows text files without
        /// a byte order mark are written in).
        /// </summary>
        internal static Encoding Ansi
        {
            get { return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage); }
        }

        /// <summary>
        /// The encoding of the file at <paramref name="path"/>; <paramref name="defaultEncoding"/>
        /// (the ANSI code page when null) for a file that has no byte order mark and is not UTF-8.
        /// </summary>
        public static Encoding GetFileEncoding(string path, Encoding defaultEncoding)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (StartsWith(bytes, 0xEF, 0xBB, 0xBF))
            {
                return new UTF8Encoding(true);
            }

            if (StartsWith(bytes, 0xFF, 0xFE, 0x00, 0x00))
            {
                return Encoding.UTF32;
            }

            if (StartsWith(bytes, 0xFF, 0xFE))
            {
                return Encoding.Unicode;
            }

            if (StartsWith(bytes, 0xFE, 0xFF))
            {
                return Encoding.BigEndianUnicode;
            }

            bool ascii = true;
            foreach (byte b in bytes)
            {
                ascii &= b < 0x80;
            }

            if (!ascii)
            {
                try
                {
                    new UTF8Encoding(false, true).GetString(bytes);
                    return new UTF8Encoding(false);
                }
                catch (DecoderFallbackException)
                {
                }
            }

            return defaultEncoding ?? Ansi;
        }

        private static bool StartsWith(byte[] bytes, params byte[] mark)
        {
            if (bytes.Length < mark.Length)
            {
                return false;
            }

            for (int i = 0; i < mark.Length; i++)
            {
                if (bytes[i] != mark[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
