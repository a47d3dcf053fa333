/*
 * Parses EMV TLV data given as a hex argument and prints every TLV it finds. It then prints, as
 * hex, each field FenveTix extracts that is present, and whether the data shows an MSR fallback.
 * It returns 1 when no argument is given and 0 otherwise.
 */
using System;
using System.Linq;
using NSFenveTix;

namespace NSFenveTixExample
{
    // Usage: FenveTixExample.exe <EMV TLV as hex> [--header]
    // --header: the data starts with its 2-byte length header.
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: FenveTixExample.exe <EMV TLV as hex> [--header]");
                return 1;
            }
            Utility utility = new Utility();
            // The data must be the first argument, while --header is looked for in any position.
            byte[] data = utility.HexToByteConversion(args[0]);
            bool isHeaderLengthIncluded = args.Contains("--header");
            FenveTix fenveTix = new FenveTix(data, isHeaderLengthIncluded);

            // The constructor gets the whole buffer together with the flag, but parseTLVData gets
            // the bytes past the 2-byte length header: 00 05 followed by five TLV bytes parses
            // just those five.
            foreach (TLVClass tlv in fenveTix.parseTLVData(isHeaderLengthIncluded ? data.Skip(2).ToArray() : data))
                Console.Write(tlv.ToString());

            var fields = new (string Name, byte[] Value)[]
            {
                ("SRED", fenveTix.getEMVSREDBytes()),
                ("CardType", fenveTix.getCardType()),
                ("MaskedICCTrack2", fenveTix.getMaskedICCTrack2()),
                ("ServiceCode", fenveTix.getServiceCode()),
                ("CardHolderName", fenveTix.getCardHolderName()),
                ("FallBackIndicator", fenveTix.getFallBackIndicator()),
                ("DeviceSerial", fenveTix.getDeviceSerial()),
                ("MerchantData", fenveTix.getMerchantData()),
                ("KSN", fenveTix.getKSN()),
                ("TransactionDataEncryptionType", fenveTix.getTransactionDataEncryptionType()),
                ("NumberOfPaddedBytes", fenveTix.getNumberOfPaddedBytes()),
                ("TransactionStatus", fenveTix.getTransactionStatus()),
                ("IssuerAuthenticationData", fenveTix.getIssuerAuthenticationData()),
                ("IssuerScript1", fenveTix.getIssuerScript1()),
                ("IssuerScript2", fenveTix.getIssuerScript2()),
            };
            // Fields whose getter returned null are skipped.
            foreach (var field in fields.Where(f => f.Value != null))
                Console.WriteLine(field.Name + " = " + utility.MakeHex(field.Value));

            Console.WriteLine("isMSRFallBack = " + fenveTix.isMSRFallBack());
            return 0;
        }
    }
}
