/*
 * Holds one decoded TLV entry: the tag as a hex string, the length as stated in the data, and the
 * value bytes. It also produces a one-line text form for logging.
 */
using System;

namespace NSFenveTix
{
    public class TLVClass
    {
        private string _tag;
        private int _length;
        private byte[] _value;

        public TLVClass()
        {
            _tag = null;
            _length = 0;
            _value = null;
        }
         public TLVClass(string tag, int length, byte[] value)
        {
            _tag = tag;
            // The parser passes the decoded length, which equals the value's size, but the setters
            // do not keep the two in step.
            _length = length;
            _value = value;
        }
         public String Tag
         {
             get { return _tag; }
             set { _tag = value; }
         }
         public int Length
         {
             get { return _length; }
             set { _length = value; }
         }
         public byte[] Value
         {
             get { return _value; }
             set { _value = value; }
         }
         private void SetVarvalue( byte[] Arr, int ind,byte[] data, int len)
         {
            if (len > 0)             
                Buffer.BlockCopy(Arr, ind, data, 0, len);
         }
        public override string ToString()
        {
            string msg = string.Empty;
            Utility Utl = new Utility();
            try
            {
                if (_tag != null)
                {
                    // Length is printed as four hex digits, so 200 shows as 00C8. A null value
                    // prints empty through MakeHex, and a null tag or any exception yields an
                    // empty string.
                    msg = "Tag = " + _tag +
                    "|Length = " + _length.ToString("X4") +
                    "|Value = " + Utl.MakeHex(_value) + System.Environment.NewLine;
                }
            }
            catch
            {
            }
            return msg;
        }


    }
}
