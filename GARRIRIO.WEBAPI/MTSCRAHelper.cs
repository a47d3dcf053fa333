/*
 * Turns each web request into one exchange with a reader through the MTSCRANET SDK. Every request
 * first opens the named reader, reusing the open one when connection type, device type and ID all
 * match. It then arms one expected response kind, fires the request and blocks until the matching
 * SDK event arrives or WaitTime runs out. All SDK events flow into setResponse, which keeps only
 * the kind being waited for. m_ResponseEvent is both the signal and the lock guarding
 * m_ExpectedResponse and m_Response, and only one wait can be armed at once.
 */
using MTSCRACommon;

namespace GARRIRIO.WEBAPI
{
    using FENLAFEN;
    using MTSCRANET;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Drives the reader through its SDK: opens the requested reader, sends it the request and waits for its answer.
    /// </summary>
    public class MTSCRAHelper
    {
        /// <summary>
        /// Response kinds a waiter can ask for; each SDK event is tagged with one of them before it
        /// reaches setResponse.
        /// </summary>
        private const string CARD_DATA = "CardData";
        private const string DEVICE_RESPONSE = "DeviceResponse";
        private const string DEVICE_EXTENDED_RESPONSE = "DeviceExtendedResponse";
        private const string EMV_MESSAGE = "EMVMessage";

        /// <summary>
        /// The SDK object; m_MTSCRASPIUART is built around it and this helper, receives every
        /// extended response, and is reset on release.
        /// </summary>
        private MTSCRANET.MTSCRA m_MTSCRA;
        private MTSCRASPIUART m_MTSCRASPIUART;
        private MTSCRACommon m_MTSCRACommon = new MTSCRACommon();

        private string m_OpenDevice;
        /// <summary>
        /// The response kind the current waiter wants, or null when nobody waits; guarded by
        /// m_ResponseEvent.
        /// </summary>
        private string m_ExpectedResponse;
        private object m_Response;
        /// <summary>
        /// Starts unsignaled; waitForResponse resets it before each request, and setResponse sets
        /// it on the first match.
        /// </summary>
        private ManualResetEvent m_ResponseEvent = new ManualResetEvent(false);

        public MTSCRAHelper()
        {
            m_MTSCRA = new MTSCRANET.MTSCRA();
            m_MTSCRASPIUART = new MTSCRASPIUART(m_MTSCRA, this);

            // Card data is stored as it comes, while the hex strings of plain and extended
            // responses are wrapped in MTSCRADeviceResponseData.
            m_MTSCRA.OnDataReceived += cardData => setResponse(CARD_DATA, cardData);
            m_MTSCRA.OnDeviceResponse += data => setResponse(DEVICE_RESPONSE, new MTSCRADeviceResponseData { Data = data });
            m_MTSCRA.OnDeviceExtendedResponse += OnDeviceExtendedResponse;
            // EMV messages keep their type, and their bytes are turned into hex so they serialize
            // as strings.
            m_MTSCRA.OnEMVMessage += (messageType, data) => setResponse(EMV_MESSAGE, new MTSCRASmartCardResponseData { MessageType = messageType, Data = m_MTSCRACommon.byteToHex(data) });
        }

        /*********************************Reader events******************************************/

        private void OnDeviceExtendedResponse(string data)
        {
            m_MTSCRACommon.debugMessage("MTSCRAHelper:OnDeviceExtendedResponse:" + data);
            setResponse(DEVICE_EXTENDED_RESPONSE, new MTSCRADeviceResponseData { Data = data });
            // The same string both answers an extended-command wait and goes to the SPI/UART
            // handler.
            m_MTSCRASPIUART.processDeviceExtendedResponse(data);
        }

        public void OnDataReceivedSPI(MTSCRAASCCardData cardData, string TagString)
        {
            m_MTSCRACommon.debugMessage("MTSCRAHelper:OnDataReceivedSPI:" + TagString);
            setResponse(CARD_DATA, cardData);
        }

