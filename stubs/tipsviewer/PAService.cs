// Part of the TipsViewer stand-in (see Program.cs): its plain service for the tips contract, which
// is the program's own src/TipsServiceRef linked in (see TipsViewer.csproj).
using Tordadex.MsiEditor.Wpf.TipsServiceRef;

namespace TipsViewer
{
    /// <summary>
    /// The tips service of the stand-in: it answers every operation plainly and holds no tips.
    /// </summary>
    public class PAService : IPAService
    {
        /// <summary>
        /// No advice is known, so the list is empty.
        /// </summary>
        public FindAdviceResult[] ShowMsiTableTips(string accessToken, string refreshToken, UserAccountType accountType, string applicationCode, string[] msiTableNameList)
        {
            return new FindAdviceResult[0];
        }

        /// <summary>
        /// Advice is not stored here, so none is accepted.
        /// </summary>
        public bool SubmitTableAdvice(string accessToken, string refreshToken, UserAccountType accountType, string applicationCode, string[] msiTableNameList, Advice advice)
        {
            return false;
        }

        public MsiTable[] GetMsiTables(string accessToken, string refreshToken, UserAccountType accountType)
        {
            return new MsiTable[0];
        }

        /// <summary>
        /// No user is known: every permission is false.
        /// </summary>
        public Permissions GetUserPermissions(string accessToken, string refreshToken, UserAccountType accountType)
        {
            return new Permissions();
        }

        public bool Subscribe()
        {
            return true;
        }

        public bool Unsubscribe()
        {
            return true;
        }

        /// <summary>
        /// Echoes the text, which tells the caller the service is alive.
        /// </summary>
        public string Ping(string name)
        {
            return name;
        }
    }
}
