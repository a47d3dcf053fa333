using System.ServiceModel.Channels;
using System.Web.Http.SelfHost;
using System.Web.Http.SelfHost.Channels;

namespace GARRIRIO.WEBAPI.Host
{
    // The self host's configuration over https: its binding uses transport security.
    class MyHttpsSelfHostConfiguration : HttpSelfHostConfiguration
    {
        public MyHttpsSelfHostConfiguration(string baseAddress) : base(baseAddress)
        {
            // Under Mono each request the host waits for holds a pool thread, and Mono's HttpListener waits on one for
            // every TLS handshake: with the default (100 per processor) a handshake waits seconds for a free thread.
            MaxConcurrentRequests = 4;
        }

        protected override BindingParameterCollection OnConfigureBinding(HttpBinding httpBinding)
        {
            httpBinding.Security.Mode = HttpBindingSecurityMode.Transport;
            return base.OnConfigureBinding(httpBinding);
        }
    }
}
