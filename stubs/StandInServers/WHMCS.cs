// Stand-in for the WHMCS API (POST {URL}/includes/api.php, parameters in the form body or the query
// string, responsetype=json). It answers GetInvoices, GetInvoice, GetClientsDetails and
// GetClientsProducts from the clients, services and invoices it holds in memory, which a test adds
// with AddClient, AddService and AddInvoice.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServers
{
    public static class WHMCS
    {
        private static readonly object Lock = new object();
        private static readonly SortedDictionary<int, JObject> Clients = new SortedDictionary<int, JObject>();
        private static readonly SortedDictionary<int, JObject> Services = new SortedDictionary<int, JObject>();
        private static readonly SortedDictionary<int, JObject> Invoices = new SortedDictionary<int, JObject>();
        private static int _nextId = 1;

        /// <summary>Forgets every client, service and invoice.</summary>
        public static void Reset()
        {
            lock (Lock) { Clients.Clear(); Services.Clear(); Invoices.Clear(); _nextId = 1; }
        }

        /// <summary>Adds a client (firstname, lastname, companyname, email, address1, address2, city,
        /// state, postcode, countrycode, phonenumber, ...) and returns its id.</summary>
        public static int AddClient(JObject client)
        {
            lock (Lock)
            {
                var id = _nextId++;
                client = (JObject)client.DeepClone();
                client["id"] = client["userid"] = client["client_id"] = id;
                Clients[id] = client;
                return id;
            }
        }

        /// <summary>Adds a service (product) of a client, with its first configurable option value, and
        /// returns its id.</summary>
        public static int AddService(int clientId, string name, string configOptionValue = null)
        {
            lock (Lock)
            {
                var id = _nextId++;
                var options = new JArray();
                if (configOptionValue != null) options.Add(new JObject { ["id"] = 1, ["option"] = "Quantity", ["type"] = "quantity", ["value"] = configOptionValue });
                Services[id] = new JObject
                {
                    ["id"] = id,
                    ["clientid"] = clientId,
                    ["name"] = name,
                    ["translated_name"] = name,
                    ["configoptions"] = new JObject { ["configoption"] = options },
                };
                return id;
            }
        }

        /// <summary>Adds an invoice of a client with its lines ({type, relid, description, amount})
        /// and returns its id. The total is the sum of the lines; the invoice number is the id.</summary>
        public static int AddInvoice(int clientId, string status, string paymentMethod, string notes, params JObject[] items)
        {
            lock (Lock)
            {
                var id = _nextId++;
                var total = items.Sum(i => decimal.Parse((string)i["amount"], CultureInfo.InvariantCulture));
                var lines = new JArray(items.Select((item, index) =>
                {
                    var line = (JObject)item.DeepClone();
                    line["id"] = index + 1;
                    return line;
                }));
                Invoices[id] = new JObject
                {
                    ["id"] = id,
                    ["invoicenum"] = id.ToString(CultureInfo.InvariantCulture),
                    ["userid"] = clientId,
                    ["status"] = status,
                    ["paymentmethod"] = paymentMethod,
                    ["notes"] = notes,
                    ["total"] = total.ToString("0.00", CultureInfo.InvariantCulture),
                    ["items"] = new JObject { ["item"] = lines },
                };
                return id;
            }
        }

        /// <summary>Adds the route /includes/api.php to the server.</summary>
        public static Server Map(Server server)
        {
            return server.Map("/includes/api.php", (request, body) =>
            {
                var parameters = new NameValueCollection(request.QueryString);
                if (!string.IsNullOrEmpty(body)) parameters.Add(ParseForm(body));

                // Any non-empty identifier and secret, or username and password, pass here without
                // being checked, unlike WHMCS, which answers "Authentication Failed" to
                // credentials it does not hold.
                if ((string.IsNullOrEmpty(parameters["identifier"]) || string.IsNullOrEmpty(parameters["secret"]))
                    && (string.IsNullOrEmpty(parameters["username"]) || string.IsNullOrEmpty(parameters["password"])))
                {
                    return Error(403, "Authentication Failed");
                }

                lock (Lock)
                {
                    switch (parameters["action"])
                    {
                        case "GetInvoices": return GetInvoices(parameters);
                        case "GetInvoice": return GetInvoice(parameters);
                        case "GetClientsDetails": return GetClientsDetails(parameters);
                        case "GetClientsProducts": return GetClientsProducts(parameters);
                    }
                }
                return Error(400, "Command Not Found");
            });
        }

        /// <summary>Invoices with the given status (all when empty), from limitstart, at most limitnum
        /// (25 when not given); totalresults counts all that match.</summary>
        private static (int, string, string) GetInvoices(NameValueCollection parameters)
        {
            var status = parameters["status"];
            var matching = Invoices.Values.Where(i => string.IsNullOrEmpty(status) || (string)i["status"] == status).ToList();
            var start = int.TryParse(parameters["limitstart"], out var s) ? s : 0;
            var number = int.TryParse(parameters["limitnum"], out var n) ? n : 25;
            var page = matching.Skip(start).Take(number).Select(invoice =>
            {
                var client = Clients.TryGetValue((int)invoice["userid"], out var c) ? c : new JObject();
                return new JObject
                {
                    ["id"] = invoice["id"],
                    ["userid"] = invoice["userid"],
                    ["firstname"] = client["firstname"],
                    ["lastname"] = client["lastname"],
                    ["companyname"] = client["companyname"],
                    ["invoicenum"] = invoice["invoicenum"],
                    ["total"] = invoice["total"],
                    ["status"] = invoice["status"],
                    ["paymentmethod"] = invoice["paymentmethod"],
                    ["notes"] = invoice["notes"],
                };
            }).ToList();

            return Success(new JObject
            {
                ["totalresults"] = matching.Count,
                ["startnumber"] = start,
                ["numreturned"] = page.Count,
                ["invoices"] = new JObject { ["invoice"] = new JArray(page) },
            });
        }

        private static (int, string, string) GetInvoice(NameValueCollection parameters)
        {
            if (!int.TryParse(parameters["invoiceid"], out var id) || !Invoices.TryGetValue(id, out var invoice))
                return Error(200, "Invoice ID Not Found");
            var answer = (JObject)invoice.DeepClone();
            answer["invoiceid"] = id;
            return Success(answer);
        }

        private static (int, string, string) GetClientsDetails(NameValueCollection parameters)
        {
            if (!int.TryParse(parameters["clientid"], out var id) || !Clients.TryGetValue(id, out var client))
                return Error(200, "Client Not Found");
            var answer = (JObject)client.DeepClone();
            answer["client"] = client.DeepClone();
            return Success(answer);
        }

        private static (int, string, string) GetClientsProducts(NameValueCollection parameters)
        {
            int.TryParse(parameters["clientid"], out var clientId);
            int.TryParse(parameters["serviceid"], out var serviceId);
            var matching = Services.Values.Where(p => (clientId == 0 || (int)p["clientid"] == clientId) && (serviceId == 0 || (int)p["id"] == serviceId)).ToList();
            var start = int.TryParse(parameters["limitstart"], out var s) ? s : 0;
            var number = int.TryParse(parameters["limitnum"], out var n) ? n : 25;
            var page = matching.Skip(start).Take(number).ToList();
            return Success(new JObject
            {
                ["clientid"] = clientId,
                ["serviceid"] = serviceId,
                ["totalresults"] = matching.Count,
                ["startnumber"] = start,
                ["numreturned"] = page.Count,
                ["products"] = new JObject { ["product"] = new JArray(page) },
            });
        }

        private static NameValueCollection ParseForm(string body)
        {
            var form = new NameValueCollection();
            foreach (var pair in body.Split('&').Where(p => p.Length > 0))
            {
                var index = pair.IndexOf('=');
                var key = index < 0 ? pair : pair.Substring(0, index);
                var value = index < 0 ? string.Empty : pair.Substring(index + 1);
                form[Uri.UnescapeDataString(key.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
            return form;
        }

        private static (int, string, string) Success(JObject answer)
        {
            answer.AddFirst(new JProperty("result", "success"));
            return (200, "application/json", answer.ToString(Formatting.None));
        }

        private static (int, string, string) Error(int status, string message)
        {
            return (status, "application/json", JsonConvert.SerializeObject(new { result = "error", message }));
        }
    }
}
