// Part of the TipsViewer stand-in (see Program.cs): a copy of the tips contract or its plain service.
using System.Runtime.Serialization;

namespace TipsViewer
{
    /// <summary>
    /// The kind of account whose tokens come with a call; only the value the program sends.
    /// </summary>
    [DataContract(Name = "UserAccountType", Namespace = "http://schemas.datacontract.org/2004/07/PackageAdvicesWpfLib.Entities")]
    public enum UserAccountType
    {
        [EnumMember]
        Google = 0,
    }
}
