/*
 * Runs a self-hosted Web API server at an address built from the PROTOCOL and BASEADDRESS app
 * settings, maps a controller/action route with CORS enabled, and serves until Enter is pressed.
 */
using System;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.SelfHost;
using GARRIRIO.WEBAPI.Controllers;
using System.Configuration;

namespace GARRIRIO.WEBAPI.Host
{
    /// <summary>
    /// Takes effect only because Main calls EnableCors on the configuration.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class GARRIRIOHostController : GARRIRIOController
    {
        public GARRIRIOHostController() : base()
        {

        }
    }
    class Program
    {
        private static string m_BaseAddress = ConfigurationManager.AppSettings["BASEADDRESS"];
        private static string m_BaseProtocol = ConfigurationManager.AppSettings["PROTOCOL"];

        static void Main(string[] args)
        {
            // Kept when PROTOCOL is unset; BASEADDRESS is then ignored.
            HttpSelfHostConfiguration config = new HttpSelfHostConfiguration("http://localhost:9000");
            if(m_BaseProtocol != null)
            {
                if (m_BaseProtocol.ToUpper().Equals("HTTPS"))
                {
                    config = new MyHttpsSelfHostConfiguration(m_BaseProtocol + "://" + m_BaseAddress);
                }
                else
                {
                    config = new HttpSelfHostConfiguration(m_BaseProtocol + "://" + m_BaseAddress);
                }                
            }
            
            config.EnableCors();
            //Id = RouteParameter.Optional means that Id is optional
            config.Routes.MapHttpRoute("API Default", "api/{controller}/{action}/{id}",
                new { id = RouteParameter.Optional });

           

            using (HttpSelfHostServer server = new HttpSelfHostServer(config))
            {
                // Blocks until the listener is open, so the startup message follows a successful
                // open.
                server.OpenAsync().Wait();
                
                Console.WriteLine("Host Started At:" + config.BaseAddress.ToString().TrimEnd('/'));
                // Leaving the using block on Enter disposes and stops the server.
                Console.ReadLine();
            }
        }

       
    }
}
