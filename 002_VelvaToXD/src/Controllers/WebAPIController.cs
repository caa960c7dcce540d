using System;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Web.Http.SelfHost;
using Microsoft.IdentityModel.Tokens;
using Swashbuckle.Application;
using Unity;
using VelvaTo.XD.Filters;
using VelvaTo.XD.Interfaces;
using VelvaTo.XD.Security;

namespace VelvaTo.XD.Controllers
{
    /// <summary>
    /// Hosts the Web API controllers (Controllers/Web) in this process on
    /// _apiProtocol://WebAPIHost:_apiPort/, with their attribute routes, JSON bodies and the Swagger
    /// document at swagger/docs/v1. The server starts in the constructor and stops on Dispose.
    /// </summary>
    public class WebAPIController : IDisposable
    {
        /// <summary>
        /// The App.config key of the host name or address to listen on; loopback when missing.
        /// </summary>
        private const string _WebAPIHostKey = "WebAPIHost";
        private const string _DefaultHost = "127.0.0.1";

        private readonly ISmartApp SmartApp;
        private readonly HttpSelfHostServer _server;

        /// <summary>
        /// For example "http://127.0.0.1:8090/".
        /// </summary>
        public string BaseAddress { get; }

        public WebAPIController(ISmartApp smartApp)
        {
            SmartApp = smartApp;

            string host = ConfigurationManager.AppSettings[_WebAPIHostKey];
            if (string.IsNullOrEmpty(host))
                host = _DefaultHost;
            BaseAddress = SmartApp._apiProtocol + "://" + host + ":" + SmartApp._apiPort + "/";

            var config = new HttpSelfHostConfiguration(BaseAddress);
            config.MapHttpAttributeRoutes();
            config.Services.Replace(typeof(IHttpControllerActivator), new ControllerActivator(SmartApp));
            // Every action needs a token or an API key unless it is marked [AllowAnonymous].
            config.Filters.Add(new ApiKeyOrJwtAuthorizeAttribute(SmartApp));
            // The controllers answer in JSON (Newtonsoft) whatever the Accept header asks for.
            config.Formatters.Remove(config.Formatters.XmlFormatter);

            config.EnableSwagger(c =>
            {
                c.SingleApiVersion("v1", SmartApp._appName);
                c.ApiKey("x-api-key").Description("One of the API keys of the ini key X-API-KEYS.").Name("x-api-key").In("header");
                c.ApiKey("Authorization").Description("\"Bearer \" followed by the token that auth/login returns.").Name("Authorization").In("header");
                c.OperationFilter<AddDefaultValues>();
                c.DocumentFilter<AddGlobalSecurityRequirement>();
            });

            _server = new HttpSelfHostServer(config);
            _server.OpenAsync().Wait();

            SmartApp.Logger.Info("Web API listening on " + BaseAddress);
        }

        /// <summary>
        /// Stops listening and releases the port.
        /// </summary>
        public void Dispose()
        {
            _server.CloseAsync().Wait();
            _server.Dispose();
        }

        /// <summary>
        /// Builds the controllers through the Unity container once UnityController.RegisterTypes
        /// has run, so their (ISmartApp) constructors get the registered application object. Before
        /// that, the (ISmartApp) constructor gets the application object this host was made with,
        /// and a controller without one is built with its parameterless constructor.
        /// </summary>
        private class ControllerActivator : IHttpControllerActivator
        {
            private readonly ISmartApp SmartApp;

            public ControllerActivator(ISmartApp smartApp)
            {
                SmartApp = smartApp;
            }

            public IHttpController Create(HttpRequestMessage request, HttpControllerDescriptor controllerDescriptor, Type controllerType)
            {
                IUnityContainer container = UnityController.Container;
                if (container != null)
                    return (IHttpController)container.Resolve(controllerType);

                ConstructorInfo constructor = controllerType.GetConstructors()
                    .FirstOrDefault(c => c.GetParameters().Length == 1 && c.GetParameters()[0].ParameterType.IsInstanceOfType(SmartApp));

                return (IHttpController)(constructor != null ? constructor.Invoke(new object[] { SmartApp }) : Activator.CreateInstance(controllerType));
            }
        }
    }

    /// <summary>
    /// Lets a request through when its x-api-key header holds one of SmartApp.xAPIKeys, or when its
    /// Authorization header is "Bearer " and a token from auth/login (signed with the JwtConfig key,
    /// with its issuer and audience, not expired). Anything else gets 401. Actions and controllers
    /// marked [AllowAnonymous] are not checked.
    /// </summary>
    public class ApiKeyOrJwtAuthorizeAttribute : AuthorizeAttribute
    {
        private const string _ApiKeyHeader = "x-api-key";
        private const string _BearerScheme = "Bearer";

        private readonly ISmartApp SmartApp;

        public ApiKeyOrJwtAuthorizeAttribute(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }

        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            HttpRequestMessage request = actionContext.Request;

            // The keys are read on each request, so a key added to xAPIKeys later counts at once.
            if (request.Headers.TryGetValues(_ApiKeyHeader, out var apiKeys)
                && apiKeys.Any(key => !string.IsNullOrEmpty(key) && SmartApp.xAPIKeys != null && SmartApp.xAPIKeys.Contains(key)))
                return true;

            var authorization = request.Headers.Authorization;
            if (authorization == null || !string.Equals(authorization.Scheme, _BearerScheme, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(authorization.Parameter))
                return false;

            try
            {
                var validationParameters = new TokenValidationParameters
                {
                    ValidIssuer = JwtConfig.Issuer,
                    ValidAudience = JwtConfig.Audience,
                    IssuerSigningKey = JwtConfig.GetSecurityKey(),
                    ValidateIssuerSigningKey = true
                };
                actionContext.RequestContext.Principal = new JwtSecurityTokenHandler().ValidateToken(authorization.Parameter, validationParameters, out _);
                return true;
            }
            catch (Exception ex)
            {
                // A bad, expired or foreign token, or no JwtKey in the config.
                SmartApp.Logger.Info("Web API: token refused for " + request.RequestUri.AbsolutePath + ". " + ex.Message);
                return false;
            }
        }
    }
}
