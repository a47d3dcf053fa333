using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace Tests
{
    // The self host as a user starts it: MTSCRAWEBAPI_Host.exe with its App.config (http, localhost:9000).
    public class SelfHostTests
    {
        [Fact]
        public void ServesGARRIRIOHostWithCors()
        {
            // Goes four levels up from the test output folder to the host's Debug build, so it
            // depends on both build layouts.
            string folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../MTSCRAWEBAPI_Host/bin/Debug/net48"));
            Process host = null;
            // Up to three starts. A start counts only if the first stdout line is exactly the
            // banner. A failed process is waited out before the next try.
            for (int attempt = 0; attempt < 3 && host == null; attempt++)
            {
                // Mono's HttpSelfHostServer now and then fails to open (see README): start it again
                var start = new ProcessStartInfo("mono", "MTSCRAWEBAPI_Host.exe") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
                Process process = Process.Start(start);
                // ReadLine blocks until the host writes a line. If stdout closes, it returns null,
                // which counts as a failed start.
                if (process.StandardOutput.ReadLine() == "Host Started At:http://localhost:9000")
                    host = process;
                else
                    process.WaitForExit();
            }
            Assert.NotNull(host);
            try
            {
                var client = new HttpClient { BaseAddress = new Uri("http://localhost:9000/api/GARRIRIOHost/") };
                var request = new HttpRequestMessage(HttpMethod.Get, "CheckHealth/1");
                request.Headers.Add("Origin", "http://pos.example");
                var response = client.SendAsync(request).Result;
                Assert.Equal("\"OK\"", response.Content.ReadAsStringAsync().Result);
                Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
                // This request sends no Origin header, so no CORS header comes back.
                Assert.False(client.GetAsync("CheckHealth").Result.Headers.Contains("Access-Control-Allow-Origin"));
                // The leading slash resolves from the site root, not BaseAddress. This hits the
                // GARRIRIO route, which gets no CORS header even with an Origin.
                var withoutCors = new HttpRequestMessage(HttpMethod.Get, "/api/GARRIRIO/CheckHealth");
                withoutCors.Headers.Add("Origin", "http://pos.example");
                Assert.False(client.SendAsync(withoutCors).Result.Headers.Contains("Access-Control-Allow-Origin"));

                var preflight = new HttpRequestMessage(HttpMethod.Options, "RequestCardSwipe");
                preflight.Headers.Add("Origin", "http://pos.example");
                preflight.Headers.Add("Access-Control-Request-Method", "POST");
                response = client.SendAsync(preflight).Result;
                Assert.Equal("POST", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
                Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            }
            finally
            {
                // A line on stdin stops the host. Waiting for it to exit frees port 9000 for the
                // next test.
                host.StandardInput.WriteLine();
                host.WaitForExit();
            }
        }
    }
}
