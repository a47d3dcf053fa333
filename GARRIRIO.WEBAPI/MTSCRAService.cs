/*
 * Defines the WCF service contract for card-reader operations and implements it by passing
 * requests to a BLL instance. Each implemented operation logs its name, checks for a null request
 * and any required field, and calls the matching m_BLL method. Every exception that leaves the try
 * block is rethrown as FaultException<MTSCRAException>, so callers see one fault type.
 * MTSCRACommon.MTSCRAFaultException keeps its message, code, AdditionalData and
 * TransactionUTCTimestamp, and everything else is given fault code 101.
 */
namespace GARRIRIO.WEBAPI
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// Each operation is declared with MTSCRAException as its fault detail, so WCF clients can
    /// catch a typed fault. The Web API controller implements this same interface.
    /// </summary>
    [ServiceContract]
    public interface IMTSCRA
    {   
        [OperationContract]
        [FaultContract(typeof(MTSCRAException))]
        RequestCardSwipeResponse RequestCardSwipe(RequestCardSwipeRequest RequestCardSwipeRequest);
         

        [OperationContract]
        [FaultContract(typeof(MTSCRAException))]
        RequestSendExtendedCommandResponse RequestSendExtendedCommand(RequestSendExtendedCommandRequest RequestSendExtendedCommandRequest);


        [OperationContract]
        [FaultContract(typeof(MTSCRAException))]
        RequestSendCommandResponse RequestSendCommand(RequestSendCommandRequest RequestSendCommandRequest); 
         

        [OperationContract]
        [FaultContract(typeof(MTSCRAException))]
        RequestDeviceListResponse RequestDeviceList(RequestDeviceListRequest RequestDeviceListRequest);


        [OperationContract]
        [FaultContract(typeof(MTSCRAException))]
        RequestSendAcquirerResponseResponse RequestSendAcquirerResponse(RequestSendAcquirerResponseRequest RequestSendAcquirerResponseRequest);


        [OperationContract]
        [FaultContract(typeof(MTSCRAException))]
        RequestSmartCardResponse RequestSmartCard(RequestSmartCardRequest RequestSmartCardRequest);
         

        [OperationContract]
        [FaultContract(typeof(MTSCRAException))]
        RequestUserSelectionResponse RequestUserSelection(RequestUserSelectionRequest RequestUserSelectionRequest);
         

        [OperationContract]
        [FaultContract(typeof(MTSCRAException))]
         void ReleaseDevice();
    }

    /// <summary>
    /// This class implements the service.
    /// </summary>
    public class MTSCRAService : IMTSCRA
    {
        /// <summary>
        /// Every operation is carried out by this object, and the service keeps no other state
        /// apart from its trace helper.
        /// </summary>
        private BLL m_BLL = new BLL(); 
        private MTSCRACommon m_MTSCRACommon = new MTSCRACommon();

        public MTSCRAService()
        {
            m_MTSCRACommon.debugMessage("MTSCRAService");
        }

        /*****************************************Web Methods ********************************************************/

        public RequestCardSwipeResponse RequestCardSwipe(RequestCardSwipeRequest RequestCardSwipeRequest)
        {
            // A null request is rejected with "Invalid Parameter" before BLL is called. Otherwise
            // the response is whatever m_BLL.RequestCardSwipe returns.
            m_MTSCRACommon.debugMessage("MTSCRAService:RequestCardSwipe");
            // Pre-set to an empty response, but every path either reassigns it from BLL or throws.
            RequestCardSwipeResponse Response = new RequestCardSwipeResponse();

            try
            {
                if (null != RequestCardSwipeRequest)
                {                  
                    Response = m_BLL.RequestCardSwipe(RequestCardSwipeRequest);
                }
                else
                {
                    MTSCRAException fault = new MTSCRAException();
                    // This fault is thrown inside the try block, so the catch for FaultException
                    // below catches it and throws a new one. The message and code 101 survive, but
                    // the fault detail is replaced.
                    throw new FaultException<MTSCRAException>(fault, "Invalid Parameter", new FaultCode(Convert.ToString(101)));
                }
            }                
            catch (MTSCRACommon.MTSCRAFaultException e)
            {
                // This exception type is checked first, so its own code, AdditionalData and
                // TransactionUTCTimestamp reach the client. The later catches would set code 101
                // and leave those fields empty.
                MTSCRAException fault = new MTSCRAException();
                fault.AdditionalData = e.AdditionalData;
                fault.TransactionUTCTimestamp = e.TransactionUTCTimestamp;
                throw new FaultException<MTSCRAException>(fault, e.Message, e.Code);
            }
            catch (FaultException e)
            {
                // Any FaultException, including the validation faults above, keeps only its
                // message. Its code becomes 101 and its detail is a new, empty MTSCRAException.
                MTSCRAException fault = new MTSCRAException();
                throw new FaultException<MTSCRAException>(fault, e.Message, new FaultCode(Convert.ToString(101)));
            }
            catch (Exception e)
            {
                // Any other exception is turned into a fault that keeps only its message, so
                // internal exception types never leave the service.
                MTSCRAException fault = new MTSCRAException();
                throw new FaultException<MTSCRAException>(fault, e.Message, new FaultCode(Convert.ToString(101)));
            }

            return Response;
        }

        //------------------------------------------------------------------------------------------------------------------
        public void ReleaseDevice()
        {
            // Unlike the request operations, there is no argument to check. The call goes straight
            // to BLL, and any failure is converted the same way.
            m_MTSCRACommon.debugMessage("MTSCRAService:ReleaseDevice");
            try
            {
                m_BLL.ReleaseDevice();
            }
            catch (MTSCRACommon.MTSCRAFaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                fault.AdditionalData = e.AdditionalData;
                fault.TransactionUTCTimestamp = e.TransactionUTCTimestamp;
                throw new FaultException<MTSCRAException>(fault, e.Message, e.Code);
            }
            catch (FaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                throw new FaultException<MTSCRAException>(fault, e.Message, new FaultCode(Convert.ToString(101)));
            }
            catch (Exception e)
            {
                MTSCRAException fault = new MTSCRAException();
                throw new FaultException<MTSCRAException>(fault, e.Message, new FaultCode(Convert.ToString(101)));
            }
        }

        public RequestDeviceListResponse RequestDeviceList(RequestDeviceListRequest RequestDeviceListRequest)
        {
            // Same pattern as RequestCardSwipe: null is rejected with "Invalid Parameter", and the
            // BLL result is returned unchanged.
            m_MTSCRACommon.debugMessage("MTSCRAService:RequestDeviceList");
            RequestDeviceListResponse Response = new RequestDeviceListResponse();

            try
            {
                if (null != RequestDeviceListRequest)
                {
                    Response = m_BLL.RequestDeviceList(RequestDeviceListRequest);
                }
                else
                {
                    MTSCRAException fault = new MTSCRAException();
                    throw new FaultException<MTSCRAException>(fault, "Invalid Parameter", new FaultCode(Convert.ToString(101)));
                }
            }
            catch (MTSCRACommon.MTSCRAFaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                fault.AdditionalData = e.AdditionalData;
                fault.TransactionUTCTimestamp = e.TransactionUTCTimestamp;
                throw new FaultException<MTSCRAException>(fault, e.Message, e.Code);
            }
            catch (FaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                throw new FaultException<MTSCRAException>(fault, e.Message, new FaultCode(Convert.ToString(101)));
            }
            catch (Exception e)
            {
                MTSCRAException fault = new MTSCRAException();
                throw new FaultException<MTSCRAException>(fault, e.Message, new FaultCode(Convert.ToString(101)));
            }
            // Reached only when BLL returned without throwing.
            return Response;
        }


        public RequestSendAcquirerResponseResponse RequestSendAcquirerResponse(RequestSendAcquirerResponseRequest RequestSendAcquirerResponseRequest)
        {
            // Needs both a request and a non-null DeviceSerialNumber before BLL is called. Each
            // missing item gets its own message, and both use code 101.
            m_MTSCRACommon.debugMessage("MTSCRAService:RequestSendAcquirerResponse");
            RequestSendAcquirerResponseResponse Response = new RequestSendAcquirerResponseResponse();

            try
            {
                if (null != RequestSendAcquirerResponseRequest)
                {
                    // Only null is rejected here. An empty serial number still reaches BLL.
                    if (null != RequestSendAcquirerResponseRequest.DeviceSerialNumber)
                    {
                        Response = m_BLL.RequestSendAcquirerResponse(RequestSendAcquirerResponseRequest);
                    }
                    else
                    {
                        MTSCRAException fault = new MTSCRAException();
                        throw new FaultException<MTSCRAException>(fault, "Invalid Parameter. DeviceSerialNumber is required", new FaultCode(Convert.ToString(101)));
                    }
                }
                else
                {
                    MTSCRAException fault = new MTSCRAException();
                    throw new FaultException<MTSCRAException>(fault, "Invalid Parameter", new FaultCode(Convert.ToString(101)));
                }
            }
            catch (MTSCRACommon.MTSCRAFaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                fault.AdditionalData = e.AdditionalData;
                fault.TransactionUTCTimestamp = e.TransactionUTCTimestamp;
                throw new FaultException<MTSCRAException>(fault, e.Message, e.Code);
            }
            catch (FaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                throw new FaultException<MTSCRAException>(fault, e.Message, new FaultCode(Convert.ToString(101)));
            }
            catch (Exception e)
            {
                MTSCRAException fault = new MTSCRAException();
                throw new FaultException<MTSCRAException>(fault, e.Message, new FaultCode(Convert.ToString(101)));
            }

            // The BLL result is returned as is. No field of it is checked here.
            return Response;
        }

        public RequestUserSelectionResponse RequestUserSelection(RequestUserSelectionRequest RequestUserSelectionRequest)
        {
            // Same flow as RequestCardSwipe: reject null with "Invalid Parameter", otherwise
            // return the BLL result, and turn exceptions into faults by the shared rules.
            m_MTSCRACommon.debugMessage("MTSCRAService:RequestUserSelection");
            RequestUserSelectionResponse Response = new RequestUserSelectionResponse();

            try
            {
                if (null != RequestUserSelectionRequest)
                {
                    Response = m_BLL.RequestUserSelection(RequestUserSelectionRequest);
                }
                else
                {
                    MTSCRAException fault = new MTSCRAException();
                    throw new FaultException<MTSCRAException>(fault, "Invalid Parameter", new FaultCode(Convert.ToString(101)));
                }
            }
            catch (MTSCRACommon.MTSCRAFaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                fault.AdditionalData = e.AdditionalData;
                fault.TransactionUTCTimestamp = e.TransactionUTCTimestamp;
                throw new FaultException<MTSCRAException>(fault, e.Message, e.Code);
            }
            catch (FaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                throw new FaultException<MTSCRAException>(fault, e.Message, new FaultCode(Convert.ToString(101)));
            }
            catch (Exception e)
            {
                MTSCRAException fault = new MTSCRAException();
                throw new FaultException<MTSCRAException>(fault, e.Message, new FaultCode(Convert.ToString(101)));
            }
            return Response;
        }

        public RequestSmartCardResponse RequestSmartCard(RequestSmartCardRequest RequestSmartCardRequest)
        {
            // Same flow for smart-card requests. Only the request object itself is checked for
            // null, and its fields are not checked.
            m_MTSCRACommon.debugMessage("MTSCRAService:RequestSmartCard");
            RequestSmartCardResponse Response = new RequestSmartCardResponse();

            try
            {
                if (null != RequestSmartCardRequest)
                {
                    Response = m_BLL.RequestSmartCard(RequestSmartCardRequest);
                }
                else
                {
                    MTSCRAException fault = new MTSCRAException();
                    throw new FaultException<MTSCRAException>(fault, "Invalid Parameter", new FaultCode(Convert.ToString(101)));
                }
            }
            catch (MTSCRACommon.MTSCRAFaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                fault.AdditionalData = e.AdditionalData;
                fault.TransactionUTCTimestamp = e.TransactionUTCTimestamp;
                throw new FaultException<MTSCRAException>(fault, e.Message, e.Code);
            }
            catch (FaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                throw new FaultException<MTSCRAException>(fault, e.Message, new FaultCode(Convert.ToString(101)));
            }
            catch (Exception e)
            {
                MTSCRAException fault = new MTSCRAException();
                throw new FaultException<MTSCRAException>(fault, e.Message, new FaultCode(Convert.ToString(101)));
            }
            return Response;
        }

        public RequestSendExtendedCommandResponse RequestSendExtendedCommand(RequestSendExtendedCommandRequest RequestSendExtendedCommandRequest)
        {
            // Requires a request with a non-null Command. A missing request and a missing command
            // produce different messages, and both end with code 101.
            m_MTSCRACommon.debugMessage("MTSCRAService:RequestSendExtendedCommand");
            RequestSendExtendedCommandResponse Response = new RequestSendExtendedCommandResponse();
            try
            {
                if (null != RequestSendExtendedCommandRequest)
                {
                    // Only null fails. An empty Command string passes this check and goes on to
                    // BLL.
                    if(null != RequestSendExtendedCommandRequest.Command)
                    {                    
                        Response = m_BLL.RequestSendExtendedCommand(RequestSendExtendedCommandRequest);
                    }
                    else
                    {
                        MTSCRAException fault = new MTSCRAException();
                        throw new FaultException<MTSCRAException>(fault, "Invalid Parameter, Missing Command", new FaultCode(Convert.ToString(101)));
                    }
                }
                else
                {
                    MTSCRAException fault = new MTSCRAException();
                    throw new FaultException<MTSCRAException>(fault, "Invalid Parameter", new FaultCode(Convert.ToString(101)));
                }
            }
            catch (MTSCRACommon.MTSCRAFaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                fault.AdditionalData = e.AdditionalData;
                fault.TransactionUTCTimestamp = e.TransactionUTCTimestamp;
                throw new FaultException<MTSCRAException>(fault, e.Message, e.Code);
            }
            catch (FaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                throw new FaultException<MTSCRAException>(fault, e.Message, new FaultCode(Convert.ToString(101)));
            }
            catch (Exception e)
            {
                MTSCRAException fault = new MTSCRAException();
                throw new FaultException<MTSCRAException>(fault, e.Message, new FaultCode(Convert.ToString(101)));
            }
            return Response;
        }

        public RequestSendCommandResponse RequestSendCommand(RequestSendCommandRequest RequestSendCommandRequest)
        {
            // Identical checks to RequestSendExtendedCommand, but the request goes to
            // m_BLL.RequestSendCommand.
            m_MTSCRACommon.debugMessage("MTSCRAService:RequestSendCommand");
            RequestSendCommandResponse Response = new RequestSendCommandResponse();
            try
            {
                if (null != RequestSendCommandRequest)
                {
                    // A null Command gives "Invalid Parameter, Missing Command". It is then caught
                    // by the FaultException catch and rethrown with the same message.
                    if (null != RequestSendCommandRequest.Command)
                    {
                        Response = m_BLL.RequestSendCommand(RequestSendCommandRequest);
                    }
                    else
                    {
                        MTSCRAException fault = new MTSCRAException();
                        throw new FaultException<MTSCRAException>(fault, "Invalid Parameter, Missing Command", new FaultCode(Convert.ToString(101)));
                    }
                }
                else
                {
                    MTSCRAException fault = new MTSCRAException();
                    throw new FaultException<MTSCRAException>(fault, "Invalid Parameter", new FaultCode(Convert.ToString(101)));
                }
            }
            catch (MTSCRACommon.MTSCRAFaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                fault.AdditionalData = e.AdditionalData;
                fault.TransactionUTCTimestamp = e.TransactionUTCTimestamp;
                throw new FaultException<MTSCRAException>(fault, e.Message, e.Code);
            }
            catch (FaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                throw new FaultException<MTSCRAException>(fault, e.Message, new FaultCode(Convert.ToString(101)));
            }
            catch (Exception e)
            {
                MTSCRAException fault = new MTSCRAException();
                throw new FaultException<MTSCRAException>(fault, e.Message, new FaultCode(Convert.ToString(101)));
            }
            // Returned only after BLL succeeds. Every failure path above ends in a thrown
            // FaultException<MTSCRAException>.
            return Response;
        }
    }
}
