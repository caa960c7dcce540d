// Stand-in servers: one console program that serves, on a loopback port, plain stand-ins of the
// outside servers the project calls (the shop APIs and the licence server). Each route answers
// from what it was sent; nothing is canned. Start: mono StandInServers.exe [port] (default 8089).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace StandInServers
{
    /// <summary>A route handler: gets the request and its body, returns status, content type and body.</summary>
    public delegate (int Status, string ContentType, string Body) RouteHandler(HttpListenerRequest request, string body);

    public class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<(string Prefix, RouteHandler Handler)> _routes = new List<(string, RouteHandler)>();

        public int Port { get; }
        public string BaseUrl => $"http://127.0.0.1:{Port}";

        public Server(int port)
        {
            Port = port;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        /// <summary>Adds a handler for every path that starts with the prefix; the longest prefix wins.</summary>
        public Server Map(string pathPrefix, RouteHandler handler)
        {
            _routes.Add((pathPrefix, handler));
            _routes.Sort((a, b) => b.Prefix.Length.CompareTo(a.Prefix.Length));
            return this;
        }

        public Server Start()
        {
            _listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
            return this;
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = (Status: 404, ContentType: "application/json", Body: "{\"error\":\"not found\"}");
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) { body = reader.ReadToEnd(); }
                var path = context.Request.Url.AbsolutePath;
                foreach (var route in _routes)
                {
                    if (path.StartsWith(route.Prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        response = route.Handler(context.Request, body);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                response = (500, "text/plain", e.Message);
            }
            var bytes = Encoding.UTF8.GetBytes(response.Body ?? "");
            context.Response.StatusCode = response.Status;
            context.Response.ContentType = response.ContentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8089;
            using (var server = WooCommerce.Map(PrestaShop.Map(Magento.Map(WHMCS.Map(Shopify.Map(LicenseServer.Map(new Server(port))))))).Start())
            {
                Console.WriteLine($"Stand-in servers listening on {server.BaseUrl}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
