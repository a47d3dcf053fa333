/*
 * Turns extended-command responses from an MTSCRA device object into card data for an
 * MTSCRAHelper, over an SPI path and a UART path. processDeviceExtendedResponse is the entry
 * point: it routes each response to a pending SPI read or status handler, or detects a new SPI or
 * UART notification. For SPI, it asks the device for padded reads, appends each successful reply
 * to m_spiDataReceived, and looks for a 0x01 marker followed by a two-byte frame length. It then
 * collects m_spiHeadData until that length is reached and passes a 0x02 frame to
 * OnDataReceivedSPI. UART notifications are decoded in one call and passed to OnDataReceivedUART.
 */
namespace GARRIRIO.WEBAPI
{
    using FENLAFEN;
    using MTSCRANET;
    using System;
    using System.Text;
    using System.Threading.Tasks;

    internal class MTSCRASPIUART
    {

        private MTSCRANET.MTSCRA m_MTSCRA;
        /// <summary>
        /// Receives the decoded results: OnDataReceivedSPI for completed SPI card frames and
        /// OnDataReceivedUART for UART payloads.
        /// </summary>
        private MTSCRAHelper m_MTSCRAHelper;
        private MTSCRACommon m_MTSCRACommon;

        /// <summary>
        /// Set by writeSPIData just before an SPI read is sent, and cleared by processSPIData.
        /// While it is true, the next extended response is treated as SPI read data.
        /// </summary>
        private Boolean m_spiDataRequestPending = false;
        /// <summary>
        /// When true, processDeviceExtendedResponse sends the next response to processSPIStatus
        /// before any other check. Only processSPIStatus and resetStates assign it.
        /// </summary>
        private Boolean m_spiStatusRequestPending = false;

        /// <summary>
        /// Read bytes not yet parsed: reply payloads after their 4-byte prefix, appended across
        /// calls until processSPIDataReceived consumes or discards them.
        /// </summary>
        private byte[] m_spiDataReceived;
        /// <summary>
        /// Frame bytes gathered after the 0x01 marker and its two length bytes. They grow across
        /// reads until m_spiHeadDataLength is reached.
        /// </summary>
        private byte[] m_spiHeadData;
        /// <summary>
        /// Expected frame length taken from the two bytes after the 0x01 marker. Zero means no
        /// frame is in progress, so incoming data is scanned for a new marker.
        /// </summary>
        private int m_spiHeadDataLength;

        /// <summary>
        /// UART payload built in processUARTData. It is reset to null at the end of each call that
        /// produces a payload.
        /// </summary>
        private byte[] m_uartDataReceived;
        
      
        /// <summary>
        /// Keeps the device object used to send read commands and the helper that receives decoded
        /// data. It creates its own MTSCRACommon, which is used only for debug traces.
        /// </summary>
        public MTSCRASPIUART(MTSCRANET.MTSCRA MTSCRA, MTSCRAHelper MTSCRAHelper)
        {
            m_MTSCRA = MTSCRA;
            m_MTSCRAHelper = MTSCRAHelper;
            m_MTSCRACommon = new MTSCRACommon();
        }

        /*********************************SPI******************************************/

        protected void processSPIStatus(string data)
        {
            // Handles a status reply. When the reply has at least 5 bytes and byte 4 is 0x05, it
            // requests a 5-byte SPI read. The pending-status flag is cleared in every case, so the
            // next response goes through normal routing.
            m_MTSCRACommon.debugMessage("+ processSPIStatus");
            Boolean isSPIDataNofitication = false;
            byte[] tmp = MTParser.getByteArrayFromHexString(data);

            if (null != tmp && tmp.Length >= 5)
            {
                if ((tmp[4] == 0x05))//SPI Data Notification
                {
                    isSPIDataNofitication = true;
                }

            }
            m_spiStatusRequestPending = false;
            if (isSPIDataNofitication)
            {
                requestSPIData(5);
            }


            m_MTSCRACommon.debugMessage("- processSPIStatus");
        }

