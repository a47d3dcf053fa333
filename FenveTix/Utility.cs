/*
 * Converts between hex strings and byte arrays. The TLV parser uses HexToByteConversion to read a
 * tag's first byte, and TLVClass uses MakeHex to print values.
 */
using System;
using System.Linq;
using System.Text;

namespace NSFenveTix
{
    public class Utility
    {
        public byte[] HexToByteConversion(string hex)
        {
            byte[] returnByteResult = null;
            try
            {
                Int32 length;
                //INPUT VALIDATION
                for (int i = 0; i < hex.Length; i++)
                {
                    char temp = hex[i];
                    // Any character outside 0-9, a-f and A-F makes the method return null instead
                    // of throwing. Char.IsDigit also accepts other Unicode decimal digits, which
                    // then fail in Convert.ToByte and come back as a wrapped exception. An empty
                    // string yields an empty array.
                    if ((!Char.IsDigit(temp)) && ((temp < 'a' || temp > 'f')) && ((temp < 'A' || temp > 'F')))
                    {
                        return null;
                    }
                }
                // Odd-length input gets a leading zero, so "5F2" becomes "05F2" and converts to
                // 0x05, 0xF2.
                if (hex.Length % 2 == 1)
                {
                    hex = "0" + hex;
                }

                length = hex.Length;

                returnByteResult = new byte[length / 2];

                for (int i = 0; i < length; i += 2)
                {
                    returnByteResult[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Error while converting Hex string to byte array\n" + e.Message);
            }

            return returnByteResult;
        }
        public string MakeHex(byte[] b)
        {
            Int32 length;
            StringBuilder strBuilder = null;
            try
            {
                // A null array prints as an empty string; otherwise each byte becomes two
                // uppercase digits, so {0x5F, 0x20} gives "5F20".
                if (b == null)
                    return "";
                length = b.Length;
                strBuilder = new StringBuilder(length * 2);
                for (int i = 0; i < length; i++)
                {
                    strBuilder.Append(b[i].ToString("X2"));
                }
            }
            catch (Exception e)
            {
                throw new Exception("Error while converting byte array to Hex string\n" + e.Message);
            }

            return strBuilder.ToString();
        }      
    }
}
