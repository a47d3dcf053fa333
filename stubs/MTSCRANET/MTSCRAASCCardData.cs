// Stand-in for the card reader maker's MTSCRANET SDK (not to be had here): the card data of a swipe,
// read out of the card's ASCII track data.
using System.Text;
using System.Text.RegularExpressions;

namespace MTSCRANET
{
    public class MTSCRAASCCardData
    {
        public string Track1 { get; private set; }
        public string Track2 { get; private set; }
        public string Track3 { get; private set; }
        public string PAN { get; private set; }
        public string Name { get; private set; }
        public string ExpDate { get; private set; }
        public string ServiceCode { get; private set; }

        // %<track 1>?;<track 2>?;<track 3>?  with track 1 B<PAN>^<NAME>^<YYMM><service code>... and track 2 <PAN>=<YYMM><service code>...
        public void setData(byte[] data)
        {
            string text = Encoding.ASCII.GetString(data);
            Match track1 = Regex.Match(text, @"%([^?]*)\?");
            MatchCollection tracks = Regex.Matches(text, @";([^?]*)\?");
            Track1 = track1.Success ? track1.Groups[1].Value : "";
            Track2 = tracks.Count > 0 ? tracks[0].Groups[1].Value : "";
            Track3 = tracks.Count > 1 ? tracks[1].Groups[1].Value : "";

            string[] track1Fields = Track1.TrimStart('B').Split('^');
            string[] track2Fields = Track2.Split('=');
            PAN = track2Fields.Length > 1 ? track2Fields[0] : track1Fields[0];
            Name = track1Fields.Length > 1 ? track1Fields[1].Trim() : "";
            string expiry = track2Fields.Length > 1 ? track2Fields[1] : (track1Fields.Length > 2 ? track1Fields[2] : "");
            ExpDate = expiry.Length >= 4 ? expiry.Substring(0, 4) : "";
            ServiceCode = expiry.Length >= 7 ? expiry.Substring(4, 3) : "";
        }
    }
}
