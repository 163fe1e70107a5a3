using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace PatentWaiter.Tests
{
    [Collection("OPS")]
    public class LogOutputTests : IDisposable
    {
        private readonly OpsFixture ops;
        private readonly TextWriter originalOut = Console.Out;

        public LogOutputTests(OpsFixture ops)
        {
            this.ops = ops;
        }

        public void Dispose()
        {
            Console.SetOut(originalOut);
            Properties.Settings.Default.DebugMode = false;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task DebugMode_WritesRequestsAndResponsesToTheConsole(bool debugMode)
        {
            Properties.Settings.Default.DebugMode = debugMode;
            var console = new StringWriter();
            Console.SetOut(console);

            PatentJob job = Assert.Single(await ops.Download("EP1000000A1"));

            string output = console.ToString();
            Assert.Equal(PatentJob.JobStatus.Successful, job.Status);
            Assert.Contains("EP1000000A1: Download finished successfully.", output);
            Assert.Equal(debugMode, output.Contains("GetKindcodes: Request=" + Properties.Settings.Default.OpsUrl + "/rest-services/family/publication/docdb/EP.1000000;Response={"));
            Assert.Equal(debugMode, output.Contains("GetPageCount: Request="));
        }
    }
}
