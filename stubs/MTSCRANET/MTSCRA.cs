// Stand-in for the card reader maker's MTSCRANET SDK and the reader behind it: neither can be had here.
// Readers are files: <app setting MTSCRA_DEVICE_FOLDER>/<MTConnectionType>/<DeviceID>. Line 1 of a file is the card now
// at that reader (its ASCII track data, %B...?;...?), line 2 the labels of its chip applications separated by '|'.
// Writing the file of an open reader swipes that card. Commands are answered with their own bytes; EMV transactions are
// computed from the card and the transaction's inputs.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FENLAFEN;
using NSFenveTix;

namespace MTSCRANET
{
    /// <summary>
    /// Simulates a reader from a file: after setConnectionType, setDeviceType and setAddress,
    /// openDevice binds the file and a timer checks its write time every 100 ms, and a change with
    /// a non-empty first line delivers that card as framed bytes for later SPI reads through
    /// sendExtendedCommand, as a hex UART message, or through OnDataReceived for other device
    /// types. startTransaction packs the amount, cash back, currency and transaction type into TLV,
    /// then asks for a choice among several application labels or sends an ARQC at once.
    /// setUserSelectionResult and setAcquirerResponse act only while m_Applications or m_ARQCSent
    /// mark that step pending, and tag 8A equal to "00" approves.
    /// </summary>
    public class MTSCRA
    {
        public event Action<MTSCRAASCCardData> OnDataReceived;
        public event Action<string> OnDeviceResponse;
        public event Action<string> OnDeviceExtendedResponse;
        // UserSelectionRequest (the labels, each ended by 00), ARQC or TransactionResult (TLV, after a 2-byte length)
        public event Action<string, byte[]> OnEMVMessage;

        private const byte TRANSACTION_APPROVED = 0x00;
        private const byte TRANSACTION_DECLINED = 0x01;
        private const byte TRANSACTION_CANCELLED = 0x02;

        private MTConnectionType m_ConnectionType;
        private MTDeviceType m_DeviceType;
        private string m_Address;
        private string m_DevicePath;
        private DateTime m_LastWriteTime;
        private Timer m_Watcher;

        private byte[] m_SPIData = new byte[0];
        private int m_SPIIndex;

        private MTSCRAASCCardData m_Card;
        private byte[] m_TransactionData;
        private string[] m_Applications;
        private bool m_ARQCSent;

        private static string getFolder(MTConnectionType connectionType)
        {
            string folder = ConfigurationManager.AppSettings["MTSCRA_DEVICE_FOLDER"] ?? "";
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder, connectionType.ToString());
        }

