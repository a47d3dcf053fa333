using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NSFenveTix;
using Xunit;
using static Tests.WebApiTests;

namespace Tests
{
    // The EMV jobs through GARRIRIOController, down to the stand-in reader.
    public class EmvTests
    {
        static FenveTix Parse(JToken message, string messageType)
        {
            Assert.Equal(messageType, (string)message["ResponseOutput"]["MessageType"]);
            return new FenveTix(new Utility().HexToByteConversion((string)message["ResponseOutput"]["Data"]), true);
        }

        static string Tag(FenveTix tlv, string tag) => new Utility().MakeHex(tlv.getValueForTag(tag));

        static object Transaction(string deviceID) => new { DeviceID = deviceID, WaitTime = 5, Amount = 12.34m, CashBack = 1m, CurrencyCode = "0840", TransactionType = 0 };

        [Fact]
        public async Task TransactionWithUserSelectionIsApproved()
        {
            Attach("USB", "EMV1", CARD + "\nVISA CREDIT|VISA DEBIT");
            var selection = await Post("RequestSmartCard", Transaction("EMV1"));
            Assert.Equal("VISA CREDIT\0VISA DEBIT\0", System.Text.Encoding.ASCII.GetString(new Utility().HexToByteConversion((string)selection["ResponseOutput"]["Data"])));
            Assert.Equal("UserSelectionRequest", (string)selection["ResponseOutput"]["MessageType"]);

            var arqc = Parse(await Post("RequestUserSelection", new { DeviceID = "EMV1", WaitTime = 5, Status = 0, Selection = 1 }), "ARQC");
            Assert.Equal("000000001234", Tag(arqc, "9F02"));
            Assert.Equal("000000000100", Tag(arqc, "9F03"));
            Assert.Equal("0840", Tag(arqc, "5F2A"));
            Assert.Equal("00", Tag(arqc, "9C"));
            Assert.Equal("4111111111111111", Tag(arqc, "5A"));
            Assert.Equal("VISA DEBIT", System.Text.Encoding.ASCII.GetString(arqc.getValueForTag("50")));
            Assert.Equal("EMV1", System.Text.Encoding.ASCII.GetString(arqc.getDeviceSerial()));

            var result = Parse(await Post("RequestSendAcquirerResponse", new { DeviceID = "EMV1", WaitTime = 5, DeviceSerialNumber = "EMV1", ApprovalStatus = 0,
                IssuerAuthenticationData = "0102030405060708", IssuerScriptTemplate1 = "9F180400000001" }), "TransactionResult");
            Assert.Equal("00", new Utility().MakeHex(result.getTransactionStatus()));
        }

        [Fact]
        public async Task DeclinedAndCancelledTransactionsEnd()
        {
            Attach("USB", "EMV2", CARD + "\nMASTERCARD");
            Parse(await Post("RequestSmartCard", Transaction("EMV2")), "ARQC");
            // two scripts of 127 bytes: issuer response data over 255 bytes
            var result = Parse(await Post("RequestSendAcquirerResponse", new { DeviceID = "EMV2", WaitTime = 5, DeviceSerialNumber = "EMV2", ApprovalStatus = 1,
                IssuerAuthenticationData = "0102030405060708", IssuerScriptTemplate1 = new string('0', 254), IssuerScriptTemplate2 = new string('0', 254) }), "TransactionResult");
            Assert.Equal("01", Tag(result, "DFDF1A"));

            Attach("USB", "EMV2", CARD + "\nA|B");
            await Post("RequestSmartCard", Transaction("EMV2"));
            result = Parse(await Post("RequestUserSelection", new { DeviceID = "EMV2", WaitTime = 5, Status = 1 }), "TransactionResult");
            Assert.Equal("02", Tag(result, "DFDF1A"));
            Assert.Equal("The device did not respond within WaitTime",
                await Fault("RequestSendAcquirerResponse", new { DeviceID = "EMV2", WaitTime = 1, DeviceSerialNumber = "EMV2" }));
        }

        [Fact]
        public async Task FaultsWhenTheReaderSendsNoEMVMessageOrTheRequestIsInvalid()
        {
            Attach("USB", "NoCard");
            Assert.Equal("The device did not respond within WaitTime", await Fault("RequestSmartCard", new { DeviceID = "NoCard", WaitTime = 1 }));
            Assert.Equal("Invalid Parameter. DeviceSerialNumber is required", await Fault("RequestSendAcquirerResponse", new { DeviceID = "NoCard" }));
            Assert.Contains("Invalid Issuer Script Length", await Fault("RequestSendAcquirerResponse",
                new { DeviceID = "NoCard", WaitTime = 1, DeviceSerialNumber = "NoCard", IssuerScriptTemplate1 = new string('0', 256) }));
        }
    }
}
