using System;
using System.Threading.Tasks;
using Hoster.Properties;
using Hoster.Util;
using Xunit;

namespace Hoster.Tests
{
    public class RequestHelperTests
    {
        [Fact]
        public async Task Fetch_ReturnsTrimmedValues_AndFailsWhenTheServerIsDown()
        {
            var updateUrl = Settings.Default.UpdateUrl;
            Settings.Default["UpdateUrl"] = TestSupport.UpdateUrl;
            try
            {
                var helper = new RequestHelper();
                using (new UpdateServer())
                {
                    Assert.Equal("2.0.1", await helper.FetchVersionAsync());
                    Assert.Equal("http://localhost/setup.exe", await helper.FetchDownloadUrlAsync());
                }

                // The server is stopped outside the using block, so the fetch must throw rather
                // than return a value.
                await Assert.ThrowsAnyAsync<Exception>(() => helper.FetchVersionAsync());
            }
            finally
            {
                Settings.Default["UpdateUrl"] = updateUrl;
            }
        }
    }
}
