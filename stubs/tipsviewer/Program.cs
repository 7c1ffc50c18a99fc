// Stand-in for the external TipsViewer application, which MSI Editor starts to show tips for MSI
// tables. It only hosts the tips service (contract TipsServiceRef.IPAService) on this machine at
// the address of the program's App.config, so that TipsServiceHelper can open the channel, ping it
// and ask for tips. It is not a rebuild of that application: it holds no tips and shows nothing.
using System;
using System.ServiceModel;
using Tordadex.MsiEditor.Wpf.TipsServiceRef;

namespace TipsViewer
{
    /// <summary>
    /// Hosts <see cref="PAService"/> over net.tcp until Enter is pressed or the process is ended.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The service address; the client endpoint in src/App.config names the same one.
        /// </summary>
        public const string Address = "net.tcp://localhost:8733/TipsViewer/PAService";

        public static int Main()
        {
            using (var host = new ServiceHost(typeof(PAService)))
            {
                host.AddServiceEndpoint(typeof(IPAService), new NetTcpBinding(), Address);
                host.Open();
                Console.WriteLine("TipsViewer stand-in: the tips service listens at {0}. Press Enter to stop.", Address);
                Console.ReadLine();
                host.Close();
            }

            return 0;
        }
    }
}
