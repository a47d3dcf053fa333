/*
 * Exposes the device-service operations of IMTSCRA as ASP.NET Web API actions and adds two
 * health-check endpoints. Each POST action passes its request object to a private MTSCRAService
 * and returns that service's result unchanged, so validation and error mapping happen there.
 */
using GARRIRIO.WEBAPI;
using System.Collections.Generic;
using System.Web.Http;

namespace GARRIRIO.WEBAPI.Controllers
{ 
    public class GARRIRIOController : ApiController, IMTSCRA
    {
        /// <summary>
        /// All device actions delegate to this one service instance. Web API's default activator
        /// creates a new controller per request, so each request also builds its own MTSCRAService.
        /// </summary>
        private MTSCRAService m_Service = new MTSCRAService();

        private MTSCRACommon m_MTSCRACommon = new MTSCRACommon();

        public GARRIRIOController()
        {
            // Only writes a debug trace. The label logged here differs from the class name.
            m_MTSCRACommon.debugMessage("MTSCRAController");
        }

        /// <summary>
        /// Has no return value, so a successful call carries no result body. Any fault raised by
        /// the service propagates unchanged.
        /// </summary>
        [HttpPost]
        public void ReleaseDevice()
        {
            m_Service.ReleaseDevice();
        }

        [HttpPost]
        public RequestUserSelectionResponse RequestUserSelection(RequestUserSelectionRequest RequestUserSelectionRequest)
        {
            return m_Service.RequestUserSelection(RequestUserSelectionRequest);       
        }

        [HttpPost]
        public RequestSmartCardResponse RequestSmartCard(RequestSmartCardRequest RequestSmartCardRequest)
        {
            return m_Service.RequestSmartCard(RequestSmartCardRequest);
        }

        [HttpPost]
        public RequestSendAcquirerResponseResponse RequestSendAcquirerResponse(RequestSendAcquirerResponseRequest RequestSendAcquirerResponseRequest)
        {
            return m_Service.RequestSendAcquirerResponse(RequestSendAcquirerResponseRequest);
        }

        [HttpPost]
        public RequestDeviceListResponse RequestDeviceList(RequestDeviceListRequest RequestDeviceListRequest)
        { 
            return m_Service.RequestDeviceList(RequestDeviceListRequest);
        }

        [HttpPost]
        public RequestCardSwipeResponse RequestCardSwipe(RequestCardSwipeRequest RequestCardSwipeRequest)
        {
            return m_Service.RequestCardSwipe(RequestCardSwipeRequest);
        }

        [HttpPost]
        public RequestSendCommandResponse RequestSendCommand(RequestSendCommandRequest RequestSendCommandRequest)
        {
            return m_Service.RequestSendCommand(RequestSendCommandRequest);
        }

        [HttpPost]
        public RequestSendExtendedCommandResponse RequestSendExtendedCommand(RequestSendExtendedCommandRequest RequestSendExtendedCommandRequest)
        {
            return m_Service.RequestSendExtendedCommand(RequestSendExtendedCommandRequest); 
        } 

        /// <summary>
        /// Parameterless health check that returns a fixed two-element array whose second entry is
        /// "OK". It does not touch the service or any device.
        /// </summary>
        [HttpGet]
        public IEnumerable<string> CheckHealth()
        {
            string[] ApiRunning = { "TelsaLio SCRA WEBAPI", "OK" };

            return ApiRunning;
        }

        [HttpGet]
        public string CheckHealth(int id)
        {
            return "OK";
        }
    }
}
