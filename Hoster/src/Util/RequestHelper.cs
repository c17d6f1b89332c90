using System.Net.Http;
using System.Threading.Tasks;
using Hoster.Properties;

namespace Hoster.Util
{
    /// <summary>
    /// Reads the latest version and its download link from the update server at UpdateUrl.
    /// </summary>
    public class RequestHelper
    {
        public async Task<string> FetchVersionAsync()
        {
            using (var client = new HttpClient())
            {
                return (await client.GetStringAsync(Settings.Default.UpdateUrl + "version.txt")).Trim();
            }
        }

        public async Task<string> FetchDownloadUrlAsync()
        {
            using (var client = new HttpClient())
            {
                return (await client.GetStringAsync(Settings.Default.UpdateUrl + "downloadurl.txt")).Trim();
            }
        }
    }
}
