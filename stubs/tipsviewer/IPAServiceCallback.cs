// Part of the TipsViewer stand-in (see Program.cs): a copy of the tips contract or its plain service.
using System.ServiceModel;

namespace TipsViewer
{
    /// <summary>
    /// The client's side of the duplex tips contract; the stand-in never calls it.
    /// </summary>
    public interface IPAServiceCallback
    {
        [OperationContract(IsOneWay = true, Action = "http://tempuri.org/IPAService/OnShowTips")]
        void OnShowTips(FindAdviceResult[] tips);
    }
}
