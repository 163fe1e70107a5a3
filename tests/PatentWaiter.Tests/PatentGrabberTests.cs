using System;
using System.Threading.Tasks;
using Xunit;

namespace PatentWaiter.Tests
{
    public class PatentGrabberTests
    {
        [Fact]
        public async Task StartAsync_SkipsBlankLinesAndFailsAnUnparsableLine()
        {
            var grabber = new PatentGrabber();

            await grabber.StartAsync(Environment.NewLine + "   " + Environment.NewLine + "X" + Environment.NewLine);

            PatentJob job = Assert.Single(grabber.Jobs);
            Assert.Equal(PatentJob.JobStatus.Error, job.Status);
            Assert.Equal("X", job.PatentNumber.Number);
            Assert.Contains("Unable to parse input. Please enter a valid number.", job.LogTooltipString);
        }
    }
}
