/*
 * Converts between hex strings and byte arrays by handing each call to a new NSFenveTix Utility
 * instance.
 */
using NSFenveTix;

namespace FENLAFEN
{
    public static class MTParser
    {
        public static byte[] getByteArrayFromHexString(string data)
        {
            return new Utility().HexToByteConversion(data);
        }

        public static string getHexString(byte[] data)
        {
            return new Utility().MakeHex(data);
        }
    }
}