        protected void processSPIData(string data)
        {
            // Clears the pending flag first, so the following response is routed afresh even when
            // this reply is rejected.
            m_spiDataRequestPending = false;
            m_MTSCRACommon.debugMessage("+ processSPIData");
            int index = 0;
            if (data.Length > 0)
            {
                byte[] tmp;
                tmp = MTParser.getByteArrayFromHexString(data);


                if (null != tmp)
                {
                    // The reply is kept only when its first two bytes are zero. The following two
                    // bytes are skipped, and everything from index 4 on is payload.
                    if (tmp[0] == 0 && tmp[1] == 0)//Success
                    {
                        index = 4;
                        if (tmp.Length > index)
                        {
                            int length = tmp.Length - index;


                            byte[] tempData = null;
                            // Appends rather than replaces, so bytes left from an earlier read
                            // stay in front. For example, 3 kept bytes plus a reply of 9 bytes (5
                            // of them payload) give an 8-byte buffer.
                            if (null != m_spiDataReceived)
                            {
                                int prevLength = m_spiDataReceived.Length;
                                tempData = new byte[prevLength + length];


                                Array.Copy(m_spiDataReceived, 0, tempData, 0, prevLength);
                                Array.Copy(tmp, index, tempData, prevLength, length);

                                
                            }
                            else
                            {
                                tempData = new byte[length];
                                Array.Copy(tmp, index, tempData, 0, length);
                            }
                            m_spiDataReceived = tempData;
                            // The buffer is parsed right away. Parsing may start the next read.
                            processSPIDataReceived();
                        }

                    }
                }
            }
            m_MTSCRACommon.debugMessage("- processSPIData");
        }

        /// <summary>
        /// Clears both pending flags and drops any partial SPI buffer and frame. After this call
        /// the next extended response is checked only as a new notification.
        /// </summary>
        public void resetStates()
        {
            m_MTSCRACommon.debugMessage("+ resetStates");
            m_spiStatusRequestPending = false;
            m_spiDataRequestPending = false;
            m_spiDataReceived = null;

            m_spiHeadData = null;
            m_spiHeadDataLength = 0;
            m_MTSCRACommon.debugMessage("- resetStates");

        }

        protected void processSPIHeadData(byte[] newData)
        {
            m_MTSCRACommon.debugMessage("+ processSPIHeadData");
            // A null newData adds nothing. It only re-checks how much of the expected frame is
            // still missing, which is how the marker-only case starts its first frame read.
            if (newData != null)
            {

                int newDataLength = newData.Length;
                if (null != m_spiHeadData)
                {
                    int prevLength = m_spiHeadData.Length;
                    byte[] tmpData = new byte[prevLength + newDataLength];
                    Array.Copy(m_spiHeadData, 0, tmpData, 0, prevLength);
                    Array.Copy(newData, 0, tmpData, prevLength, newDataLength);
                    m_spiHeadData = tmpData;
                }
                else
                {
                    m_spiHeadData = new byte[newDataLength];
                    Array.Copy(newData, 0, m_spiHeadData, 0, newDataLength);
                }
            }

            if (m_spiHeadDataLength > 0)
            {
                int requestLength = m_spiHeadDataLength;
                if (null != m_spiHeadData)
                {
                    // The shortfall is the expected length minus the bytes held. For an expected
                    // 300 with 120 held, 180 more bytes are requested.
                    requestLength = requestLength - m_spiHeadData.Length;
                }

                if (requestLength > 0)
                {
                    requestSPIData(requestLength);
                }
                else
                {
                    // A shortfall of zero or less counts as complete. Any extra bytes beyond the
                    // expected length stay in the frame that is handed on.
                    int length = m_spiHeadData.Length;
                    if (length > 1)
                    {
                        // Only a frame whose first byte is 0x02 is delivered. That byte is
                        // stripped, and the rest is passed both as card data and as UTF-8 text.
                        if (m_spiHeadData[0] == 0x02)//Card Data
                        {
                            byte[] data = new byte[length - 1];
                            Array.Copy(m_spiHeadData, 1, data, 0, length - 1);

                            MTSCRAASCCardData cardData = new MTSCRAASCCardData();
                            cardData.setData(data);
                            string TagString = System.Text.Encoding.UTF8.GetString(data); 

                            m_MTSCRAHelper.OnDataReceivedSPI(cardData, TagString);
                            
                        }
                    }


                    // Reset whether or not the frame was delivered, so the next read starts
                    // scanning for a new 0x01 marker.
                    m_spiHeadData = null;
                    m_spiHeadDataLength = 0;
                }
            }

            m_MTSCRACommon.debugMessage("- processSPIHeadData");
        }