        public string[] getDeviceList(MTConnectionType connectionType)
        {
            string folder = getFolder(connectionType);
            if (!Directory.Exists(folder))
                return new string[0];
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name).ToArray();
        }

        public void setConnectionType(MTConnectionType connectionType)
        {
            m_ConnectionType = connectionType;
        }

        public void setDeviceType(MTDeviceType deviceType)
        {
            m_DeviceType = deviceType;
        }

        public void setAddress(string address)
        {
            m_Address = address;
        }

        public bool openDevice()
        {
            closeDevice();
            if (string.IsNullOrEmpty(m_Address))
                return false;
            string path = Path.Combine(getFolder(m_ConnectionType), m_Address);
            if (!File.Exists(path))
                return false;
            m_DevicePath = path;
            m_LastWriteTime = File.GetLastWriteTimeUtc(path);
            m_Watcher = new Timer(watchDevice, path, 100, 100);
            return true;
        }

        public void closeDevice()
        {
            if (m_Watcher != null)
                m_Watcher.Dispose();
            m_Watcher = null;
            m_DevicePath = null;
            m_SPIData = new byte[0];
            m_Applications = null;
            m_ARQCSent = false;
        }

        public bool isDeviceConnected()
        {
            return m_DevicePath != null;
        }

        public void sendCommandToDevice(string command)
        {
            if (m_DevicePath != null && OnDeviceResponse != null)
                OnDeviceResponse(command);
        }

        public int sendExtendedCommand(string command)
        {
            byte[] data = MTParser.getByteArrayFromHexString(command);
            if (m_DevicePath == null || data == null)
                return 1;
            string response = command;
            if (m_DeviceType == MTDeviceType.SPI && data.Length > 5 && data[0] == 0x05 && data[1] == 0x00)
            {
                // An SPI read: as many bytes of the reader's SPI buffer as were clocked out, 0xFF once it is empty
                int length = data.Length - 5;
                byte[] read = Enumerable.Range(m_SPIIndex, length).Select(i => i < m_SPIData.Length ? m_SPIData[i] : (byte)0xFF).ToArray();
                m_SPIIndex += length;
                response = "0000" + getLengthHex(length) + MTParser.getHexString(read);
            }
            if (OnDeviceExtendedResponse != null)
                OnDeviceExtendedResponse(response);
            return 0;
        }

        public void startTransaction(byte timeLimit, byte cardType, byte option, byte[] amount, byte transactionType, byte[] cashBack, byte[] currencyCode, byte reportingOption)
        {
            string[] card = readCard();
            if (m_DevicePath == null || card[0].Length == 0)
                return; // no card at the reader: it sends nothing
            m_Card = new MTSCRAASCCardData();
            m_Card.setData(Encoding.ASCII.GetBytes(card[0]));
            m_TransactionData = getTLV("9F02", amount).Concat(getTLV("9F03", cashBack)).Concat(getTLV("5F2A", currencyCode)).Concat(getTLV("9C", new byte[] { transactionType })).ToArray();
            string[] applications = card.Length > 1 ? card[1].Split('|') : new string[0];
            if (applications.Length > 1)
            {
                m_Applications = applications;
                sendEMVMessage("UserSelectionRequest", Encoding.ASCII.GetBytes(string.Concat(applications.Select(label => label + "\0"))));
            }
            else
            {
                sendARQC(applications.FirstOrDefault() ?? "");
            }
        }

        public void setUserSelectionResult(byte status, byte selection)
        {
            string[] applications = m_Applications;
            if (applications == null)
                return; // no selection asked for
            m_Applications = null;
            if (status != 0)
                sendTransactionResult(TRANSACTION_CANCELLED);
            else
                sendARQC(applications[selection]);
        }

        public void setAcquirerResponse(byte[] response)
        {
            if (!m_ARQCSent)
                return;
            m_ARQCSent = false;
            byte[] responseCode = new FenveTix(response, true).getValueForTag("8A");
            bool approved = responseCode != null && Encoding.ASCII.GetString(responseCode) == "00";
            sendTransactionResult(approved ? TRANSACTION_APPROVED : TRANSACTION_DECLINED);
        }

        private void watchDevice(object state)
        {
            string path = (string)state;
            DateTime lastWriteTime = File.GetLastWriteTimeUtc(path);
            if (path != m_DevicePath || lastWriteTime == m_LastWriteTime)
                return;
            string card = readCard()[0];
            if (card.Length == 0)
                return; // still being written
            m_LastWriteTime = lastWriteTime;
            swipeCard(Encoding.ASCII.GetBytes(card));
        }

        private void swipeCard(byte[] card)
        {
            if (m_DeviceType == MTDeviceType.SPI)
            {
                if (m_SPIIndex < m_SPIData.Length)
                    return; // still handing over the last card
                // The card data waits in the SPI buffer (01, its length, 02, the data) and the reader notifies that it has data
                m_SPIData = new byte[] { 0x01 }.Concat(getLengthHeader(new byte[] { 0x02 }.Concat(card).ToArray())).ToArray();
                m_SPIIndex = 0;
                if (OnDeviceExtendedResponse != null)
                    OnDeviceExtendedResponse("050000020002");
            }
            else if (m_DeviceType == MTDeviceType.UART)
            {
                if (OnDeviceExtendedResponse != null)
                    OnDeviceExtendedResponse("040000" + getLengthHex(card.Length) + MTParser.getHexString(card));
            }
            else
            {
                MTSCRAASCCardData cardData = new MTSCRAASCCardData();
                cardData.setData(card);
                if (OnDataReceived != null)
                    OnDataReceived(cardData);
            }
        }

        private string[] readCard()
        {
            string[] lines = m_DevicePath != null ? File.ReadAllLines(m_DevicePath) : new string[0];
            return lines.Length > 0 ? lines : new string[] { "" };
        }

        private void sendARQC(string applicationLabel)
        {
            string pan = m_Card.PAN.Length % 2 == 0 ? m_Card.PAN : m_Card.PAN + "F";
            byte[] arqc = getTLV("70", m_TransactionData
                .Concat(getTLV("5A", MTParser.getByteArrayFromHexString(pan)))
                .Concat(getTLV("50", Encoding.ASCII.GetBytes(applicationLabel)))
                .Concat(getTLV("DFDF25", Encoding.ASCII.GetBytes(m_Address))).ToArray());
            m_ARQCSent = true;
            sendEMVMessage("ARQC", getLengthHeader(arqc));
        }

        private void sendTransactionResult(byte status)
        {
            sendEMVMessage("TransactionResult", getLengthHeader(getTLV("DFDF1A", new byte[] { status })));
        }

        private void sendEMVMessage(string messageType, byte[] data)
        {
            if (OnEMVMessage != null)
                OnEMVMessage(messageType, data);
        }

        private static byte[] getTLV(string tag, byte[] value)
        {
            value = value ?? new byte[0];
            byte[] length = value.Length < 0x80 ? new byte[] { (byte)value.Length } : new byte[] { 0x81, (byte)value.Length };
            return MTParser.getByteArrayFromHexString(tag).Concat(length).Concat(value).ToArray();
        }

        private static byte[] getLengthHeader(byte[] data)
        {
            return MTParser.getByteArrayFromHexString(getLengthHex(data.Length)).Concat(data).ToArray();
        }

        private static string getLengthHex(int length)
        {
            return length.ToString("X4");
        }
    }
}