        public void OnDataReceivedUART(string data)
        {
            m_MTSCRACommon.debugMessage("MTSCRAHelper:OnDataReceivedUART:" + data);
            MTSCRAASCCardData cardData = new MTSCRAASCCardData();
            // UART card data arrives as hex and is turned into bytes, so it reaches waiters as the
            // same MTSCRAASCCardData type as other card data.
            cardData.setData(MTParser.getByteArrayFromHexString(data));
            setResponse(CARD_DATA, cardData);
        }

        private void setResponse(string responseType, object response)
        {
            lock (m_ResponseEvent)
            {
                // Events of another kind, or events arriving when nobody waits, are dropped.
                // Clearing m_ExpectedResponse makes the first match win: two card-data events
                // during one swipe wait keep only the first.
                if (responseType == m_ExpectedResponse)
                {
                    m_Response = response;
                    m_ExpectedResponse = null;
                    m_ResponseEvent.Set();
                }
            }
        }

        // Sends the request to the reader and waits up to WaitTime seconds for its answer.
        private object waitForResponse(string responseType, int WaitTime, Action request)
        {
            lock (m_ResponseEvent)
            {
                // Armed before the request is sent, so a reply that arrives while request() is
                // still running is not missed.
                m_ExpectedResponse = responseType;
                m_Response = null;
                m_ResponseEvent.Reset();
            }
            // A null request, as from RequestCardSwipe, only waits for an event.
            if (request != null)
            {
                request();
            }
            // WaitTime is in seconds, so 30 waits half a minute; with 0 the wait returns at once
            // unless the event is already set.
            if (!m_ResponseEvent.WaitOne(TimeSpan.FromSeconds(WaitTime)))
            {
                lock (m_ResponseEvent)
                {
                    // Disarmed so that a late reply is dropped.
                    m_ExpectedResponse = null;
                }
                m_MTSCRACommon.debugMessage("MTSCRAHelper:waitForResponse:Timeout:" + responseType);
                throw new MTSCRACommon.MTSCRAFaultException("The device did not respond within WaitTime", new FaultCode(Convert.ToString(101)));
            }
            // Read without the lock: once the event is set, m_ExpectedResponse is null and only
            // the next waitForResponse changes m_Response.
            return m_Response;
        }

        private void openDevice(string DeviceID, MTConnectionType ConnectionType, MTDeviceType DeviceType)
        {
            // Key of the open reader, such as BLE/SCRA/1234; a match with a live connection skips
            // reopening.
            string device = ConnectionType + "/" + DeviceType + "/" + DeviceID;
            if (m_MTSCRA.isDeviceConnected() && device == m_OpenDevice)
            {
                return;
            }
            // Any other open reader is closed first, so at most one is open at a time.
            ReleaseDevice();
            m_MTSCRA.setConnectionType(ConnectionType);
            m_MTSCRA.setDeviceType(DeviceType);
            m_MTSCRA.setAddress(DeviceID);
            if (!m_MTSCRA.openDevice())
            {
                m_MTSCRACommon.debugMessage("MTSCRAHelper:openDevice:Not found:" + device);
                throw new MTSCRACommon.MTSCRAFaultException("Device not found: " + DeviceID, new FaultCode(Convert.ToString(101)));
            }
            // Stored only after a successful open, so after a failed open m_OpenDevice stays null
            // from ReleaseDevice.
            m_OpenDevice = device;
        }

        /*****************************************Requests********************************************************/

        public void ReleaseDevice()
        {
            m_MTSCRACommon.debugMessage("MTSCRAHelper:ReleaseDevice");
            m_MTSCRA.closeDevice();
            m_MTSCRASPIUART.resetStates();
            // With m_OpenDevice null, the next request always reopens the reader.
            m_OpenDevice = null;
        }

