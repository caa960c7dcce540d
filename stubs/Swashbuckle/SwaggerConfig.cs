// Stand-in for the configuration entry points of Swashbuckle for ASP.NET Web API 5
// (Swashbuckle.Core, namespace Swashbuckle.Application), which no registry here serves:
// config.EnableSwagger(c => ...), SwaggerDocsConfig, ApiKeySchemeBuilder and the handler that
// serves the document as JSON at "swagger/docs/{apiVersion}". There is no Swagger UI.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
using Swashbuckle.Swagger;

namespace Swashbuckle.Application
{
    public static class HttpConfigurationExtensions
    {
        private const string DefaultRouteTemplate = "swagger/docs/{apiVersion}";

        /// <summary>
        /// Adds the route of the Swagger document; the configure callback sets the version, the
        /// security definitions and the filters.
        /// </summary>
        public static void EnableSwagger(this HttpConfiguration httpConfig, Action<SwaggerDocsConfig> configure = null)
        {
            var config = new SwaggerDocsConfig();
            configure?.Invoke(config);

            httpConfig.Routes.MapHttpRoute(
                name: "swagger_docs",
                routeTemplate: DefaultRouteTemplate,
                defaults: null,
                constraints: null,
                handler: new SwaggerDocsHandler(config));
        }
    }

    public class SwaggerDocsConfig
    {
        internal Info Info { get; private set; } = new Info { version = "v1" };
        internal IDictionary<string, SecurityScheme> SecurityDefinitions { get; } = new Dictionary<string, SecurityScheme>();
        internal IList<IOperationFilter> OperationFilters { get; } = new List<IOperationFilter>();
        internal IList<IDocumentFilter> DocumentFilters { get; } = new List<IDocumentFilter>();

        public void SingleApiVersion(string version, string title)
        {
            Info = new Info { version = version, title = title };
        }

        /// <summary>
        /// Registers an "apiKey" security definition under the given name.
        /// </summary>
        public ApiKeySchemeBuilder ApiKey(string name)
        {
            var scheme = new SecurityScheme { type = "apiKey" };
            SecurityDefinitions[name] = scheme;
            return new ApiKeySchemeBuilder(scheme);
        }

        public void OperationFilter<TFilter>() where TFilter : IOperationFilter, new()
        {
            OperationFilters.Add(new TFilter());
        }

        public void DocumentFilter<TFilter>() where TFilter : IDocumentFilter, new()
        {
            DocumentFilters.Add(new TFilter());
        }
    }

    public class ApiKeySchemeBuilder
    {
        private readonly SecurityScheme _scheme;

        internal ApiKeySchemeBuilder(SecurityScheme scheme)
        {
            _scheme = scheme;
        }

        public ApiKeySchemeBuilder Description(string description)
        {
            _scheme.description = description;
            return this;
        }

        /// <summary>
        /// The name of the header or query parameter that carries the key.
        /// </summary>
        public ApiKeySchemeBuilder Name(string name)
        {
            _scheme.name = name;
            return this;
        }

        /// <summary>
        /// "header" or "query".
        /// </summary>
        public ApiKeySchemeBuilder In(string @in)
        {
            _scheme.@in = @in;
            return this;
        }
    }

    /// <summary>
    /// Builds the document on each request from the ApiExplorer of the request's configuration.
    /// An unknown version gives 404.
    /// </summary>
    public class SwaggerDocsHandler : HttpMessageHandler
    {
        private readonly SwaggerDocsConfig _config;

        public SwaggerDocsHandler(SwaggerDocsConfig config)
        {
            _config = config;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string apiVersion = request.GetRouteData().Values["apiVersion"]?.ToString();
            if (!string.Equals(apiVersion, _config.Info.version, StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(request.CreateResponse(HttpStatusCode.NotFound));
            }

            string rootUrl = request.RequestUri.GetLeftPart(UriPartial.Authority) + request.GetRequestContext().VirtualPathRoot.TrimEnd('/');
            var generator = new SwaggerGenerator(request.GetConfiguration().Services.GetApiExplorer(), _config.Info, _config.SecurityDefinitions, _config.OperationFilters, _config.DocumentFilters);
            SwaggerDocument swaggerDoc = generator.GetSwagger(rootUrl, apiVersion);

            string json = JsonConvert.SerializeObject(swaggerDoc, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            });
        }
    }
}