        protected void processSPIDataReceived()
        {
            m_MTSCRACommon.debugMessage("+ processSPIDataReceived");
            if (null != m_spiDataReceived)
            {

                // Once a frame length is known, the whole buffer is frame content, with no marker
                // scan, and the buffer is emptied after handing it over.
                if (m_spiHeadDataLength > 0)
                {
                    processSPIHeadData(m_spiDataReceived);
                    m_spiDataReceived = null;

                }
                else
                {
                    // Scans for the frame start. 0xFF bytes are skipped as padding. The null check
                    // ends the loop once a branch has consumed or discarded the buffer.
                    for (int i = 0; null != m_spiDataReceived && i < m_spiDataReceived.Length; i++)
                    {
                        if (m_spiDataReceived[i] != 0xFF)
                        {
                            if (m_spiDataReceived[i] == 0x01)//Wait for more data
                            {

                                i++;
                                // The marker must be followed by two length bytes. If they have
                                // not arrived, the buffer is kept and 5 more bytes are requested,
                                // so the next reply is appended behind the marker.
                                if ((i + 1) < m_spiDataReceived.Length)
                                {
                                    byte dataLenNum1 = m_spiDataReceived[i++];
                                    byte dataLenNum2 = m_spiDataReceived[i++];

                                    // The length is big-endian. For bytes 0x01 then 0x2C it is 256
                                    // + 44 = 300.
                                    m_spiHeadDataLength = ((dataLenNum1 << 8) + dataLenNum2);
                                    int remainingDataLength = m_spiDataReceived.Length - i;

                                    // Bytes after the length bytes already belong to the frame and
                                    // become its first chunk. If there are none,
                                    // processSPIHeadData(null) requests the whole frame.
                                    if (remainingDataLength > 0)
                                    {
                                        byte[] data = new byte[remainingDataLength];
                                        Array.Copy(m_spiDataReceived, i, data, 0, remainingDataLength);
                                        m_spiDataReceived = null;
                                        processSPIHeadData(data);
                                    }
                                    else
                                    {
                                        m_spiDataReceived = null;
                                        processSPIHeadData(null);
                                    }                                    
                                    
                                }
                                else
                                {
                                    requestSPIData(5);
                                }

                            }
                            else
                            {
                                // Any other byte is unexpected at this point. The buffer is
                                // dropped and a fresh 5-byte read is requested.
                                m_spiDataReceived = null;
                                requestSPIData(5);
                            }
                        }
                    }
                }
            }
            m_MTSCRACommon.debugMessage("- processSPIDataReceived");
        }

        protected void requestSPIData(int length)
        {
            m_MTSCRACommon.debugMessage("+ requestSPIData");
            // The read is not sent inline. It runs on a pool task after a 50 ms delay and is not
            // awaited, so this method returns at once, and the send happens after the current
            // handler has finished.
            Task.Factory.StartNew(async param =>
            {
                await Task.Delay(50);
                writeSPIData(length);
            }, length); 

            m_MTSCRACommon.debugMessage("- requestSPIData");
        }

        protected void writeSPIData(int len) 
        {
            m_MTSCRACommon.debugMessage("+ writeSPIData");
            if (null != m_MTSCRA)
            {
                // Zero or negative lengths, or a missing device, send nothing, and the pending
                // flag stays unchanged.
                if (len > 0)
                {
                    string cmd = "0500";
                    // The length field counts a leading 00 byte plus len filler bytes. For len 5
                    // that is 6, and the command is "0500" + length + "00" + ten 'F' characters.
                    string length = getTwoBytesLengthString(len + 1);
                    string data = "00" + new string('F', len * 2);
                    // Set before sending, so that the reply to this command is routed to
                    // processSPIData.
                    m_spiDataRequestPending = true;
                    string reqData = cmd + length + data;
                                   
                   m_MTSCRA.sendExtendedCommand(reqData);
                }
            }
            m_MTSCRACommon.debugMessage("- writeSPIData");
        }

        protected string getTwoBytesLengthString(int length)
        {
            byte[] result = new byte[2];
            // Splits the value big-endian into two bytes. For 300, the low byte is 300 % 256 = 44
            // (0x2C) and the high byte is 300 >> 8 = 1.
            result[1] = (byte)(length % 256 & 0xFF);   // Low byte
            result[0] = (byte)((length >> 8) % 256 & 0xFF);

            return MTParser.getHexString(result);
        }

