/*
 * Data contracts the helper returns to web clients; only DataMember properties are serialized.
 */
using System.Runtime.Serialization;

namespace MTSCRACommon
{
    [DataContract]
    public class MTSCRACardData
    {
        /// <summary>
        /// Copied unchanged from the SDK's card data, like the other track and card fields.
        /// </summary>
        [DataMember]
        public string Track1 { get; set; }

        [DataMember]
        public string Track2 { get; set; }

        [DataMember]
        public string Track3 { get; set; }

        [DataMember]
        public string PAN { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ExpDate { get; set; }

        [DataMember]
        public string ServiceCode { get; set; }

        // The fields above joined by the request's FieldSeparator
        [DataMember]
        public string FieldSeparatedData { get; set; }
    }

    /// <summary>
    /// Wraps both plain and extended command responses.
    /// </summary>
    [DataContract]
    public class MTSCRADeviceResponseData
    {
        // The reader's response as hex
        [DataMember]
        public string Data { get; set; }
    }

    /// <summary>
    /// Filled from the SDK's EMV message event, whose bytes are stored as hex by byteToHex.
    /// </summary>
    [DataContract]
    public class MTSCRASmartCardResponseData
    {
        // UserSelectionRequest, ARQC or TransactionResult
        [DataMember]
        public string MessageType { get; set; }

        // The message as hex
        [DataMember]
        public string Data { get; set; }
    }
}
