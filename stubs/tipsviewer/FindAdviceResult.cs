// Part of the TipsViewer stand-in (see Program.cs): a copy of the tips contract or its plain service.
using System.Runtime.Serialization;

namespace TipsViewer
{
    /// <summary>
    /// The tips found for the asked tables.
    /// </summary>
    [DataContract(Name = "FindAdviceResult", Namespace = "http://schemas.datacontract.org/2004/07/PackageAdvicesWpfLib.Entities")]
    public class FindAdviceResult
    {
        [DataMember]
        public string HeaderText { get; set; }

        [DataMember]
        public Advice[] Tips { get; set; }
    }
}