        protected Boolean isSPIDataNofitication(string data)
        {
            // Recognises an SPI notification: at least 6 bytes, starting 0x05 0x00, with bit 0x02
            // of byte 5 set. Any other reply, or text that does not parse, yields false.
            m_MTSCRACommon.debugMessage("+ isSPIDataNofitication");
            Boolean isSPIDataNofitication = false;
            byte[] tmp = MTParser.getByteArrayFromHexString(data);
            if (null != tmp)
            {
                if (tmp.Length >= 6)
                {
                    if ((tmp[0] == 0x05) && (tmp[1] == 0x00))//Command
                    {
                        byte status = tmp[5];
                        if ((status & 0x02) != 0)//0010
                        {
                            isSPIDataNofitication = true;
                        }                        
                    }
                }
            }
            m_MTSCRACommon.debugMessage("- isSPIDataNofitication:" + isSPIDataNofitication.ToString());
            return isSPIDataNofitication;
        }

        /*********************************UART******************************************/
        protected Boolean isUARTDataNofitication(string data)
        {
            // A UART notification is any reply of at least 2 bytes that starts 0x04 0x00. Nothing
            // beyond those two bytes is checked.
            m_MTSCRACommon.debugMessage("+ isUARTDataNofitication");
            Boolean isUARTDataNofitication = false;
            byte[] tmp = MTParser.getByteArrayFromHexString(data);
            if (null != tmp)
            {
                if (tmp.Length >= 2)
                {
                    if ((tmp[0] == 0x04) && (tmp[1] == 0x00))//Command
                    {
                        isUARTDataNofitication = true;
                    }
                }
            }
            m_MTSCRACommon.debugMessage("- isUARTDataNofitication:" + isUARTDataNofitication.ToString());
            return isUARTDataNofitication;
        }

        /// <summary>
        /// Drops the first 3 bytes of the reply and hex-encodes the rest. If that text is longer
        /// than 4 characters, its first 4 are also dropped before the remainder goes to
        /// OnDataReceivedUART. Replies of 3 bytes or fewer are ignored.
        /// </summary>
        protected void processUARTData(string data)
        {
            m_MTSCRACommon.debugMessage("+ processUARTData");
            if (data.Length > 0)
            {
                byte[] tmp;
                tmp = MTParser.getByteArrayFromHexString(data);

                if (null != tmp)
                {
                        int length = tmp.Length - 3;
                        if (length > 0)
                        {

                            byte[] tempData = null;
                            if (null != m_uartDataReceived)
                            {
                                int prevLength = m_uartDataReceived.Length;
                                tempData = new byte[prevLength + length];


                                Array.Copy(m_uartDataReceived, 0, tempData, 0, prevLength);
                                Array.Copy(tmp, 3, tempData, prevLength, length);
                                
                            }
                            else
                            {
                                tempData = new byte[length];
                                Array.Copy(tmp, 3, tempData, 0, length);

                            }
                            m_uartDataReceived = tempData;

                            String TempString = m_MTSCRACommon.byteToHex(tempData);
                            if (TempString.Length > 4)
                            {
                                String finalString = TempString.Substring(4);
                                m_MTSCRAHelper.OnDataReceivedUART(finalString);
                            }
                            else
                            {
                                m_MTSCRAHelper.OnDataReceivedUART(TempString);
                            }
                            // Cleared after every delivery, so each UART reply is reported on its
                            // own and never merged with the next.
                            m_uartDataReceived = null;
                            
                        }
                }
            }
            m_MTSCRACommon.debugMessage("- processUARTData");
        }

        //------------------------------------------------------------------------------------------------------------------
        public void processDeviceExtendedResponse(string data)
        {
            // The order of checks matters. Pending status and pending read replies are claimed
            // first, so a read reply whose bytes happen to look like a notification is not taken
            // for one. Empty input does nothing.
            m_MTSCRACommon.debugMessage("+ processDeviceExtendedResponse");
            if (data.Length > 0)
            {
                if (m_spiStatusRequestPending)
                {
                       processSPIStatus(data);
                }
                else if (m_spiDataRequestPending)
                {
                       processSPIData(data);
                }
                else if (isSPIDataNofitication(data))
                {
                        // A new SPI notification starts the read cycle with a 5-byte request. That
                        // is enough for the 0x01 marker and two length bytes, plus some padding.
                        requestSPIData(5);

                }
                else if (isUARTDataNofitication(data))
                {
                    processUARTData(data);
                }
            }
            m_MTSCRACommon.debugMessage("- processDeviceExtendedResponse");
        }
    }
}
