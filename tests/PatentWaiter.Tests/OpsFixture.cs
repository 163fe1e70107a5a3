using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using PatentWaiter.Stubs;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

// The settings, the token and the console are shared by the whole program, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PatentWaiter.Tests
{
    /// <summary>
    /// Starts the OPS stand-in on 127.0.0.1 and points the program's settings at it, as a user
    /// would in Settings, with a fresh download folder.
    /// </summary>
    public class OpsFixture : IDisposable
    {
        public OpsServer Server { get; }
        public string DownloadPath { get; }

        public OpsFixture()
        {
            int port = FreePort();
            Server = new OpsServer(port);
            Server.Start();
            DownloadPath = Path.Combine(Path.GetTempPath(), "PatentWaiterTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DownloadPath);
            Properties.Settings.Default.OpsUrl = $"http://127.0.0.1:{port}/3.2";
            Properties.Settings.Default.PdfDownloadPath = DownloadPath;
            // MainWindow.OnInitialized does the same once the window is up.
            AuthenticationManager.Initialize();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs the input through PatentGrabber as MainWindow's Download button does.
        /// </summary>
        public async Task<PatentJob[]> Download(string input)
        {
            var grabber = new PatentGrabber();
            await grabber.StartAsync(input);
            return grabber.Jobs.ToArray();
        }

        /// <summary>
        /// The text of each page of a downloaded PDF, read with the program's PdfExtensions.
        /// </summary>
        public string[] PageTexts(string fileName)
        {
            using (PdfDocument document = PdfReader.Open(Path.Combine(DownloadPath, fileName), PdfDocumentOpenMode.Import))
            {
                return document.Pages.Cast<PdfPage>().Select(p => string.Concat(p.ExtractText())).ToArray();
            }
        }

        public void Dispose()
        {
            Server.Stop();
            Directory.Delete(DownloadPath, true);
        }
    }

    [CollectionDefinition("OPS")]
    public class OpsCollection : ICollectionFixture<OpsFixture>
    {
    }
}
