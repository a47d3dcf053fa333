using System;
using System.Linq;
using NSFenveTix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class FenveTixTests
    {
        // 70 { 8A "00", 91 issuer authentication data, 71 { 9F18 script } }, DFDF25 serial, DFDF53 fallback
        const string TLV = "70128A02303091044ABBCCDD71069F1803010203DFDF2502AB12DFDF530101";

        static byte[] Bytes(string hex) => new Utility().HexToByteConversion(hex);
        static string Hex(byte[] data) => new Utility().MakeHex(data);

        [Fact]
        public void ParsesWithAndWithoutLengthHeaderIncludingConstructedTags()
        {
            // The "001F" header gives the body length, 0x1F = 31 bytes, which is the whole TLV
            // string. So both readers must return the same tags.
            foreach (var tix in new[] { new FenveTix(Bytes(TLV), false), new FenveTix(Bytes("001F" + TLV), true) })
            {
                // Tags are stored uppercase (see the list below), but the lookup here is given
                // lowercase "8a" and still matches.
                Assert.Equal("3030", Hex(tix.getValueForTag("8a")));
                Assert.Equal("010203", Hex(tix.getValueForTag("9F18")));
                Assert.Equal("AB12", Hex(tix.getDeviceSerial()));
                Assert.Null(tix.getKSN());
            }
            var tags = new FenveTix().parseTLVData(Bytes(TLV)).Select(t => t.Tag);
            // Constructed tags 70 and 71 come first, then their children, all in one flat list in
            // stream order.
            Assert.Equal(new[] { "70", "8A", "91", "71", "9F18", "DFDF25", "DFDF53" }, tags);
            Assert.Equal("Tag = 8A|Length = 0002|Value = 3030" + Environment.NewLine, new TLVClass("8A", 2, Bytes("3030")).ToString());
        }

        [Fact]
        public void IssuerDataComesThroughTheConfiguredTags()
        {
            var tix = new FenveTix(Bytes(TLV), false);
            Assert.Equal("4ABBCCDD", Hex(tix.getIssuerAuthenticationData()));
            Assert.Equal("9F1803010203", Hex(tix.getIssuerScript1()));
            Assert.Null(tix.getIssuerScript2());
        }

        [Fact]
        public void MSRFallBackFollowsTheFallbackIndicator()
        {
            Assert.True(new FenveTix(Bytes(TLV), false).isMSRFallBack());
            // A fallback indicator of 00 means no fallback, and so does a missing DFDF53 tag.
            Assert.False(new FenveTix(Bytes("DFDF530100"), false).isMSRFallBack());
            Assert.False(new FenveTix(Bytes("8A023030"), false).isMSRFallBack());
        }

        [Fact]
        public void StatedLengthLongerThanTheDataIsRefused()
        {
            // The header claims 0x40 = 64 bytes, but only 4 follow.
            Assert.Equal("Invalid Length", Assert.Throws<Exception>(() => new FenveTix(Bytes("00408A023030"), true)).Message);
            // With no header, 8A claims 8 bytes, but only 6 follow, so this is refused too.
            Assert.Throws<Exception>(() => new FenveTix(Bytes("8A083030DFDF1A01"), false));
        }
    }
}