        public RequestDeviceListResponse RequestDeviceList(RequestDeviceListRequest RequestDeviceListRequest)
        {
            RequestDeviceListResponse Response = new RequestDeviceListResponse();
            // Each ID becomes a pair whose value is the requested connection type's name, such as
            // (ID, "BLE").
            Response.DeviceList = m_MTSCRA.getDeviceList(RequestDeviceListRequest.ConnectionType)
                .Select(DeviceID => new KeyValuePair<string, string>(DeviceID, RequestDeviceListRequest.ConnectionType.ToString())).ToArray();
            return Response;
        }

        public RequestCardSwipeResponse RequestCardSwipe(RequestCardSwipeRequest RequestCardSwipeRequest)
        {
            openDevice(RequestCardSwipeRequest.DeviceID, RequestCardSwipeRequest.ConnectionType, RequestCardSwipeRequest.DeviceType);
            // No command is sent: the wait is for the next card-data event, whether it comes from
            // the SDK or from the SPI or UART path.
            MTSCRAASCCardData cardData = (MTSCRAASCCardData)waitForResponse(CARD_DATA, RequestCardSwipeRequest.WaitTime, null);

            // string.Join writes null fields as empty, so a missing Track3 with separator | gives
            // T1|T2||PAN and so on.
            string[] fields = { cardData.Track1, cardData.Track2, cardData.Track3, cardData.PAN, cardData.Name, cardData.ExpDate, cardData.ServiceCode };
            RequestCardSwipeResponse Response = new RequestCardSwipeResponse();
            Response.CardSwipeOutput = new MTSCRACardData
            {
                Track1 = cardData.Track1,
                Track2 = cardData.Track2,
                Track3 = cardData.Track3,
                PAN = cardData.PAN,
                Name = cardData.Name,
                ExpDate = cardData.ExpDate,
                ServiceCode = cardData.ServiceCode,
                FieldSeparatedData = string.Join(RequestCardSwipeRequest.FieldSeparator, fields)
            };
            return Response;
        }

        public RequestSendCommandResponse RequestSendCommand(RequestSendCommandRequest RequestSendCommandRequest, bool WaitForResponse)
        {
            RequestSendCommandResponse Response = new RequestSendCommandResponse();
            Response.ResponseOutput = sendCommand(RequestSendCommandRequest, WaitForResponse, DEVICE_RESPONSE,
                () => m_MTSCRA.sendCommandToDevice(RequestSendCommandRequest.Command));
            return Response;
        }

        public RequestSendExtendedCommandResponse RequestSendExtendedCommand(RequestSendExtendedCommandRequest RequestSendExtendedCommandRequest, bool WaitForResponse)
        {
            RequestSendExtendedCommandResponse Response = new RequestSendExtendedCommandResponse();
            Response.ResponseOutput = sendCommand(RequestSendExtendedCommandRequest, WaitForResponse, DEVICE_EXTENDED_RESPONSE,
                () => m_MTSCRA.sendExtendedCommand(RequestSendExtendedCommandRequest.Command));
            return Response;
        }

        private MTSCRADeviceResponseData sendCommand(RequestSendCommandRequest RequestSendCommandRequest, bool WaitForResponse, string responseType, Action send)
        {
            openDevice(RequestSendCommandRequest.DeviceID, RequestSendCommandRequest.ConnectionType, RequestSendCommandRequest.DeviceType);
            // Without a wait, the command is only sent and ResponseOutput stays null.
            if (!WaitForResponse)
            {
                send();
                return null;
            }
            // The same path serves both command kinds; responseType picks which event answers.
            return (MTSCRADeviceResponseData)waitForResponse(responseType, RequestSendCommandRequest.WaitTime, send);
        }

