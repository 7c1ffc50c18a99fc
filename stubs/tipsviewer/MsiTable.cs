// Part of the TipsViewer stand-in (see Program.cs): a copy of the tips contract or its plain service.
using System.Runtime.Serialization;

namespace TipsViewer
{
    /// <summary>
    /// A table the tips service knows.
    /// </summary>
    [DataContract(Name = "MsiTable", Namespace = "http://schemas.datacontract.org/2004/07/PackageAdvicesWpfLib.Entities")]
    public class MsiTable
    {
        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public bool Iscustom { get; set; }

        [DataMember]
        public string Name { get; set; }
    }
}
