/*
 * Measures network reachability and download throughput. TestConnectionAsync pings the configured
 * PingHost. TestDownloadSpeedAsync downloads the configured SpeedTestUrl and turns byte count and
 * elapsed time into megabits per second. Both methods report failures inside their result rather
 * than throwing.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace SupportApp
{
    public class InternetTest
    {
        public class TestResult
        {
            public bool IsSuccess { get; set; }

            public long PingMs { get; set; }

            public string Error { get; set; }
        }

        /// <summary>
        /// Static, so every instance and every speed test share one client.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        public async Task<TestResult> TestConnectionAsync()
        {
            // Ping.Send blocks, so it runs on the thread pool to keep the awaiting caller
            // responsive.
            return await Task.Run(delegate
            {
                try
                {
                    using (Ping ping = new Ping())
                    {
                        // The timeout is 3000 ms. A timeout comes back as a non-Success status
                        // with IsSuccess false, while a missing or unresolvable host throws and is
                        // caught below.
                        PingReply reply = ping.Send(ConfigurationManager.AppSettings["PingHost"], 3000);
                        return new TestResult
                        {
                            IsSuccess = (reply.Status == IPStatus.Success),
                            PingMs = reply.RoundtripTime
                        };
                    }
                }
                catch (Exception ex)
                {
                    return new TestResult
                    {
                        IsSuccess = false,
                        Error = ex.Message
                    };
                }
            });
        }

        public async Task<(double speedMbps, string error)> TestDownloadSpeedAsync()
        {
            try
            {
                // The timing spans the request, headers and the full body read, so latency is
                // counted in the speed.
                Stopwatch stopwatch = Stopwatch.StartNew();
                HttpResponseMessage response = await httpClient.GetAsync(ConfigurationManager.AppSettings["SpeedTestUrl"]);
                if (!response.IsSuccessStatusCode)
                {
                    return (speedMbps: 0.0, error: $"HTTP Error: {response.StatusCode}");
                }
                byte[] buffer = await response.Content.ReadAsByteArrayAsync();
                stopwatch.Stop();
                // Uses decimal megabits: 5,000,000 bytes is 40,000,000 bits, or 40 Mb. If that
                // takes 4 s, the result is 10 Mbps.
                double bits = buffer.Length * 8;
                double megabits = bits / 1000000.0;
                double seconds = stopwatch.Elapsed.TotalSeconds;
                // Avoids dividing by a near-zero duration, which would report a huge, meaningless
                // speed.
                if (seconds < 0.001)
                {
                    return (speedMbps: 0.0, error: "Duration too short.");
                }
                return (speedMbps: megabits / seconds, error: null);
            }
            catch (Exception ex)
            {
                return (speedMbps: 0.0, error: ex.Message);
            }
        }
    }
}
