// Part of the TipsViewer stand-in (see Program.cs): a copy of the tips contract or its plain service.
using System.Runtime.Serialization;

namespace TipsViewer
{
    /// <summary>
    /// What a user may do with tips.
    /// </summary>
    [DataContract(Name = "Permissions", Namespace = "http://schemas.datacontract.org/2004/07/PackageAdvicesWpfLib.Entities")]
    public class Permissions
    {
        [DataMember]
        public bool Cancreate { get; set; }

        [DataMember]
        public bool Canedit { get; set; }

        [DataMember]
        public bool Canview { get; set; }

        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public int Userid { get; set; }
    }
}
