using System.Linq;

namespace Tordadex.MsiEditor.Helpers
{
    /// <summary>
    /// Helpers for values of the standard tables.
    /// </summary>
    public static class Helper
    {
        private const string InvalidShortNameCharacters = " +,;=[]\"*/:<>?\\|";

        /// <summary>
        /// A file or folder name as DefaultDir and FileName hold it: the name itself when it is a
        /// valid short (8.3) name, otherwise "SHORTN~1.EXT|long name".
        /// </summary>
        public static string GetComplexFileName(string longName)
        {
            int dot = longName.LastIndexOf('.');
            string name = dot < 0 ? longName : longName.Substring(0, dot);
            string extension = dot < 0 ? string.Empty : longName.Substring(dot + 1);
            if (name.Length > 0 && name.Length <= 8 && extension.Length <= 3 && (name + extension).All(IsShortNameCharacter))
            {
                return longName;
            }

            string shortName = new string(name.Where(IsShortNameCharacter).Select(char.ToUpperInvariant).Take(6).ToArray()) + "~1";
            string shortExtension = new string(extension.Where(IsShortNameCharacter).Select(char.ToUpperInvariant).Take(3).ToArray());
            return (shortExtension.Length == 0 ? shortName : shortName + "." + shortExtension) + "|" + longName;
        }

        private static bool IsShortNameCharacter(char character)
        {
            return character > ' ' && character != '.' && InvalidShortNameCharacters.IndexOf(character) < 0;
        }
    }
}