        public RequestSmartCardResponse RequestSmartCard(RequestSmartCardRequest RequestSmartCardRequest)
        {
            openDevice(RequestSmartCardRequest.DeviceID, RequestSmartCardRequest.ConnectionType, RequestSmartCardRequest.DeviceType);
            // The amount and cash back become 6-byte BCD and the currency code becomes raw bytes,
            // all prepared before the wait so the request lambda only sends.
            byte[] amount = getEMVAmount(RequestSmartCardRequest.Amount);
            byte[] cashBack = getEMVAmount(RequestSmartCardRequest.CashBack);
            byte[] currencyCode = getBytes(RequestSmartCardRequest.CurrencyCode);

            RequestSmartCardResponse Response = new RequestSmartCardResponse();
            // WaitTime serves both as the value passed to startTransaction, as a byte, and as the
            // wait here; the answer is the first EMV message of any type.
            Response.ResponseOutput = (MTSCRASmartCardResponseData)waitForResponse(EMV_MESSAGE, RequestSmartCardRequest.WaitTime,
                () => m_MTSCRA.startTransaction((byte)RequestSmartCardRequest.WaitTime, RequestSmartCardRequest.CardType, RequestSmartCardRequest.Options,
                    amount, RequestSmartCardRequest.TransactionType, cashBack, currencyCode, RequestSmartCardRequest.ReportOptions));
            return Response;
        }

        public RequestUserSelectionResponse RequestUserSelection(RequestUserSelectionRequest RequestUserSelectionRequest)
        {
            openDevice(RequestUserSelectionRequest.DeviceID, RequestUserSelectionRequest.ConnectionType, RequestUserSelectionRequest.DeviceType);
            RequestUserSelectionResponse Response = new RequestUserSelectionResponse();
            // Sends the user's choice back; the answer is the next EMV message.
            Response.ResponseOutput = (MTSCRASmartCardResponseData)waitForResponse(EMV_MESSAGE, RequestUserSelectionRequest.WaitTime,
                () => m_MTSCRA.setUserSelectionResult((byte)RequestUserSelectionRequest.Status, (byte)RequestUserSelectionRequest.Selection));
            return Response;
        }

        public RequestSendAcquirerResponseResponse RequestSendAcquirerResponse(RequestSendAcquirerResponseRequest RequestSendAcquirerResponseRequest)
        {
            openDevice(RequestSendAcquirerResponseRequest.DeviceID, RequestSendAcquirerResponseRequest.ConnectionType, RequestSendAcquirerResponseRequest.DeviceType);
            MTAcquireResponseCodeManager AcquireResponseCodeManager = new MTAcquireResponseCodeManager();
            // The ARPC is built before the wait so the request only hands it to the reader; empty
            // issuer fields reach it as null through getBytes.
            byte[] arpc = AcquireResponseCodeManager.ConstructARPCFromIssuerRespData(null,
                Encoding.ASCII.GetBytes(RequestSendAcquirerResponseRequest.DeviceSerialNumber), true,
                RequestSendAcquirerResponseRequest.ApprovalStatus,
                getBytes(RequestSendAcquirerResponseRequest.IssuerAuthenticationData),
                getBytes(RequestSendAcquirerResponseRequest.IssuerScriptTemplate1),
                getBytes(RequestSendAcquirerResponseRequest.IssuerScriptTemplate2));

            RequestSendAcquirerResponseResponse Response = new RequestSendAcquirerResponseResponse();
            Response.ResponseOutput = (MTSCRASmartCardResponseData)waitForResponse(EMV_MESSAGE, RequestSendAcquirerResponseRequest.WaitTime,
                () => m_MTSCRA.setAcquirerResponse(arpc));
            return Response;
        }

        // An EMV amount: 12 BCD digits, in minor units
        private byte[] getEMVAmount(decimal? amount)
        {
            // 12.34 gives 1234, then 000000001234, then the bytes 00 00 00 00 12 34. Null counts
            // as 0, and Round uses banker's rounding, so 0.125 gives 12.
            return MTParser.getByteArrayFromHexString(decimal.Round((amount ?? 0) * 100).ToString("000000000000"));
        }

        private byte[] getBytes(string hex)
        {
            // Null or empty input maps to null, so optional fields stay absent.
            return string.IsNullOrEmpty(hex) ? null : MTParser.getByteArrayFromHexString(hex);
        }
    }
}
