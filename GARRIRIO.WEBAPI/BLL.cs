/*
 * Wraps calls to one shared MTSCRAHelper so that every failure leaves as a WCF
 * FaultException<MTSCRAException>. Each request method except RequestCardSwipe rejects a null
 * argument. It then passes the request object to the helper method of the same name and returns
 * what comes back. Three catch blocks sort the failures. An MTSCRAFaultException keeps its
 * message, code, additional data and timestamp. Any other fault or exception keeps only its
 * message and gets fault code "101". The helper field is static, so all BLL instances, and so all
 * callers, share one helper object.
 */
using MTSCRACommon;
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace GARRIRIO.WEBAPI
{
    public class BLL
    {
        /// <summary>
        /// Static, so a single helper is created on first use of the class and shared by every BLL
        /// instance; whatever state the helper keeps carries over from one call to the next.
        /// </summary>
        static MTSCRAHelper m_MTSCRAHelper = new MTSCRAHelper();


        /// <summary>
        /// Has no return value: success is simply the absence of a fault, and each failure path
        /// below turns the exception into a FaultException&lt;MTSCRAException&gt;.
        /// </summary>
        public void ReleaseDevice()
        {
            try
            {
                // Any exception from this call, including the helper's own fault type, is
                // translated by one of the catches below.
                m_MTSCRAHelper.ReleaseDevice();
            }
            catch (MTSCRACommon.MTSCRAFaultException e)
            {
                // This catch must stay ahead of the broader ones, otherwise they would take the
                // exception and replace its code with 101; it copies AdditionalData and
                // TransactionUTCTimestamp into the fault detail so callers receive the data the
                // helper produced.
                MTSCRAException fault = new MTSCRAException();
                fault.AdditionalData = e.AdditionalData;
                fault.TransactionUTCTimestamp = e.TransactionUTCTimestamp;

                // Reuses the helper's e.Code as the outgoing fault code, which lets callers tell
                // these faults from the code-101 ones below.
                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, e.Code);
            }
            catch (System.ServiceModel.FaultException e)
            {
                // Any other WCF fault, including a FaultException<MTSCRAException> raised
                // somewhere else, lands here and is rebuilt with an empty detail object and code
                // 101, so its original code and detail are dropped.
                MTSCRAException fault = new MTSCRAException();

                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, new System.ServiceModel.FaultCode(Convert.ToString(101)));
            }
            catch (Exception e)
            {
                // Last resort for everything else, for example a NullReferenceException; only the
                // message survives, under fault code 101.
                MTSCRAException fault = new MTSCRAException();

                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, new System.ServiceModel.FaultCode(Convert.ToString(101)));
            }
        }

        /// <summary>
        /// Returns the helper's response for a non-null request; a null request ends in a fault
        /// with message "Invalid Parameter" and code 101.
        /// </summary>
        public RequestUserSelectionResponse RequestUserSelection(RequestUserSelectionRequest RequestUserSelectionRequest)
        {
            // The new instance is only a placeholder: every catch rethrows, so the return at the
            // end is reached only after the helper call succeeded.
            RequestUserSelectionResponse ResponseOutput = new RequestUserSelectionResponse();
            try
            {                
                if (RequestUserSelectionRequest != null)
                {
                    ResponseOutput = m_MTSCRAHelper.RequestUserSelection(RequestUserSelectionRequest);                    
                }
                else
                {
                    MTSCRAException fault = new MTSCRAException();

                    // This fault is thrown inside the try, so the FaultException catch below
                    // intercepts it and throws a new one with the same message and code 101;
                    // callers see the same result, but it is not this object that leaves the
                    // method.
                    throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                        "Invalid Parameter", new System.ServiceModel.FaultCode(Convert.ToString(101)));
                }
            }
            catch (MTSCRACommon.MTSCRAFaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                fault.AdditionalData = e.AdditionalData;
                fault.TransactionUTCTimestamp = e.TransactionUTCTimestamp;
                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, e.Code);
            }
            catch (System.ServiceModel.FaultException e)
            {
                MTSCRAException fault = new MTSCRAException();

                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, new System.ServiceModel.FaultCode(Convert.ToString(101)));
            }
            catch (Exception e)
            {
                MTSCRAException fault = new MTSCRAException();

                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, new System.ServiceModel.FaultCode(Convert.ToString(101)));
            }

            return ResponseOutput;
        }

        /// <summary>
        /// Unlike the other request methods, this one has no null check; a null request is handed
        /// straight to the helper, and any exception the helper throws for it is mapped by the
        /// catches below.
        /// </summary>
        public RequestCardSwipeResponse RequestCardSwipe(RequestCardSwipeRequest RequestCardSwipeRequest)
        {
            RequestCardSwipeResponse ResponseOutput = new RequestCardSwipeResponse();
            try
            {                
                ResponseOutput = m_MTSCRAHelper.RequestCardSwipe(RequestCardSwipeRequest);               
               
            }
            catch (MTSCRACommon.MTSCRAFaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                fault.AdditionalData = e.AdditionalData;
                fault.TransactionUTCTimestamp = e.TransactionUTCTimestamp;
                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, e.Code);
            }
            catch (System.ServiceModel.FaultException e)
            {
                MTSCRAException fault = new MTSCRAException();

                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, new System.ServiceModel.FaultCode(Convert.ToString(101)));
            }
            catch (Exception e)
            {
                MTSCRAException fault = new MTSCRAException();

                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, new System.ServiceModel.FaultCode(Convert.ToString(101)));
            }

            return ResponseOutput;
        }

        /// <summary>
        /// Same wrapper pattern for the device-list request: null input gives the "Invalid
        /// Parameter" fault, and any failure inside the helper is mapped by the same three catches.
        /// </summary>
        public RequestDeviceListResponse RequestDeviceList(RequestDeviceListRequest RequestDeviceListRequest)
        {
            RequestDeviceListResponse ResponseOutput = new RequestDeviceListResponse();
            try
            {                
                if (RequestDeviceListRequest != null)
                {
                    ResponseOutput = m_MTSCRAHelper.RequestDeviceList(RequestDeviceListRequest);
                }
                else
                {
                    MTSCRAException fault = new MTSCRAException();                    

                    throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                        "Invalid Parameter", new System.ServiceModel.FaultCode(Convert.ToString(101)));
                }
            }
            catch (MTSCRACommon.MTSCRAFaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                fault.AdditionalData = e.AdditionalData;
                fault.TransactionUTCTimestamp = e.TransactionUTCTimestamp;
                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, e.Code);
            }
            catch (System.ServiceModel.FaultException e)
            {
                MTSCRAException fault = new MTSCRAException();

                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, new System.ServiceModel.FaultCode(Convert.ToString(101)));
            }
            catch (Exception e)
            {
                MTSCRAException fault = new MTSCRAException();

                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, new System.ServiceModel.FaultCode(Convert.ToString(101)));
            }

            return ResponseOutput;
        }
        /// <summary>
        /// Forwards the command request with true as the helper's second argument;
        /// RequestSendExtendedCommand passes the same value to its own helper call.
        /// </summary>
        public RequestSendCommandResponse RequestSendCommand(RequestSendCommandRequest RequestSendCommandRequest)
        {
            RequestSendCommandResponse ResponseOutput = new RequestSendCommandResponse();
            try
            {                
                if (RequestSendCommandRequest != null)
                {
                    ResponseOutput = m_MTSCRAHelper.RequestSendCommand(RequestSendCommandRequest, true);
                }
                else
                {
                    MTSCRAException fault = new MTSCRAException();                    

                    throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                        "Invalid Parameter", new System.ServiceModel.FaultCode(Convert.ToString(101)));
                }
            }
            catch (MTSCRACommon.MTSCRAFaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                fault.AdditionalData = e.AdditionalData;
                fault.TransactionUTCTimestamp = e.TransactionUTCTimestamp;
                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, e.Code);
            }
            catch (System.ServiceModel.FaultException e)
            {
                MTSCRAException fault = new MTSCRAException();

                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, new System.ServiceModel.FaultCode(Convert.ToString(101)));
            }
            catch (Exception e)
            {
                MTSCRAException fault = new MTSCRAException();

                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, new System.ServiceModel.FaultCode(Convert.ToString(101)));
            }

            return ResponseOutput;
        }
        /// <summary>
        /// Same wrapper pattern for the acquirer-response request; the request is passed to the
        /// helper as received, and this class reads none of its fields.
        /// </summary>
        public RequestSendAcquirerResponseResponse RequestSendAcquirerResponse(RequestSendAcquirerResponseRequest RequestSendAcquirerResponseRequest)
        {
            RequestSendAcquirerResponseResponse ResponseOutput = new RequestSendAcquirerResponseResponse();
            try
            {
                if (RequestSendAcquirerResponseRequest != null)
                {
                    ResponseOutput = m_MTSCRAHelper.RequestSendAcquirerResponse(RequestSendAcquirerResponseRequest);
                }
                else
                {
                    MTSCRAException fault = new MTSCRAException();

                    throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                        "Invalid Parameter", new System.ServiceModel.FaultCode(Convert.ToString(101)));
                }
            }
            catch (MTSCRACommon.MTSCRAFaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                fault.AdditionalData = e.AdditionalData;
                fault.TransactionUTCTimestamp = e.TransactionUTCTimestamp;
                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, e.Code);
            }
            catch (System.ServiceModel.FaultException e)
            {
                MTSCRAException fault = new MTSCRAException();

                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, new System.ServiceModel.FaultCode(Convert.ToString(101)));
            }
            catch (Exception e)
            {
                MTSCRAException fault = new MTSCRAException();

                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, new System.ServiceModel.FaultCode(Convert.ToString(101)));
            }

            return ResponseOutput;
        }
        /// <summary>
        /// Smart-card request wrapper; apart from the null check, this class does not validate the
        /// amount, currency, options or any other field of the request.
        /// </summary>
        public RequestSmartCardResponse RequestSmartCard(RequestSmartCardRequest RequestSmartCardRequest)
        {
            RequestSmartCardResponse ResponseOutput = new RequestSmartCardResponse();
            try
            {
                if (RequestSmartCardRequest != null)
                {
                    ResponseOutput = m_MTSCRAHelper.RequestSmartCard(RequestSmartCardRequest);
                }
                else
                {
                    MTSCRAException fault = new MTSCRAException();

                    throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                        "Invalid Parameter", new System.ServiceModel.FaultCode(Convert.ToString(101)));
                }
            }
            catch (MTSCRACommon.MTSCRAFaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                fault.AdditionalData = e.AdditionalData;
                fault.TransactionUTCTimestamp = e.TransactionUTCTimestamp;
                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, e.Code);
            }
            catch (System.ServiceModel.FaultException e)
            {
                MTSCRAException fault = new MTSCRAException();

                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, new System.ServiceModel.FaultCode(Convert.ToString(101)));
            }
            catch (Exception e)
            {
                MTSCRAException fault = new MTSCRAException();

                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, new System.ServiceModel.FaultCode(Convert.ToString(101)));
            }

            return ResponseOutput;
        }
        /// <summary>
        /// Takes the extended request type, which adds no members to RequestSendCommandRequest, and
        /// returns the extended response type produced by the helper.
        /// </summary>
        public RequestSendExtendedCommandResponse RequestSendExtendedCommand(RequestSendExtendedCommandRequest RequestSendExtendedCommandRequest)
        {
            RequestSendExtendedCommandResponse ResponseOutput = new RequestSendExtendedCommandResponse();
            try
            {
                if (RequestSendExtendedCommandRequest != null)
                {
                    // Passes true as the second argument, the same value RequestSendCommand uses.
                    ResponseOutput = m_MTSCRAHelper.RequestSendExtendedCommand(RequestSendExtendedCommandRequest, true);
                }
                else
                {
                    MTSCRAException fault = new MTSCRAException();

                    throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                        "Invalid Parameter", new System.ServiceModel.FaultCode(Convert.ToString(101)));
                }
            }
            catch (MTSCRACommon.MTSCRAFaultException e)
            {
                MTSCRAException fault = new MTSCRAException();
                fault.AdditionalData = e.AdditionalData;
                fault.TransactionUTCTimestamp = e.TransactionUTCTimestamp;
                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, e.Code);
            }
            catch (System.ServiceModel.FaultException e)
            {
                MTSCRAException fault = new MTSCRAException();

                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, new System.ServiceModel.FaultCode(Convert.ToString(101)));
            }
            catch (Exception e)
            {
                MTSCRAException fault = new MTSCRAException();

                throw new System.ServiceModel.FaultException<MTSCRAException>(fault,
                    e.Message, new System.ServiceModel.FaultCode(Convert.ToString(101)));
            }

            return ResponseOutput;
        }

     
    }
}
