using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace PatentWaiter.Tests
{
    [Collection("OPS")]
    public class DownloadTests : IDisposable
    {
        private readonly OpsFixture ops;

        public DownloadTests(OpsFixture ops)
        {
            this.ops = ops;
        }

        public void Dispose()
        {
            Properties.Settings.Default.ExpertMode = false;
            ops.Server.RobotDetected = false;
            ops.Server.PageDelay = TimeSpan.Zero;
            foreach (string file in Directory.GetFiles(ops.DownloadPath))
            {
                File.Delete(file);
            }
        }

        [Fact]
        public async Task SeveralNumbers_EachDownloadToOneMergedPdfInPageOrder()
        {
            PatentJob[] jobs = await ops.Download("EP1000000A1" + Environment.NewLine + "WO 2000/123456 A1");

            Assert.All(jobs, j => Assert.Equal(PatentJob.JobStatus.Successful, j.Status));
            Assert.Equal(new[] { "EP1000000 A1 page 1", "EP1000000 A1 page 2", "EP1000000 A1 page 3" }, ops.PageTexts("EP_1000000_A1.pdf"));
            Assert.Equal(Enumerable.Range(1, 4).Select(p => "WO2000123456 A1 page " + p), ops.PageTexts("WO_2000123456_A1.pdf"));
            Assert.Equal(Path.Combine(ops.DownloadPath, "WO_2000123456_A1.pdf"), jobs[1].PdfPath);
            Assert.Equal(4, jobs[1].ProcessedPages);
        }

        [Theory]
        // B2 is missing: B1 has the entered letter, so it comes before A1.
        [InlineData("EP1000000B2", PatentJob.JobStatus.SuccessfulWarning, "EP_1000000_B1.pdf", 2, "Trying kind code: B1")]
        // No kind: the final priorities put B2 before A.
        [InlineData("US7000000", PatentJob.JobStatus.SuccessfulWarning, "US_7000000_B2.pdf", 3, "No kind code was entered.")]
        // The EP number has no document; its WO equivalent is taken with the same kind.
        [InlineData("EP1500000A1", PatentJob.JobStatus.Successful, "WO_2000123456_A1.pdf", 4, "Repeating search for WO2000123456A1")]
        // A 2020 US number has ten digits.
        [InlineData("US20200012345A1", PatentJob.JobStatus.Successful, "US_2020012345_A1.pdf", 2, "US patent number was corrected to US2020012345A1.")]
        // The family is too large without a kind, so it is asked again with the kind.
        [InlineData("US2009279819A1", PatentJob.JobStatus.Successful, "US_2009279819_A1.pdf", 2, "Download finished successfully.")]
        public async Task Download_FallsBackAndCorrects(string input, PatentJob.JobStatus status, string fileName, int pages, string logLine)
        {
            PatentJob job = Assert.Single(await ops.Download(input));

            Assert.Equal(status, job.Status);
            Assert.Contains(logLine, job.LogTooltipString);
            Assert.Equal(pages, ops.PageTexts(fileName).Length);
        }

        [Theory]
        [InlineData("EP1000000A1", PatentJob.JobStatus.Successful, "Download finished successfully.")]
        [InlineData("EP1000000B2", PatentJob.JobStatus.Error, "Kind code B2 does not exist.")]
        public async Task ExpertMode_DownloadsOnlyTheExactKind(string input, PatentJob.JobStatus status, string logLine)
        {
            Properties.Settings.Default.ExpertMode = true;

            PatentJob job = Assert.Single(await ops.Download(input));

            Assert.Equal(status, job.Status);
            Assert.Equal(logLine, job.Log.Last());
            Assert.False(File.Exists(Path.Combine(ops.DownloadPath, "EP_1000000_B1.pdf")));
        }

        [Fact]
        public async Task ExpiredToken_IsRenewedAndTheJobSucceeds()
        {
            ops.Server.ExpireTokens();

            PatentJob job = Assert.Single(await ops.Download("US7000000A"));

            Assert.Equal(PatentJob.JobStatus.Successful, job.Status);
            Assert.Equal(2, ops.PageTexts("US_7000000_A.pdf").Length);
        }

        [Fact]
        public async Task RobotDetected_EndsInErrorWithItsMessage()
        {
            ops.Server.RobotDetected = true;

            PatentJob job = Assert.Single(await ops.Download("EP1000000A1"));

            Assert.Equal(PatentJob.JobStatus.Error, job.Status);
            Assert.Contains("Request was rejected by the EPO server to prevent spam.", job.LogTooltipString);
        }

        [Fact]
        public async Task Abort_DuringADownload_EndsInError()
        {
            ops.Server.PageDelay = TimeSpan.FromSeconds(3);
            int pagesBefore = ops.Server.PageRequests;
            var grabber = new PatentGrabber();
            // EP1000000 has kinds A1 and B1, so a download that goes on after Abort saves one of them.
            Task download = grabber.StartAsync("EP1000000A1");
            PatentJob job = grabber.Jobs.Single();
            for (int i = 0; i < 200 && ops.Server.PageRequests == pagesBefore; i++)
            {
                await Task.Delay(50);
            }

            job.Abort();
            await Task.WhenAny(download, Task.Delay(TimeSpan.FromSeconds(20)));

            Assert.True(download.IsCompleted);
            Assert.Equal(PatentJob.JobStatus.Error, job.Status);
            Assert.Contains("Download was cancelled.", job.LogTooltipString);
            Assert.False(File.Exists(Path.Combine(ops.DownloadPath, "EP_1000000_A1.pdf")));
            Assert.False(File.Exists(Path.Combine(ops.DownloadPath, "EP_1000000_B1.pdf")));
        }

        [Fact]
        public async Task Abort_BeforeTheJobStarts_IsNotLost()
        {
            var job = new PatentJob("EP1000000A1");

            job.Abort();
            await job.StartAsync();

            Assert.Equal(PatentJob.JobStatus.Error, job.Status);
            Assert.False(File.Exists(Path.Combine(ops.DownloadPath, "EP_1000000_A1.pdf")));
            Assert.False(File.Exists(Path.Combine(ops.DownloadPath, "EP_1000000_B1.pdf")));
        }
    }
}
