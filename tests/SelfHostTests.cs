using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using GARRIRIO.WEBAPI.Host;
using Xunit;

namespace Tests
{
    // The self host as Program starts it on the test's PROTOCOL and BASEADDRESS.
    public class SelfHostTests
    {
        // Standard input that stays open until the test ends
        class OpenInput : TextReader
        {
            public readonly ManualResetEvent Closed = new ManualResetEvent(false);
            public override string ReadLine() { Closed.WaitOne(); return null; }
        }

        [Fact]
        public void ServesGARRIRIOHostWithCors()
        {
            var input = new OpenInput();
            var output = new StringWriter();
            Console.SetIn(input);
            Console.SetOut(output);
            var host = new Thread(() => typeof(GARRIRIOHostController).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
            host.Start();
            try
            {
                for (int i = 0; i < 100 && !output.ToString().Contains("Host Started At:"); i++)
                    Thread.Sleep(100);
                Assert.Equal("Host Started At:http://localhost:9017" + Environment.NewLine, output.ToString());

                var client = new HttpClient { BaseAddress = new Uri("http://localhost:9017/api/GARRIRIOHost/") };
                var request = new HttpRequestMessage(HttpMethod.Get, "CheckHealth/1");
                request.Headers.Add("Origin", "http://pos.example");
                var response = client.SendAsync(request).Result;
                Assert.Equal("\"OK\"", response.Content.ReadAsStringAsync().Result);
                Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
                Assert.False(client.GetAsync("CheckHealth").Result.Headers.Contains("Access-Control-Allow-Origin"));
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
                input.Closed.Set();
                host.Join();
            }
        }
    }
}
