using PatentWaiter.Stubs;
using Xunit;

namespace PatentWaiter.Tests
{
    public class UpdateManagerTests
    {
        [Fact]
        public void GetLatestVersion_IsNullWhileUnreachableThenComesFromTheServer()
        {
            int port = OpsFixture.FreePort();
            Properties.Settings.Default.UpdateServerUrl = $"http://127.0.0.1:{port}/api";

            Assert.Null(UpdateManager.Instance.GetLatestVersion());
            Assert.Null(UpdateManager.Instance.GetLatestVersionChangelog());

            var server = new OpsServer(port);
            server.Start();
            try
            {
                // 1.10.0 is newer than 1.9.2 only when the parts are compared as numbers.
                Assert.Equal("1.10.0", UpdateManager.Instance.GetLatestVersion());
                Assert.Equal("Downloads fall back to the WO equivalent of an EP number.", UpdateManager.Instance.GetLatestVersionChangelog());
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
