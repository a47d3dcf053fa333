/*
 * Decodes a BER-TLV style byte buffer into a flat list of tag, length and value entries and
 * answers lookups against it by hex tag string. The byte-array constructor can strip a two-byte
 * length header, then runs parseTLVData and keeps the resulting list, which the getters search
 * through getValueForTag for the first match. Constructed tags are recorded whole and their
 * children are then parsed as the following entries, so nested values appear both inside the
 * parent and on their own. Issuer tag strings come from application settings, and failures are
 * rethrown as new exceptions with fixed messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Configuration;

namespace NSFenveTix
{
/// <summary>
/// Lookups only work on an instance built with the byte-array constructor, because that constructor
/// is the only code that fills the entry list.
/// </summary>
public class FenveTix:IFenveTix
    {
        //SRED Cipher
        private const string _TAG_SRED = "DFDF59";

        //Cardtype (applicable for EMVChip cards only)
        private const string _TAG_CARDTYPE = "DFDF52";

        //Service code (applicable for MSR Track1/Track2 cards only)
        private const string _TAG_SERVICECODE = "5F30";

        //Card Holder name
        private const string _TAG_CARDHOLDERNAME = "5F20";

        //Fallback indicator tag (applicable for MSR cards only)
        private const string _TAG_FALLBACKINDICATOR = "DFDF53";

        //Masked Track2 tag (applicble for EMVChip cards only)
        private const string _TAG_MASKED_TK2_ICC = "DFDF4D";

        //Device Serial number
        private const string _TAG_DEVICE_SERIAL_NUMBER = "DFDF25";

        //Authorization request cryptogram
        private const string _TAG_ARQC = "70";

        //Merchant Data - This data is retreiveable in clear text format
        private const string _TAG_MERCHANT_DATA = "F7";

        //Encryption Parameters
        private const string _TAG_TRANSACTION_DATA_KSN = "DFDF56";
        private const string _TAG_TRANSACTION_DATA_ENCRYPTION_TYPE = "DFDF57";
        private const string _TAG_NUMBER_OF_PADDING_BYTES = "DFDF58";

        private const string _TAG_TRANSACTION_STATUS = "DFDF1A";

        //MSR Fallback indicator
        private const string _TAG_MSR_FALLBACK_INDICATOR = "DFDF53";

        /// <summary>
        /// Read when each instance is created. A missing key leaves the tag null and an empty
        /// setting leaves it empty; in either case the matching issuer getter returns null without
        /// searching.
        /// </summary>
        private string _TAG_ISSUER_AUTHENTICATION_DATA = ConfigurationManager.AppSettings["EMV_TAG_ISSUER_AUTH_DATA"];
        private string _TAG_ISSUER_SCRIPT1_DATA = ConfigurationManager.AppSettings["EMV_TAG_ISSUER_SCRIPT1_DATA"];
        private string _TAG_ISSUER_SCRIPT2_DATA = ConfigurationManager.AppSettings["EMV_TAG_ISSUER_SCRIPT2_DATA"];

        /// <summary>
        /// Entries are kept in the order their tags appear in the buffer, with constructed parents
        /// and their children side by side. Duplicate tags are kept, but lookups only ever see the
        /// first one. The list stays null until the byte constructor finishes parsing.
        /// </summary>
        private List<TLVClass> _EMVDataElement;
        /// <summary>
        /// Holds the buffer most recently handed to parseTLVData, which after byte construction is
        /// the header-stripped copy.
        /// </summary>
        private byte[] _RawEMVData;

        /// <summary>
        /// With no parsed data, every byte getter returns null and isMSRFallBack returns false.
        /// Calling parseTLVData afterwards returns a list but does not fill this instance's
        /// lookups.
        /// </summary>
        public FenveTix()
        {
            _EMVDataElement = null;
            _RawEMVData = null;
        }

        /// <summary>
        /// Scans the list in order and compares tags case-insensitively, so "dfdf59" matches
        /// "DFDF59". It returns the value of the first match, or null when nothing was parsed or no
        /// tag matches. An entry with zero length yields an empty array, not null.
        /// </summary>
        public byte[] getValueForTag(string sTag)
        {
            try
            {
                if (_EMVDataElement != null)
                {
                    for (int i = 0; i < _EMVDataElement.Count; i++)
                    {
                        if (string.Compare(sTag, _EMVDataElement[i].Tag, true) == 0)
                            return _EMVDataElement[i].Value;
                    }
                }
            }
            catch (Exception)
            {
                throw new Exception("Error getValueForTag");
            }
            return null;
        }
        private string getAssemblyDirectory()
        {
            string sAssemblyDirectory = null;
            try
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                sAssemblyDirectory = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            return sAssemblyDirectory; 
        }

        private void debugMessage(string lpMessage)
        {
        }
        /// <summary>
        /// With isHeaderLengthIncluded, the first two bytes give a big-endian payload length, so
        /// 0x01 0x2C gives 300. Only that many bytes after the header are parsed, and anything
        /// beyond them is ignored; without the flag the whole array is parsed. A null array, or one
        /// shorter than two bytes when the flag is set, throws the runtime's own exception before
        /// the try block.
        /// </summary>
        public FenveTix(byte[] EMVDatBytes, bool isHeaderLengthIncluded)
        {
            debugMessage(" + FenveTix");

            int len = 0;
            int start = 0;

            this._RawEMVData = EMVDatBytes;
            if (isHeaderLengthIncluded)
            {
                len = (EMVDatBytes[0] << 8) + EMVDatBytes[1];
                start = 2;
                //When Header is included, the stated length must not exceed the data
                if (len > EMVDatBytes.Length - start)
                    throw new Exception("Invalid Length");
            }
            else
            {
                //Otherwise assume whole length is the TLV raw data.
                len = EMVDatBytes.Length;
            }
            // This local array, not the field, is what gets parsed. The copy starts after the
            // header, so offset 0 is the first tag byte.
            byte[] _RawEMVData = new byte[len];
            Buffer.BlockCopy(EMVDatBytes, start, _RawEMVData, 0, len);
            
            _EMVDataElement = null;
            try
            {
                _EMVDataElement = parseTLVData(_RawEMVData);
            }
            catch (Exception e)
            {
                debugMessage(" - FenveTix:" + e.Message);
                // The detailed reason built up inside parseTLVData is replaced here by this
                // generic message.
                throw new Exception("Error FenveTix Constructor.");
            }
            debugMessage(" - FenveTix");
        }

        /// <summary>
        /// Walks the buffer once and emits entries in order. The result is returned but not stored
        /// for lookups. An empty buffer gives an empty list, and reading past the end while
        /// decoding a tag or length ends in a wrapped exception.
        /// </summary>
        public List<TLVClass> parseTLVData(byte[] RawEMVData)
        {
            List<TLVClass> TLVList = new List<TLVClass>();
            Utility Utl = new Utility();

            debugMessage(" + FenveTix:parseTLVData");

            try
            {
                string Tag = null;
                int Nbytes = 0;
                string LengthString = null;
                byte[] Value = null;
                int MaskResult = 0;

                int i = 0;
                int len = 0;

                _RawEMVData = RawEMVData;
                #region parse
                // The loop stops once at most one byte remains, so a single trailing byte is never
                // read as a tag.
                while (i < RawEMVData.Length - 1)
                {
                    Tag = null;
                    // When the low five bits are all set, the tag spans several bytes. For 0xDF
                    // 0xDF 0x59, the first DF starts the tag, the second DF has bit 0x80 set so
                    // reading continues, and 0x59 lacks it, ending the tag as "DFDF59". Otherwise
                    // the single byte is the whole tag, such as "70".
                    MaskResult = (RawEMVData[i] & 0x1F);
                    try
                    {
                        if (MaskResult == 0x1F)
                        {                           
                            Tag += RawEMVData[i].ToString("X2");
                            i++;

                            MaskResult = (RawEMVData[i] & 0x80);
                            while (MaskResult == 0x80)
                            {
                                Tag += RawEMVData[i].ToString("X2");
                                i++;
                                MaskResult = (RawEMVData[i] & 0x80);
                            }
                        }
                        Tag += RawEMVData[i].ToString("X2");
                        // The parsed number is discarded. The call only throws when the tag
                        // exceeds eight hex digits, so a tag longer than four bytes aborts the
                        // whole parse.
                        Int32.Parse(Tag, System.Globalization.NumberStyles.HexNumber);
                        
                        i++;
                    }
                    catch (Exception e)
                    {
                        debugMessage(" - FenveTix:parseTLVData:" + e.Message ?? "");
                        throw new Exception("Error while parsing the TAG field from TLV data format:" + e.Message ?? "");
                    }
                     //handling the Value Len
                    
                    MaskResult = (RawEMVData[i] & 0x80);

                    try
                    {
                        // In the long form, the low seven bits count the length bytes that follow,
                        // read big-endian: 0x81 0xC8 gives 200 and 0x82 0x01 0x00 gives 256. A
                        // count of zero leaves LengthString null, which Int32.Parse rejects, so
                        // 0x80 fails the parse.
                        if (MaskResult == 0x80)
                        {
                            Nbytes = RawEMVData[i] & 0x7F;
                            i++;
                            LengthString = null;
                            for (int j = 0; j < Nbytes; j++)
                            {
                                LengthString += RawEMVData[i].ToString("X2");
                                i++;
                            }
                            len = Int32.Parse(LengthString, System.Globalization.NumberStyles.HexNumber);
                        }
                        else
                        {
                            // In the short form, the byte itself is the length, from 0 to 127.
                            len = RawEMVData[i] & 0x7F;
                            i++;
                        }
                    }
                    catch (Exception e)
                    {
                        debugMessage(" - FenveTix:parseTLVData:" + e.Message);
                        throw new Exception("Error while parsing the Length field from TLV data format" + e.Message ?? "");
                    }
                    //Handling the Value
                    
                    try
                    {
                        // A zero length stores an empty value and leaves i unchanged, so the next
                        // tag starts right after the length byte.
                        if (len > 0)
                        {
                            //The stated length must not exceed the remaining data
                            if (len > RawEMVData.Length - i)
                                throw new Exception("Invalid Length");
                            // The bounds check above keeps both this copy and the later jump
                            // inside the buffer. Each entry gets its own copy of the value bytes.
                            Value = new byte[len];
                            if (len > 0)
                                Buffer.BlockCopy(RawEMVData, i, Value, 0, len);

                            //If the constructed bit is not set, then skip the value.
                            byte[] arrByte = Utl.HexToByteConversion(Tag);
                            // Bit 0x20 of the first tag byte marks a constructed tag. Primitive
                            // tags such as 5F20 jump past their value. Constructed tags such as 70
                            // or F7 leave i at the start of their value, so their children are
                            // parsed next as ordinary entries in the same list.
                            if ((arrByte[0] & 0x20) != 0x20)
                                i = i + len;
                        }
                        else
                        {
                            Value = new byte[0];
                        }
                        
                        TLVList.Add(new TLVClass(Tag, len, Value));
                    }
                    catch (Exception e)
                    {
                        debugMessage(" - FenveTix:parseTLVData:" + e.Message);
                        throw new Exception("IPAD lib Error while parsing the VALUE field from TLV data format" + e.Message ?? "");
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                throw new Exception("Error while parsing TLV data" + e.Message ?? "");
            }
            debugMessage(" - FenveTix:parseTLVData:Success");
            return TLVList;
        }

        /// <summary>
        /// Like the byte getters below, this returns null when nothing was parsed or the tag is
        /// absent, and replaces any failure with a fixed message for the method.
        /// </summary>
        public byte[] getEMVSREDBytes()
        {
            try
            {
                if (_EMVDataElement != null)
                {
                    return this.getValueForTag(_TAG_SRED);
                }
            }
            catch (Exception)
            {
                throw new Exception("Error getEMVSREDBytes");
            }
            return null;
        }

        public byte[] getCardType()
        {
            try
            {
                if (_EMVDataElement != null)
                {
                    return this.getValueForTag(_TAG_CARDTYPE);
                }
            }
            catch (Exception)
            {
                throw new Exception("Error getCardType");
            }
            return null;
        }

        public byte[] getMaskedICCTrack2()
        {
            try
            {
                if (_EMVDataElement != null)
                {
                    return this.getValueForTag(_TAG_MASKED_TK2_ICC);
                }
            }
            catch (Exception)
            {
                throw new Exception("Error getMaskedICCTrack2");
            }
            return null;
        }

        public byte[] getServiceCode()
        {
            try
            {
                if (_EMVDataElement != null)
                {
                    return this.getValueForTag(_TAG_SERVICECODE);
                }
            }
            catch (Exception)
            {
                throw new Exception("Error getServiceCode");
            }
            return null;
        }

        public byte[] getCardHolderName()
        {
            try
            {
                if (_EMVDataElement != null)
                {
                    return this.getValueForTag(_TAG_CARDHOLDERNAME);
                }
            }
            catch (Exception)
            {
                throw new Exception("Error getCardHolderName");
            }
            return null;
        }

        /// <summary>
        /// Reads the same DFDF53 tag as isMSRFallBack but returns the raw bytes instead of a flag.
        /// </summary>
        public byte[] getFallBackIndicator()
        {
            try
            {
                if (_EMVDataElement != null)
                {
                    return this.getValueForTag(_TAG_FALLBACKINDICATOR);
                }
            }
            catch (Exception)
            {
                throw new Exception("Error getFallBackIndicator");
            }
            return null;
        }

        public byte[] getDeviceSerial()
        {
            try
            {
                if (_EMVDataElement != null)
                {
                    return this.getValueForTag(_TAG_DEVICE_SERIAL_NUMBER);
                }
            }
            catch (Exception)
            {
                throw new Exception("Error getDeviceSerial");
            }
            return null;
        }

        /// <summary>
        /// Returns null when the setting is missing or empty, nothing was parsed, or the configured
        /// tag is not in the data. getIssuerScript1 and getIssuerScript2 follow the same rule.
        /// </summary>
        public byte[] getIssuerAuthenticationData()
        {
            debugMessage(" + FenveTix:getIssuerAuthenticationData");
            byte[] byteAuthCodeWholeData = null;
            try
            {
                if (_EMVDataElement != null)
                {
                    if (this._TAG_ISSUER_AUTHENTICATION_DATA != null && this._TAG_ISSUER_AUTHENTICATION_DATA.Length > 0)
                    {
                        byteAuthCodeWholeData = this.getValueForTag(this._TAG_ISSUER_AUTHENTICATION_DATA);
                    }
                }
            }
            catch (Exception e)
            {
                debugMessage(" - FenveTix:getIssuerAuthenticationData:" + e.Message);
                throw new Exception("Error getIssuerAuthenticationData");
            }
                debugMessage(" - FenveTix:getIssuerAuthenticationData:null");

            return byteAuthCodeWholeData;
        }

        public byte[] getIssuerScript1()
        {
            try
            {
                if (_EMVDataElement != null)
                {
                    if (this._TAG_ISSUER_SCRIPT1_DATA != null && this._TAG_ISSUER_SCRIPT1_DATA.Length > 0)
                        return this.getValueForTag(this._TAG_ISSUER_SCRIPT1_DATA);
                }
            }
            catch (Exception)
            {
                throw new Exception("Error getIssuerScript1");
            }
            return null;
        }

        public byte[] getIssuerScript2()
        {

            try
            {
                if (_EMVDataElement != null)
                {
                    if (this._TAG_ISSUER_SCRIPT2_DATA != null && this._TAG_ISSUER_SCRIPT2_DATA.Length > 0)
                        return this.getValueForTag(this._TAG_ISSUER_SCRIPT2_DATA);
                }
            }
            catch (Exception)
            {
                throw new Exception("Error getIssuerScript2");
            }
            return null;
        }
        public byte[] getMerchantData()
        {
            try
            {
                if (_EMVDataElement != null)
                {
                    return this.getValueForTag(_TAG_MERCHANT_DATA);
                }
            }
            catch (Exception)
            {
                throw new Exception("Error getMerchantData");
            }
            return null;
        }


        //Encryption
        public byte[] getKSN()
        {
            try
            {
                if (_EMVDataElement != null)
                {
                    return this.getValueForTag(_TAG_TRANSACTION_DATA_KSN);
                }
            }
            catch (Exception)
            {
                throw new Exception("Error getKSN");
            }
            return null;
        }

        public byte[] getTransactionDataEncryptionType()
        {
            try
            {
                if (_EMVDataElement != null)
                {
                    return this.getValueForTag(_TAG_TRANSACTION_DATA_ENCRYPTION_TYPE);
                }
            }
            catch (Exception)
            {
                throw new Exception("Error getTransactionDataEncryptionType()");
            }
            return null;

        }
        public byte[] getNumberOfPaddedBytes()
        {
            try
            {
                if (_EMVDataElement != null)
                {
                    return this.getValueForTag(_TAG_NUMBER_OF_PADDING_BYTES);
                }
            }
            catch (Exception)
            {
                throw new Exception("Error getNumberOfPaddedBytes()");
            }
            return null;
        }
        //End Encryption

        public byte[] getTransactionStatus()
        {
            try
            {
                if (_EMVDataElement != null)
                {
                    return this.getValueForTag(_TAG_TRANSACTION_STATUS);
                }
            }
            catch (Exception)
            {
                throw new Exception("Error getTransactionStatus()");
            }
            return null;

        }
        /// <summary>
        /// Returns true only when the first byte of the DFDF53 value equals 1; an absent tag or an
        /// unparsed instance gives false. A zero-length DFDF53 value makes fallback[0] throw, which
        /// surfaces as the wrapped exception.
        /// </summary>
        public bool isMSRFallBack()
        {
            bool isFallback = false;
            try
            {
                if (_EMVDataElement != null)
                {
                    byte[] fallback = this.getValueForTag(_TAG_MSR_FALLBACK_INDICATOR);
                    if (fallback != null)
                    {
                        isFallback = fallback[0] == 1;
                    }
                }
            }
            catch (Exception)
            {
                throw new Exception("Error isMSRFallBack");
            }
            return isFallback;

        }

    }

}
