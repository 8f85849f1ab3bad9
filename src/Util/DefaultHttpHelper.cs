using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Com.Lego.Flipper.Windows.Util
{
    public class DefaultHttpHelper : IHttpHelper
    {
        private readonly HttpClient _httpClient = new HttpClient();

        public Task<string> DownloadFile(string url, int timeoutSec)
        {
            var task = Task.Run(async () =>
            {
                var response = await _httpClient.GetAsync(url);
                return await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
            });

            // On timeout only the wait is abandoned; the request keeps running. HTTP errors, an
            // error status among them, surface from the returned task.
            if (Task.WaitAny(new[] { task }, TimeSpan.FromSeconds(timeoutSec)) < 0)
            {
                throw new TimeoutException();
            }

            return task;
        }
    }
}
