/*
 * Defines the request and response contracts for the BLL methods, one pair per request method,
 * plus MTSCRAException, the detail object carried in faults. Every class is marked [DataContract]
 * and every property [DataMember], so DataContractSerializer, and JSON serializers that honour
 * these attributes, handle exactly the marked properties. Each request and response also carries a
 * string key/value array for extra data. The extended-command pair take all their members from the
 * plain send-command pair.
 */
using FENLAFEN;
using MTSCRACommon;

using System.Collections.Generic;
using System.Runtime.Serialization;

namespace GARRIRIO.WEBAPI
{

    /// <summary>
    /// BLL does not read these fields; the whole object goes to the helper, so the string-encoded
    /// authentication data and script templates are interpreted there.
    /// </summary>
    [DataContract]
    public class RequestSendAcquirerResponseRequest
    {
        [DataMember]
        public string DeviceID
        {
            get;
            set;
        }

        [DataMember]
        public MTConnectionType ConnectionType
        {
            get;
            set;
        }

        [DataMember]
        public MTDeviceType DeviceType
        {
            get;
            set;
        }

        [DataMember]
        public int WaitTime
        {
            get;
            set;
        }       

        [DataMember]
        public string IssuerAuthenticationData
        {
            get;
            set;
        }

        [DataMember]
        public string IssuerScriptTemplate1
        {
            get;
            set;
        }

        [DataMember]
        public string IssuerScriptTemplate2
        {
            get;
            set;
        }

        [DataMember]
        public string DeviceSerialNumber
        {
            get;
            set;
        }

        [DataMember]
        public byte ApprovalStatus
        {
            get;
            set;
        }

        /// <summary>
        /// Open-ended extra inputs as string pairs; because this is an array rather than a
        /// dictionary, duplicate keys are possible and their order is preserved.
        /// </summary>
        [DataMember]
        public KeyValuePair<string, string>[] AdditionalRequestData
        {
            get;
            set;
        }
    }

    [DataContract]
    public class RequestSendAcquirerResponseResponse
    {
        [DataMember]
        public MTSCRASmartCardResponseData ResponseOutput
        {
            get;
            set;
        }

        [DataMember]
        public KeyValuePair<string, string>[] AdditionalOutputData
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Adds no members, so its serialized shape matches RequestSendCommandRequest, and an instance
    /// can be passed wherever the base type is expected.
    /// </summary>
    [DataContract]
    public class RequestSendExtendedCommandRequest : RequestSendCommandRequest
    {        
    }

    /// <summary>
    /// Its ResponseOutput is the inherited MTSCRADeviceResponseData, whereas the smart-card,
    /// user-selection and acquirer-response replies use MTSCRASmartCardResponseData.
    /// </summary>
    [DataContract]
    public class RequestSendExtendedCommandResponse : RequestSendCommandResponse
    {
       
    }

    [DataContract]
    public class RequestDeviceListRequest
    {       
        [DataMember]
        public MTConnectionType ConnectionType
        {
            get;
            set;
        }
        
        [DataMember]
        public int WaitTime
        {
            get;
            set;
        }        

        [DataMember]
        public KeyValuePair<string, string>[] AdditionalRequestData
        {
            get;
            set;
        }
    }

    [DataContract]
    public class RequestDeviceListResponse
    {
        /// <summary>
        /// Each device is one string pair; as with the other pair arrays, duplicates are allowed
        /// and order is kept.
        /// </summary>
        [DataMember]
        public KeyValuePair<string, string>[] DeviceList
        {
            get;
            set;
        }

        [DataMember]
        public KeyValuePair<string, string>[] AdditionalOutputData
        {
            get;
            set;
        }
    }

    [DataContract]
    public class RequestUserSelectionRequest
    {
        [DataMember]
        public string DeviceID
        {
            get;
            set;
        }

        [DataMember]
        public MTConnectionType ConnectionType
        {
            get;
            set;
        }

        [DataMember]
        public MTDeviceType DeviceType
        {
            get;
            set;
        }

        [DataMember]
        public int WaitTime
        {
            get;
            set;
        }

        /// <summary>
        /// Plain ints with no range check in this layer; BLL forwards them unchanged.
        /// </summary>
        [DataMember]
        public int Status
        {
            get;
            set;
        }

        [DataMember]
        public int Selection
        {
            get;
            set;
        }

        [DataMember]
        public KeyValuePair<string, string>[] AdditionalRequestData
        {
            get;
            set;
        }
    }

