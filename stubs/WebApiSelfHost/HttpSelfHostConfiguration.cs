// Stand-in for HttpSelfHostConfiguration of the self-host package of ASP.NET Web API 5
// (System.Web.Http.SelfHost), which no registry here serves. Only the members the project calls.
using System;
using System.Web.Http;

namespace System.Web.Http.SelfHost
{
    /// <summary>
    /// The configuration of a self-hosted Web API server: an HttpConfiguration whose routes live
    /// under the path of the base address.
    /// </summary>
    public class HttpSelfHostConfiguration : HttpConfiguration
    {
        public HttpSelfHostConfiguration(string baseAddress)
            : this(new Uri(baseAddress, UriKind.Absolute))
        {
        }

        public HttpSelfHostConfiguration(Uri baseAddress)
            : base(new HttpRouteCollection(baseAddress.AbsolutePath))
        {
            BaseAddress = baseAddress;
        }

        /// <summary>
        /// The address the server listens on, for example http://127.0.0.1:8090/.
        /// </summary>
        public Uri BaseAddress { get; }
    }
}
