// Stand-in for the PrestaShop web service (base URL .../api, XML, Basic auth with the web-service key
// as user). It keeps the orders it is sent in memory: POST /api/orders adds one, GET lists them
// (filter[field], sort, display, limit) or reads one, PUT replaces one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace StandInServers
{
    /// <summary>
    /// Keeps posted orders in memory under one lock, with ids from a counter that Reset sets back
    /// to 1, and serves only the orders resource, where real PrestaShop serves many resources from
    /// its database.
    /// </summary>
    public static class PrestaShop
    {
        private static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";
        private static readonly object Lock = new object();
        private static readonly SortedDictionary<long, XElement> Orders = new SortedDictionary<long, XElement>();
        private static long _nextId = 1;

        /// <summary>Forgets every order.</summary>
        public static void Reset()
        {
            lock (Lock) { Orders.Clear(); _nextId = 1; }
        }

        /// <summary>Adds the routes under /api/ to the server.</summary>
        public static Server Map(Server server)
        {
            return server.Map("/api/", (request, body) =>
            {
                // Any non-empty key is accepted; PrestaShop checks it against its web-service keys
                // and their permissions.
                if (string.IsNullOrEmpty(BasicUser(request)))
                {
                    return Error(401, "Authentication key is empty");
                }

                var parts = request.Url.AbsolutePath.Substring("/api/".Length).Trim('/').Split('/');
                if (parts[0] != "orders")
                {
                    return Error(400, $"Resource of type \"{parts[0]}\" does not exists");
                }

                lock (Lock)
                {
                    if (parts.Length == 1)
                    {
                        switch (request.HttpMethod)
                        {
                            case "GET": return List(request);
                            case "POST": return Add(body);
                        }
                        return Error(405, "Method not allowed");
                    }

                    if (!long.TryParse(parts[1], out var id) || !Orders.TryGetValue(id, out var order))
                    {
                        return Error(404, $"Id(s) not exists: {parts[1]}");
                    }

                    switch (request.HttpMethod)
                    {
                        case "GET": return Answer(200, new XElement(order));
                        case "PUT":
                            var sent = ReadOrder(body);
                            sent.SetElementValue("id", id);
                            Orders[id] = sent;
                            return Answer(200, new XElement(sent));
                        case "DELETE":
                            Orders.Remove(id);
                            return (200, "text/xml", string.Empty);
                    }
                    return Error(405, "Method not allowed");
                }
            });
        }

        private static (int, string, string) Add(string body)
        {
            // The order is stored as sent with only its id set; PrestaShop validates it and builds
            // it from its cart.
            var order = ReadOrder(body);
            var id = _nextId++;
            order.SetElementValue("id", id);
            Orders[id] = order;
            return Answer(201, new XElement(order));
        }

        /// <summary>
        /// filter[field]=value or =[v1|v2] keeps the orders whose field equals one of the values;
        /// sort=[field_ASC|field_DESC]; display=[id] lists the ids, display=full the whole orders and
        /// no display the entries with their id attribute; limit=n or =offset,n.
        /// </summary>
        private static (int, string, string) List(HttpListenerRequest request)
        {
            IEnumerable<XElement> orders = Orders.Values;
            foreach (string key in request.QueryString.AllKeys.Where(k => k != null && k.StartsWith("filter[")))
            {
                var field = key.Substring("filter[".Length).TrimEnd(']');
                // Only exact values joined by | are matched; PrestaShop's ranges such as [a,b] and
                // % patterns are not supported here.
                var values = Unbracket(request.QueryString[key]).Split('|');
                orders = orders.Where(o => values.Contains(((string)o.Element(field) ?? string.Empty).Trim())).ToList();
            }

            var sort = request.QueryString["sort"];
            if (!string.IsNullOrEmpty(sort))
            {
                var sortBy = Unbracket(sort);
                var descending = sortBy.EndsWith("_DESC", StringComparison.OrdinalIgnoreCase);
                var field = sortBy.Substring(0, sortBy.LastIndexOf('_'));
                Func<XElement, IComparable> keyOf = o =>
                {
                    var text = ((string)o.Element(field) ?? string.Empty).Trim();
                    return decimal.TryParse(text, out var number) ? (IComparable)number : text;
                };
                orders = descending ? orders.OrderByDescending(keyOf).ToList() : orders.OrderBy(keyOf).ToList();
            }

            var limit = request.QueryString["limit"];
            if (!string.IsNullOrEmpty(limit))
            {
                var numbers = limit.Split(',').Select(int.Parse).ToArray();
                orders = numbers.Length == 1 ? orders.Take(numbers[0]) : orders.Skip(numbers[0]).Take(numbers[1]);
            }

            var display = request.QueryString["display"];
            var list = new XElement("orders", orders.Select(o =>
                display == "full" ? new XElement(o)
                : display == "[id]" ? new XElement("order", new XElement("id", (string)o.Element("id")))
                : new XElement("order", new XAttribute("id", (string)o.Element("id")), new XAttribute(XLink + "href", $"{request.Url.GetLeftPart(UriPartial.Authority)}/api/orders/{(string)o.Element("id")}"))));
            return Answer(200, list);
        }

        private static XElement ReadOrder(string body)
        {
            var order = XDocument.Parse(body).Root.Element("order");
            if (order == null) throw new ArgumentException("The body has no order element.");
            return new XElement(order);
        }

        private static string Unbracket(string value)
        {
            value = value ?? string.Empty;
            return value.StartsWith("[") && value.EndsWith("]") ? value.Substring(1, value.Length - 2) : value;
        }

        private static string BasicUser(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ")) return null;
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring("Basic ".Length)));
            return pair.Split(':')[0];
        }

        private static (int, string, string) Answer(int status, XElement content)
        {
            var root = new XElement("prestashop", new XAttribute(XNamespace.Xmlns + "xlink", XLink.NamespaceName), content);
            return (status, "text/xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + root.ToString());
        }

        private static (int, string, string) Error(int status, string message)
        {
            return Answer(status, new XElement("errors", new XElement("error", new XElement("code", status), new XElement("message", new XCData(message)))));
        }
    }
}
