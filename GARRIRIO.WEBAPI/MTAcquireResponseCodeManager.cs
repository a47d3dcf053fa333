/*
 * Builds the byte messages that carry an issuer response. ConstructIssuerResponseData packs a
 * response code and optional authentication data and two script blocks into one BER-TLV template
 * under tag 0x70. ConstructAcquireResponseCommand wraps any payload with a length prefix, a KSN
 * and a serial number, then adds optional zero padding and optional four trailing bytes.
 * ConstructARPCFromIssuerRespData runs the first and feeds its result into the second. Each step
 * logs through m_MTSCRACommon.debugMessage and rethrows errors as plain Exceptions with a prefixed
 * message.
 */
using System;
using MTSCRACommon;

namespace GARRIRIO.WEBAPI
{
    class MTAcquireResponseCodeManager
    {
        ///////////MTSCRA object creation ///////////////////
        MTSCRACommon m_MTSCRACommon = new MTSCRACommon();
        MTSCRAHelper m_MTSCRAHelper = new MTSCRAHelper();

        /// <summary>
        /// This function constructs the Issuer response data
        /// </summary>
        /// <param name="issuerRespCode">Approved/Declined/Request Further Commincation</param>
        /// <param name="issuerAuthenciationData">Issuer Constructed authentication data for MAC</param>
        /// <param name="issuerScriptTag71">Issuer Constructed response for script tag 71</param>
        /// <param name="issuerScriptTag72">Issuer Constructed response for sctip tag 72</param>
        /// <returns>Issuer Response data in the format of BER-TLV</returns>
        public byte[] ConstructIssuerResponseData(byte issuerRespCode, byte[] issuerAuthenciationData, byte[] issuerScriptTag71, byte[] issuerScriptTag72)
        {
            m_MTSCRACommon.debugMessage(" + MTAcquireResponseCodeManager:ConstructIssuerResponseData");
            byte[] issuerResponseData = null;
            byte MTACQUIRE_APPROVED_STATUS1 = 0x30;
            byte MTACQUIRE_APPROVED_STATUS2 = 0x35;
            byte MTACQUIRE_REQ_FURTHER_COMMUNICATION = 0x33;

            try
            {
                int index = 0;
                // Starts with the 4 bytes of the mandatory 0x8A element: tag, length byte and two
                // value bytes; each optional element below adds its tag byte, one length byte and
                // its data.
                int length = 2 + 2;
                int totalLength = length;
                if (issuerAuthenciationData != null)
                {
                    totalLength += 2 + issuerAuthenciationData.Length;
                }
                if (issuerScriptTag71 != null)
                {
                    // Scripts over 127 bytes are rejected because their length is written below as
                    // a single short-form byte; this Exception is caught by the method's own catch
                    // and rethrown with the prefixed message.
                    if (issuerScriptTag71.Length > 127)
                    {
                        m_MTSCRACommon.debugMessage(" - MTAcquireResponseCodeManager:ConstructIssuerResponseData:Invalid Issuer Script1 Length");
                        throw new Exception("Invalid Issuer Script Length");
                    }
                    totalLength += 2 + issuerScriptTag71.Length;
                }
                if (issuerScriptTag72 != null)
                {
                    if (issuerScriptTag72.Length > 127)
                    {
                        m_MTSCRACommon.debugMessage(" - MTAcquireResponseCodeManager:ConstructIssuerResponseData:Invalid Issuer Script2 Length");
                        throw new Exception("Invalid Issuer Script Length");
                    }
                    totalLength += 2 + issuerScriptTag72.Length;
                }

                m_MTSCRACommon.debugMessage(" : MTAcquireResponseCodeManager:Build Tag70");
                //////Construct Tag 70
                if (totalLength < 128)
                {
                    issuerResponseData = new byte[2 + totalLength];

                    issuerResponseData[0] = 0x70;
                    issuerResponseData[1] = (byte)totalLength;

                    index = 2;
                }
                else
                {
                    // Long form for any total of 128 or more: 0x82 says two length bytes follow,
                    // high byte first; for 248 they are 0x00 0xF8 and the array holds 252 bytes.
                    issuerResponseData = new byte[4 + totalLength];

                    issuerResponseData[0] = 0x70;
                    issuerResponseData[1] = 0x82;
                    issuerResponseData[2] = (byte)((totalLength & 0xFF00) >> 8);
                    issuerResponseData[3] = (byte)((totalLength & 0x00FF));

                    index = 4;
                }

                m_MTSCRACommon.debugMessage(" : MTAcquireResponseCodeManager:Build Approval");
                //////Construct Acquire Response Data
                issuerResponseData[index++] = 0x8A;
                issuerResponseData[index++] = 0x02;
                // Maps the response code to the two value bytes: 0x00 gives 0x30 0x30, 0x01 and
                // every unlisted value give 0x30 0x35, and 0x02 gives 0x5A 0x33; since this
                // element is always written, the template is never empty.
                if (issuerRespCode == 0x00)
                {
                    issuerResponseData[index++] = 0x30;
                    issuerResponseData[index++] = MTACQUIRE_APPROVED_STATUS1;
                }
                else if (issuerRespCode == 0x01)
                {
                    issuerResponseData[index++] = 0x30;
                    issuerResponseData[index++] = MTACQUIRE_APPROVED_STATUS2;
                }
                else if (issuerRespCode == 0x02)
                {
                    issuerResponseData[index++] = 0x5A;
                    issuerResponseData[index++] = MTACQUIRE_REQ_FURTHER_COMMUNICATION;
                }
                else
                {
                    issuerResponseData[index++] = 0x30;
                    issuerResponseData[index++] = MTACQUIRE_APPROVED_STATUS2;
                }

                // Optional elements follow in a fixed order, 0x91, then 0x71, then 0x72, each only
                // when its array is non-null; an empty non-null array still yields its tag with
                // length 0.
                if (issuerAuthenciationData != null)
                {
                    issuerResponseData[index++] = 0x91;
                    issuerResponseData[index++] = (byte)issuerAuthenciationData.Length;

                    Buffer.BlockCopy(issuerAuthenciationData, 0, issuerResponseData, index, issuerAuthenciationData.Length);
                    index += issuerAuthenciationData.Length;
                }

                if (issuerScriptTag71 != null)
                {
                    issuerResponseData[index++] = 0x71;
                    issuerResponseData[index++] = (byte)((issuerScriptTag71.Length & 0x00FF));
                    Buffer.BlockCopy(issuerScriptTag71, 0, issuerResponseData, index, issuerScriptTag71.Length);
                    index += issuerScriptTag71.Length;
                }
                if (issuerScriptTag72 != null)
                {
                    issuerResponseData[index++] = 0x72;
                    issuerResponseData[index++] = (byte)((issuerScriptTag72.Length & 0x00FF));
                    Buffer.BlockCopy(issuerScriptTag72, 0, issuerResponseData, index, issuerScriptTag72.Length);
                    index += issuerScriptTag72.Length;
                }
            }
            catch (Exception e)
            {
                m_MTSCRACommon.debugMessage(" - MTAcquireResponseCodeManager:ConstructIssuerResponseData:" + e.Message);
                throw new Exception("Error while constructing Issuer Response Data:" + e.Message);
            }
            m_MTSCRACommon.debugMessage(" - MTAcquireResponseCodeManager:ConstructIssuerResponseData:");
            // The array is exactly full here, because index advanced by the same pieces that were
            // counted into totalLength.
            return (issuerResponseData);
        }

