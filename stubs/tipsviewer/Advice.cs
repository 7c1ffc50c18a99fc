// Part of the TipsViewer stand-in (see Program.cs): a copy of the tips contract or its plain service.
using System.Runtime.Serialization;

namespace TipsViewer
{
    /// <summary>
    /// One tip for a table.
    /// </summary>
    [DataContract(Name = "Advice", Namespace = "http://schemas.datacontract.org/2004/07/PackageAdvicesWpfLib.Entities")]
    public class Advice
    {
        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public int GroupId { get; set; }

        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string Link { get; set; }

        [DataMember]
        public int Range { get; set; }

        [DataMember]
        public string Subject { get; set; }
    }
}
