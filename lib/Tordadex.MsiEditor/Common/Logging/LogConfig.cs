using System;
using System.IO;

namespace Tordadex.Common.Logging
{
    /// <summary>
    /// Where the log files are written: one file a day in "MSI Editor\Logs" under the user profile.
    /// </summary>
    public static class LogConfig
    {
        public static string PathToLog
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "MSI Editor", "Logs");
            }
        }
    }
}