        /// <summary>
        /// This function constructs the ARPC KEK encrypted message to be sent in the SendAcquireResponse command
        /// </summary>
        /// <param name="ksn">KSN number</param>
        /// <param name="data">ARPC data</param>
        /// <param name="serial">Device Serial Number</param>
        /// <param name="isZeroPadding">Indicates whether the message has to include zero-padding or not</param>
        /// <returns>A byte array of Acquire response command</returns>
        public byte[] ConstructAcquireResponseCommand(byte[] ksn, byte[] data, byte[] serial, bool isZeroPadding, bool isMac)
        {
            m_MTSCRACommon.debugMessage(" + MTAcquireResponseCodeManager:ConstructAcquireResponseCommand:IsMac=" + isMac.ToString() + ",IsZeroPadded=" + isZeroPadding.ToString());
            byte[] cmdBytes = null;
            try
            {
                // Fixed layout: bytes 0-1 hold the length of everything after them, 2-5 are 0xF9
                // 0x82 and a two-byte length, 6-9 are 0xDF 0xDF 0x54 0x0A, 10-19 the KSN, 20-24
                // 0xDF 0xDF 0x55 0x01 0x82, 25-28 0xDF 0xDF 0x25 and the serial length, then the
                // serial from 29, then 0xFA 0x82 and a two-byte length, and the payload from 33 +
                // serial length.
                byte serialLen = (byte)serial.Length;
                byte startSerial = 29;
                byte startKsn = 10;
                // Example with an 8-byte serial: startData 41, startLength 39 (bytes after the
                // two-byte prefix, not counting the payload) and startPayload 35 (bytes after the
                // six-byte 0xF9 header, not counting the payload).
                byte startData = (byte)(33 + serialLen);
                byte startLength = (byte)(startData - 2);
                byte startPayload = (byte)(startData - 6);

                byte[] encData = new byte[data.Length + startData];
                m_MTSCRACommon.debugMessage(" : MTAcquireResponseCodeManager:Msg Size=" + (data.Length + startData).ToString());

                ////Construct ARPC message with KSN and Serial number
                byte overallLength1 = (byte)((data.Length + startLength & 0xFF00) >> 8);
                byte overallLength2 = (byte)((data.Length + startLength) & 0x00FF);

                // Continuing with the 16-byte template from ConstructIssuerResponseData: encData
                // is 57 bytes, the prefix is 16 + 39 = 55 (0x00 0x37), and the 0xF9 length is 16 +
                // 35 = 51 (0x00 0x33).
                int index = 0;
                encData[index++] = overallLength1;
                encData[index++] = overallLength2;
                encData[index++] = 0xF9;

                int payloadLen = data.Length + startPayload;

                encData[index++] = 0x82;
                encData[index++] = (byte)((payloadLen >> 8) & 0x00FF);
                encData[index++] = (byte)((payloadLen) & 0x00FF);

                encData[index++] = 0xDF;
                encData[index++] = 0xDF;

                encData[index++] = 0x54;
                encData[index++] = 0x0A;

                // Copies to fixed offset 10, where index already stands, then moves index on by
                // the KSN length; later writes by index only line up with the fixed serial offset
                // 29 when the KSN is exactly 10 bytes, as in the null branch.
                if (ksn != null)
                {
                    Buffer.BlockCopy(ksn, 0, encData, startKsn, ksn.Length);
                    index += ksn.Length;
                }
                else
                {
                    encData[index++] = 0x00;
                    encData[index++] = 0x00;
                    encData[index++] = 0x00;
                    encData[index++] = 0x00;
                    encData[index++] = 0x00;
                    encData[index++] = 0x00;
                    encData[index++] = 0x00;
                    encData[index++] = 0x00;
                    encData[index++] = 0x00;
                    encData[index++] = 0x00;
                }

                encData[index++] = 0xDF;
                encData[index++] = 0xDF;

                encData[index++] = 0x55;
                encData[index++] = 0x01;
                encData[index++] = 0x82;

                encData[index++] = 0xDF;
                encData[index++] = 0xDF;

                encData[index++] = 0x25;
                encData[index++] = serialLen;
                Buffer.BlockCopy(serial, 0, encData, startSerial, serialLen);
                index += serialLen;

                // The 0xFA element carries 0x82 and a two-byte length equal to the payload size,
                // so the payload begins at 33 + serial length, matching startData.
                encData[index++] = 0xFA;
                int messageLen = data.Length;

                encData[index++] = 0x82;
                encData[index++] = (byte)((messageLen >> 8) & 0x00FF);
                encData[index++] = (byte)((messageLen) & 0x00FF);

                Buffer.BlockCopy(data, 0, encData, startData, data.Length);

                // Padding makes the part after the two-byte prefix a multiple of 8: in the 57-byte
                // example, 55 % 8 = 7, so 1 zero byte is added, giving 58 bytes, or 62 with the
                // MAC room.
                if (isZeroPadding)
                {
                    int paddingLen = 0;
                    if (encData.Length != 0)
                    {
                        if ((encData.Length - 2) % 8 > 0)
                        {
                            paddingLen = 8 - (encData.Length - 2) % 8;
                        }
                    }
                    m_MTSCRACommon.debugMessage(" : MTAcquireResponseCodeManager:Msg Size=" + encData.Length.ToString() + "Padded=" + paddingLen.ToString());
                    // With isMac the array gets four extra bytes at the end; nothing here writes
                    // them, so they stay zero as in any new byte array.
                    cmdBytes = new byte[encData.Length + paddingLen + ((isMac) ? 4 : 0)];
                    Buffer.BlockCopy(encData, 0, cmdBytes, 0, encData.Length);

                    for (int i = 0; i < paddingLen; i++)
                    {
                        cmdBytes[encData.Length + i] = 0x00;
                    }
                }
                else
                {
                    cmdBytes = new byte[encData.Length + ((isMac) ? 4 : 0)];
                    Buffer.BlockCopy(encData, 0, cmdBytes, 0, encData.Length);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Error while constructing ARPC message" + e.Message);
            }
            m_MTSCRACommon.debugMessage(" - MTAcquireResponseCodeManager:ConstructAcquireResponseCommand");
            return (cmdBytes);
        }

        /// <summary>
        /// This function constructs the ARPC KEK encrypted message to be sent in the SendAcquireResponse command
        /// </summary>
        /// <param name="ksn">KSN number</param>
        /// <param name="deviceSerialNumber">Device Serial Number</param>
        /// <param name="isZeroPadding">Indicates whether the message has to include zero-padding or not</param>
        /// <param name="issuerRespCode">Approved/Declined/Request Further Commincation</param>
        /// <param name="issuerAuthenciationData">Issuer Constructed authentication data for MAC</param>
        /// <param name="issuerScriptTag71">Issuer Constructed response for script tag 71</param>
        /// <param name="issuerScriptTag72">Issuer Constructed response for sctip tag 72</param>
        /// <returns>A byte array of Acquire response command</returns>
        public byte[] ConstructARPCFromIssuerRespData(byte[] ksn, byte[] deviceSerialNumber, bool isZeroPadding, byte issuerRespCode, byte[] issuerAuthenciationData, byte[] issuerScriptTag71, byte[] issuerScriptTag72)
        {
            // isMac is always true on this path, so the result always ends with four zero bytes; a
            // failure in ConstructIssuerResponseData reaches callers wrapped twice, with both
            // message prefixes.
            m_MTSCRACommon.debugMessage(" + MTAcquireResponseCodeManager:ConstructARPCFromIssuerRespData");
            byte[] sendData = null;
            try
            {
                byte[] issuerResponseData = ConstructIssuerResponseData(issuerRespCode, issuerAuthenciationData, issuerScriptTag71, issuerScriptTag72);
                sendData = ConstructAcquireResponseCommand(ksn, issuerResponseData, deviceSerialNumber, isZeroPadding, true);                
            }
            catch (Exception e)
            {
                m_MTSCRACommon.debugMessage(" - MTAcquireResponseCodeManager:ConstructARPCFromIssuerRespData:Error" + e.Message);
                throw new Exception("Error while constructing Issuer Response Data" + e.Message);
            }
            return (sendData);
        }
    }
}
