using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace Tests
{
    // The web app started from Global.asax, as run-webapp.sh hosts it: fastcgi-mono-server4 behind nginx.
    public class WebAppTests
    {
        [Fact]
        public void ServesTheApiThroughNginx()
        {
            string folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../GARRIRIO.WEBAPI"));
            Process webApp = Process.Start(new ProcessStartInfo("sh", Path.Combine(folder, "run-webapp.sh")) { UseShellExecute = false });
            try
            {
                var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                string health = null;
                // Retries up to 60 times while nginx and fastcgi start. Each try can take up to 5
                // s, plus 0.5 s after a failure.
                for (int i = 0; i < 60 && health == null; i++)
                {
                    try
                    {
                        health = client.GetStringAsync("http://localhost:8080/api/GARRIRIO/CheckHealth").Result;
                    }
                    catch (AggregateException)
                    {
                        Thread.Sleep(500);
                    }
                }
                Assert.Equal("[\"TelsaLio SCRA WEBAPI\",\"OK\"]", health);
            }
            finally
            {
                // Quits nginx using this folder as prefix and nginx.conf, then waits for the
                // script.
                Process.Start("nginx", "-p " + folder + " -c nginx.conf -s quit").WaitForExit();
                webApp.WaitForExit();
            }
        }
    }
}
