// Stand-in for HttpSelfHostServer of the self-host package of ASP.NET Web API 5
// (System.Web.Http.SelfHost), which no registry here serves. It listens with System.Net.HttpListener,
// hands each request to Web API's HttpServer (through an HttpMessageInvoker) and writes the
// response back: status, headers and content.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Hosting;

namespace System.Web.Http.SelfHost
{
    /// <summary>
    /// A Web API server that runs in the current process.
    /// </summary>
    public sealed class HttpSelfHostServer : HttpServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly HttpMessageInvoker _invoker;

        public HttpSelfHostServer(HttpSelfHostConfiguration configuration)
            : base(configuration)
        {
            string prefix = configuration.BaseAddress.GetLeftPart(UriPartial.Path);
            // The listener here matches only the host name in the base address. The real self-host
            // defaults its HostNameComparisonMode to StrongWildcard, which accepts any host name
            // on that port.
            _listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            _invoker = new HttpMessageInvoker(this, false);
        }

        /// <summary>
        /// Starts listening; requests are served on background threads until CloseAsync.
        /// </summary>
        public Task OpenAsync()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "HttpSelfHostServer" }.Start();
            return Task.FromResult(0);
        }

        public Task CloseAsync()
        {
            if (_listener.IsListening)
            {
                _listener.Stop();
            }
            _listener.Close();
            return Task.FromResult(0);
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    // Stop or Close ends a pending GetContext with an exception.
                    return;
                }
                Task.Run(() => ProcessRequestAsync(context));
            }
        }

        private async Task ProcessRequestAsync(HttpListenerContext context)
        {
            HttpListenerResponse listenerResponse = context.Response;
            try
            {
                using (HttpRequestMessage request = await CreateRequestAsync(context.Request))
                using (HttpResponseMessage response = await _invoker.SendAsync(request, CancellationToken.None))
                {
                    await WriteResponseAsync(response, listenerResponse);
                }
            }
            catch (Exception)
            {
                try
                {
                    listenerResponse.StatusCode = (int)HttpStatusCode.InternalServerError;
                }
                catch (Exception)
                {
                    // The headers were already sent.
                }
            }
            finally
            {
                try
                {
                    listenerResponse.Close();
                }
                catch (Exception)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>
        /// The body is read whole into memory, so filters and formatters can each read it.
        /// </summary>
        private static async Task<HttpRequestMessage> CreateRequestAsync(HttpListenerRequest listenerRequest)
        {
            var request = new HttpRequestMessage(new HttpMethod(listenerRequest.HttpMethod), listenerRequest.Url);

            byte[] body;
            using (var buffer = new System.IO.MemoryStream())
            {
                // This stub reads the whole request body with no size limit. The real self-host
                // caps a received message at the configuration's MaxReceivedMessageSize, which is
                // 64 KB by default.
                await listenerRequest.InputStream.CopyToAsync(buffer);
                body = buffer.ToArray();
            }
            request.Content = new ByteArrayContent(body);

            foreach (string name in listenerRequest.Headers.AllKeys)
            {
                string[] values = listenerRequest.Headers.GetValues(name);
                if (!request.Headers.TryAddWithoutValidation(name, values))
                {
                    request.Content.Headers.TryAddWithoutValidation(name, values);
                }
            }

            bool isLocal = listenerRequest.IsLocal;
            request.Properties[HttpPropertyKeys.IsLocalKey] = new Lazy<bool>(() => isLocal);

            return request;
        }

        private static async Task WriteResponseAsync(HttpResponseMessage response, HttpListenerResponse listenerResponse)
        {
            listenerResponse.StatusCode = (int)response.StatusCode;
            if (!string.IsNullOrEmpty(response.ReasonPhrase))
            {
                listenerResponse.StatusDescription = response.ReasonPhrase;
            }

            byte[] body = response.Content != null ? await response.Content.ReadAsByteArrayAsync() : new byte[0];

            IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers = response.Headers;
            if (response.Content != null)
            {
                headers = headers.Concat(response.Content.Headers);
            }
            foreach (KeyValuePair<string, IEnumerable<string>> header in headers)
            {
                switch (header.Key.ToLowerInvariant())
                {
                    case "content-length":
                    case "transfer-encoding":
                    case "keep-alive":
                        // HttpListener writes these itself.
                        break;
                    case "content-type":
                        listenerResponse.ContentType = string.Join(", ", header.Value);
                        break;
                    default:
                        foreach (string value in header.Value)
                        {
                            listenerResponse.Headers.Add(header.Key, value);
                        }
                        break;
                }
            }

            listenerResponse.ContentLength64 = body.Length;
            if (body.Length > 0)
            {
                await listenerResponse.OutputStream.WriteAsync(body, 0, body.Length);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _invoker.Dispose();
                ((IDisposable)_listener).Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