    [DataContract]
    public class RequestUserSelectionResponse
    {
        [DataMember]
        public MTSCRASmartCardResponseData ResponseOutput
        {
            get;
            set;
        }

        [DataMember]
        public KeyValuePair<string, string>[] AdditionalOutputData
        {
            get;
            set;
        }
    }

    [DataContract]
    public class RequestSmartCardRequest
    {
        [DataMember]
        public string DeviceID
        {
            get;
            set;
        }

        [DataMember]
        public MTConnectionType ConnectionType
        {
            get;
            set;
        }

        [DataMember]
        public MTDeviceType DeviceType
        {
            get;
            set;
        }

        [DataMember]
        public byte TransactionType
        {
            get;
            set;
        }

        [DataMember]
        public int WaitTime
        {
            get;
            set;
        }

        [DataMember]
        public byte CardType
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so a missing amount (null) stays distinct from an explicit zero; the same
        /// holds for CashBack.
        /// </summary>
        [DataMember]
        public decimal? Amount
        {
            get;
            set;
        }

        [DataMember]
        public decimal? CashBack
        {
            get;
            set;
        }

        [DataMember]
        public string CurrencyCode
        {
            get;
            set;
        }

        [DataMember]
        public byte ReportOptions
        {
            get;
            set;
        }

        [DataMember]
        public byte Options
        {
            get;
            set;
        }

        [DataMember]
        public KeyValuePair<string, string>[] AdditionalRequestData
        {
            get;
            set;
        }
    }

    [DataContract]
    public class RequestSmartCardResponse
    {
        [DataMember]
        public MTSCRASmartCardResponseData ResponseOutput
        {
            get;
            set;
        }

        [DataMember]
        public KeyValuePair<string, string>[] AdditionalOutputData
        {
            get;
            set;
        }
    }

    [DataContract]
    public class RequestSendCommandRequest
    {
        [DataMember]
        public string DeviceID
        {
            get;
            set;
        }

        [DataMember]
        public MTConnectionType ConnectionType
        {
            get;
            set;
        }

        [DataMember]
        public MTDeviceType DeviceType
        {
            get;
            set;
        }

        [DataMember]
        public int WaitTime
        {
            get;
            set;
        }

        /// <summary>
        /// A plain string that BLL forwards without parsing.
        /// </summary>
        [DataMember]
        public string Command
        {
            get;
            set;
        }

        [DataMember]
        public KeyValuePair<string, string>[] AdditionalRequestData
        {
            get;
            set;
        }
    }

    [DataContract]
    public class RequestSendCommandResponse
    {
        [DataMember]
        public MTSCRADeviceResponseData ResponseOutput
        {
            get;
            set;
        }

        [DataMember]
        public KeyValuePair<string, string>[] AdditionalOutputData
        {
            get;
            set;
        }


    }

    [DataContract]
    public class RequestCardSwipeRequest
    {
        [DataMember]
        public string DeviceID
        {
            get;
            set;
        }

        [DataMember]
        public MTDeviceType DeviceType
        {
            get;
            set;
        }

        [DataMember]
        public MTConnectionType ConnectionType
        {
            get;
            set;
        }

        [DataMember]
        public int WaitTime
        {
            get;
            set;
        }

        [DataMember]
        public string FieldSeparator
        {
            get;
            set;
        }

        [DataMember]
        public KeyValuePair<string, string>[] AdditionalRequestData
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Unlike the other responses, the result sits in CardSwipeOutput of type MTSCRACardData
    /// instead of a ResponseOutput property.
    /// </summary>
    [DataContract]
    public class RequestCardSwipeResponse
    {
        [DataMember]
        public MTSCRACardData CardSwipeOutput
        {
            get;
            set;
        }

        [DataMember]
        public KeyValuePair<string, string>[] AdditionalOutputData
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Not an Exception subclass: it is the serializable detail of
    /// FaultException&lt;MTSCRAException&gt;. BLL fills both members only when translating an
    /// MTSCRAFaultException; in every other fault both stay null.
    /// </summary>
    [DataContract]
    public class MTSCRAException
    {
        /// <summary>
        /// Held as a string and copied unchanged from the helper's fault; this class neither parses
        /// nor checks its format.
        /// </summary>
        [DataMember]
        public string TransactionUTCTimestamp
        {
            get;
            set;
        }

        [DataMember]
        public KeyValuePair<string, string>[] AdditionalData
        {
            get;
            set;
        }
    }

}
