using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using GARRIRIO.WEBAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    // The jobs through GARRIRIOController as WebApiConfig routes it, down to the stand-in reader.
    public class WebApiTests
    {
        /// <summary>
        /// Track 1 is %…?. Track 2 is ;…?. The expiry is 2512 and the service code is 101.
        /// </summary>
        public const string CARD = "%B4111111111111111^DOE/JOHN^2512101000000000000?;4111111111111111=25121010000000000000?";
        static readonly HttpClient Client = CreateClient();

        static HttpClient CreateClient()
        {
            // Always include error details, so a 500 body carries the ExceptionMessage that Fault
            // reads.
            var config = new HttpConfiguration { IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Always };
            WebApiConfig.Register(config);
            // The server runs in memory with no socket. The trailing slash makes action names
            // append to /api/GARRIRIO/.
            return new HttpClient(new HttpServer(config)) { BaseAddress = new Uri("http://localhost/api/GARRIRIO/") };
        }

        /// <summary>
        /// Each file readers/&lt;connectionType&gt;/&lt;deviceID&gt; is one reader, and its text is
        /// what that reader reads. The folder is never cleared, so readers from earlier tests
        /// remain.
        /// </summary>
        public static string Attach(string connectionType, string deviceID, string card = "")
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "readers", connectionType);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, deviceID), card);
            return Path.Combine(folder, deviceID);
        }

        public static async Task<JToken> Post(string action, object body, HttpStatusCode status = HttpStatusCode.OK)
        {
            HttpResponseMessage response = await Client.PostAsJsonAsync(action, body);
            string text = response.Content == null ? "" : await response.Content.ReadAsStringAsync();
            // The response body is the failure message, so a wrong status shows the server's
            // error.
            Assert.True(status == response.StatusCode, text);
            // An empty body, such as from 204 NoContent, gives null.
            return text.Length > 0 ? JToken.Parse(text) : null;
        }

        public static async Task<string> Fault(string action, object body)
        {
            return (string)(await Post(action, body, HttpStatusCode.InternalServerError))["ExceptionMessage"];
        }

        [Fact]
        public async Task DeviceListNamesTheReadersOnTheConnectionType()
        {
            Attach("Net", "N1");
            Attach("Net", "N2");
            Attach("Serial", "S1");
            var list = await Post("RequestDeviceList", new { ConnectionType = "Net" });
            // S1 is under Serial, so only the readers in the Net folder are listed.
            Assert.Equal("[{\"Key\":\"N1\",\"Value\":\"Net\"},{\"Key\":\"N2\",\"Value\":\"Net\"}]", list["DeviceList"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("Invalid Parameter", await Fault("RequestDeviceList", null));
        }

        [Theory]
        [InlineData("SCRA")]
        [InlineData("SPI")]
        [InlineData("UART")]
        public async Task CardSwipeReturnsTheCardSwipedOnTheReader(string deviceType)
        {
            string path = Attach("USB", "Swipe" + deviceType);
            // Runs the request on its own task so the loop below can write the card while it
            // waits.
            var swipe = Task.Run(() => Post("RequestCardSwipe", new { DeviceID = "Swipe" + deviceType, ConnectionType = "USB", DeviceType = deviceType, WaitTime = 10, FieldSeparator = "|" }));
            // 40 × 250 ms = 10 s, matching WaitTime 10.
            for (int i = 0; i < 40 && !swipe.IsCompleted; i++)
            {
                Thread.Sleep(250); // swiped again until the open reader reads it
                File.WriteAllText(path, CARD);
            }
            var card = (await swipe)["CardSwipeOutput"];
            Assert.Equal("4111111111111111", (string)card["PAN"]);
            Assert.Equal("DOE/JOHN", (string)card["Name"]);
            // Sentinels are dropped and tracks joined with "|", with an empty track 3. Then come
            // PAN, name, expiry 2512 and service code 101.
            Assert.Equal("B4111111111111111^DOE/JOHN^2512101000000000000|4111111111111111=25121010000000000000||4111111111111111|DOE/JOHN|2512|101",
                (string)card["FieldSeparatedData"]);
        }

        [Fact]
        public async Task CardSwipeFaultsWithoutACardOrAReader()
        {
            Attach("USB", "Idle");
            // Idle's file is empty, so the 1 s WaitTime runs out. "Nowhere" was never attached.
            Assert.Equal("The device did not respond within WaitTime", await Fault("RequestCardSwipe", new { DeviceID = "Idle", WaitTime = 1 }));
            Assert.Equal("Device not found: Nowhere", await Fault("RequestCardSwipe", new { DeviceID = "Nowhere", WaitTime = 1 }));
        }

        [Fact]
        public async Task CommandsAreAnsweredByTheReader()
        {
            Attach("USB", "Loop");
            // The Loop reader answers with the command it was sent.
            var response = await Post("RequestSendCommand", new { DeviceID = "Loop", WaitTime = 5, Command = "000101" });
            Assert.Equal("000101", (string)response["ResponseOutput"]["Data"]);
            response = await Post("RequestSendExtendedCommand", new { DeviceID = "Loop", WaitTime = 5, Command = "030600000000" });
            Assert.Equal("030600000000", (string)response["ResponseOutput"]["Data"]);
            Assert.Equal("Invalid Parameter, Missing Command", await Fault("RequestSendCommand", new { DeviceID = "Loop" }));
            Assert.Equal("Invalid Parameter, Missing Command", await Fault("RequestSendExtendedCommand", new { DeviceID = "Loop" }));
        }

        [Fact]
        public async Task ReleaseDeviceClosesTheReader()
        {
            string path = Attach("USB", "Gone");
            await Post("RequestSendCommand", new { DeviceID = "Gone", WaitTime = 5, Command = "00" });
            // The first command opened the reader. With the file gone, the second still succeeds
            // through that open reader.
            File.Delete(path);
            await Post("RequestSendCommand", new { DeviceID = "Gone", WaitTime = 5, Command = "00" });
            await Post("ReleaseDevice", null, HttpStatusCode.NoContent);
            // Only after ReleaseDevice does the lookup go back to the missing file.
            Assert.Equal("Device not found: Gone", await Fault("RequestSendCommand", new { DeviceID = "Gone", WaitTime = 5, Command = "00" }));
        }

        [Fact]
        public void ServiceHostExposesTheServiceContract()
        {
            Attach("BLE", "W1");
            // Port 9011 is fixed. Disposing the host closes it.
            using (var host = new ServiceHost(typeof(MTSCRAService), new Uri("http://localhost:9011/MTSCRA")))
            {
                host.AddServiceEndpoint(typeof(IMTSCRA), new BasicHttpBinding(), "");
                host.Open();
                IMTSCRA service = new ChannelFactory<IMTSCRA>(new BasicHttpBinding(), "http://localhost:9011/MTSCRA").CreateChannel();
                Assert.Contains(service.RequestDeviceList(new RequestDeviceListRequest { ConnectionType = FENLAFEN.MTConnectionType.BLE }).DeviceList, device => device.Key == "W1");
            }
        }

        [Fact]
        public async Task CheckHealthAnswersWithAndWithoutId()
        {
            // Without an id, it answers with a name-and-status array. With an id, it answers only
            // "OK".
            Assert.Equal("[\"TelsaLio SCRA WEBAPI\",\"OK\"]", await Client.GetStringAsync("CheckHealth"));
            Assert.Equal("\"OK\"", await Client.GetStringAsync("CheckHealth/7"));
        }
    }
}
