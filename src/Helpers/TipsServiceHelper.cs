/*
 * Shows tips for an MSI table in a separate viewer program, talking to it through a shared duplex
 * WCF client. ShowMsiTableTips first starts the viewer if no process with its name is running. It
 * then polls the client until the client is open, replacing a failed client along the way, and
 * only after that sends the request. A missing viewer file, a timeout and any other exception are
 * written to the log instead of being thrown to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Tordadex.Common.Logging;

using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.TipsServiceRef;

namespace Tordadex.MsiEditor.Wpf.Helpers
{
    /// <summary>
    /// A duplex client needs a callback instance to be constructed. This one rejects any tips the
    /// service pushes back with NotSupportedException.
    /// </summary>
    internal class EmptyServiceCallback : IPAServiceCallback
    {
        public void OnShowTips(FindAdviceResult[] tips)
        {
            throw new NotSupportedException();
        }
    }

    public sealed class TipsServiceHelper
    {
        /// <summary>
        /// Upper limit in milliseconds for the retry loop in CheckServiceIsAlive before it throws
        /// TimeoutException.
        /// </summary>
        private const int PingTimeout = 20000;

        private const string UserToken = "{USER-TOKEN-PLACEHOLDER}";

        private static PAServiceClient tipsServiceClient;

        private static PAServiceClient TipsServiceClient
        {
            get
            {
                // Created on first use and shared by all calls. CheckServiceIsAlive replaces the
                // backing field after a failed open, so the next read returns the new client.
                return tipsServiceClient ?? (tipsServiceClient = new PAServiceClient(new InstanceContext(new EmptyServiceCallback())));
            }
        }

        public static void ShowMsiTableTips(string tableName)
        {
            try
            {
                CheckAndRunTipsApp();
                CheckServiceIsAlive();

                // Runs only after CheckServiceIsAlive has returned, which means the client is in
                // the Opened state.
                TipsServiceClient.ShowMsiTableTips(UserToken, string.Empty, UserAccountType.Google, string.Empty, new[] { tableName });
            }
            catch (FileNotFoundException)
            {
                Logger.Log(LogLevel.Error, string.Format("File doesn't exist {0}", GeneralConfig.TipsViewerPath));
            }
            catch (TimeoutException)
            {
                Logger.Log(LogLevel.Error, string.Format("Failed to ping TipViewerService within timemout {0} ms; Service state: {1}", PingTimeout, TipsServiceClient.State));
            }
            catch (Exception exception)
            {
                Logger.Log(LogLevel.Error, string.Format("Failed to get tips for table {0}; ExceptionMessage: {1}", tableName, exception.Message));
            }
        }

        private static void CheckAndRunTipsApp()
        {
            // Only the process name is compared, so any running process with that name counts as
            // the viewer already running.
            if (Process.GetProcesses().Any(p => p.ProcessName.Equals("TipsViewer")))
            {
                return;
            }

            if (!File.Exists(GeneralConfig.TipsViewerPath))
            {
                throw new FileNotFoundException();
            }

            // The process is started without waiting for it. Its service may not be listening yet,
            // which is why CheckServiceIsAlive polls afterwards.
            Process process = new Process
            {
                StartInfo = { FileName = GeneralConfig.TipsViewerPath },
                EnableRaisingEvents = true
            };
            process.Start();            
        }

        private static void CheckServiceIsAlive()
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            // Loops every 50 ms until the client is Opened. While the client is Opening, the loop
            // only waits. In any other state it tries Open and a ping; on any failure it aborts
            // the client and builds a new one, so the next pass starts clean. For example, with
            // the viewer just launched, the first attempts fail and are retried until one succeeds
            // or more than 20000 ms have passed.
            while (!TipsServiceClient.State.Equals(CommunicationState.Opened))
            {
                if (!TipsServiceClient.State.Equals(CommunicationState.Opening))
                {
                    try
                    {
                        TipsServiceClient.Open();

                        string callbackString = string.Format("Ping {0}", DateTime.Now);
                        TipsServiceClient.Ping(callbackString);
                    }
                    catch (Exception)
                    {
                        TipsServiceClient.Abort();
                        tipsServiceClient = new PAServiceClient(new InstanceContext(new EmptyServiceCallback()));
                    }
                }
           
                // The limit is checked after each attempt, so the last attempt can end a little
                // past it. The exception is logged by ShowMsiTableTips.
                if (stopwatch.ElapsedMilliseconds > PingTimeout)
                {
                    throw new TimeoutException();
                }

                Thread.Sleep(50);
            }

            stopwatch.Stop();
        }
    }
}
