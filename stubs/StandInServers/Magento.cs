// Stand-in for the Magento 2 REST API (base URL .../rest/V1, JSON, admin bearer token). It keeps what
// it is sent in memory: categories, products (by SKU, with gallery entries), product attributes and
// their options, orders and their status history, and answers from it. Like the shop, a page past the
// last one repeats the last page.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServers
{
    /// <summary>
    /// Answers Magento REST calls from in-memory dictionaries under one lock, where the real shop
    /// uses its database. It numbers every new category, product, gallery entry, attribute, option,
    /// order and history entry from one shared counter, so ids do not follow the shop's own
    /// sequences.
    /// </summary>
    public static class Magento
    {
        private static readonly object Lock = new object();
        private static readonly HashSet<string> Tokens = new HashSet<string>();
        private static readonly SortedDictionary<int, JObject> Categories = new SortedDictionary<int, JObject>();
        private static readonly Dictionary<string, JObject> Products = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        private static readonly SortedDictionary<int, JObject> Attributes = new SortedDictionary<int, JObject>();
        private static readonly SortedDictionary<int, JObject> Orders = new SortedDictionary<int, JObject>();
        private static int _nextId = 1;

        /// <summary>Forgets everything but the two categories every shop has (1 root, 2 default).</summary>
        public static void Reset()
        {
            lock (Lock)
            {
                Tokens.Clear(); Categories.Clear(); Products.Clear(); Attributes.Clear(); Orders.Clear();
                Categories[1] = new JObject { ["id"] = 1, ["parent_id"] = 0, ["name"] = "Root Catalog", ["is_active"] = true };
                Categories[2] = new JObject { ["id"] = 2, ["parent_id"] = 1, ["name"] = "Default Category", ["is_active"] = true };
                _nextId = 3;
            }
        }

        static Magento() { Reset(); }

        /// <summary>The categories, products, attributes and orders as the shop holds them now.</summary>
        public static List<JObject> CategoryList { get { lock (Lock) return Categories.Values.Select(c => (JObject)c.DeepClone()).ToList(); } }
        public static List<JObject> ProductList { get { lock (Lock) return Products.Values.Select(p => (JObject)p.DeepClone()).ToList(); } }
        public static List<JObject> AttributeList { get { lock (Lock) return Attributes.Values.Select(a => (JObject)a.DeepClone()).ToList(); } }
        public static List<JObject> OrderList { get { lock (Lock) return Orders.Values.Select(o => (JObject)o.DeepClone()).ToList(); } }

        /// <summary>Adds the routes under /rest/ (…/rest/V1/… or …/rest/{store}/V1/…) to the server.</summary>
        public static Server Map(Server server)
        {
            return server.Map("/rest/", (request, body) =>
            {
                var path = request.Url.AbsolutePath;
                var v1 = path.IndexOf("/V1/", StringComparison.Ordinal);
                if (v1 < 0) return Error(404, "Request does not match any route.");
                var parts = path.Substring(v1 + "/V1/".Length).Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                var method = request.HttpMethod;
                var json = string.IsNullOrEmpty(body) ? null : JToken.Parse(body);

                lock (Lock)
                {
                    if (string.Join("/", parts) == "integration/admin/token" && method == "POST")
                    {
                        // Any non-empty user name and password get a token; the real shop checks
                        // them against its admin users.
                        if (string.IsNullOrEmpty((string)json?["username"]) || string.IsNullOrEmpty((string)json?["password"]))
                            return Error(401, "The account sign-in was incorrect or your account is disabled temporarily. Please wait and try again later.");
                        var token = Guid.NewGuid().ToString("N");
                        // Tokens stay valid until Reset, whereas the shop's admin tokens expire
                        // after a configured lifetime.
                        Tokens.Add(token);
                        return Ok(token);
                    }

                    var authorization = request.Headers["Authorization"] ?? string.Empty;
                    if (!authorization.StartsWith("Bearer ") || !Tokens.Contains(authorization.Substring("Bearer ".Length)))
                        return Error(401, "The consumer isn't authorized to access %resources.");

                    switch (parts[0])
                    {
                        case "categories": return CategoriesRoute(method, parts, json);
                        case "products": return parts.Length > 1 && parts[1] == "attributes" ? AttributesRoute(request, method, parts, json) : ProductsRoute(request, method, parts, json);
                        case "orders": return OrdersRoute(request, method, parts, json);
                    }
                    return Error(404, "Request does not match any route.");
                }
            });
        }

        #region Categories
        private static (int, string, string) CategoriesRoute(string method, string[] parts, JToken json)
        {
            if (parts.Length == 1 && method == "POST")
            {
                var category = (JObject)json["category"];
                // The category is stored as sent with only an id added; the shop also fills in
                // fields such as path and level and checks the parent.
                category["id"] = _nextId++;
                Categories[(int)category["id"]] = category;
                return Ok(category);
            }
            if (parts.Length != 2 || !int.TryParse(parts[1], out var id) || !Categories.TryGetValue(id, out var stored))
                return NoSuchEntity("id", parts.Length > 1 ? parts[1] : "");

            switch (method)
            {
                case "GET": return Ok(stored);
                case "PUT":
                    Merge(stored, (JObject)json["category"]);
                    stored["id"] = id;
                    return Ok(stored);
                case "DELETE":
                    // Only this category is removed; the shop also deletes its subcategories.
                    Categories.Remove(id);
                    return Ok(true);
            }
            return Error(405, "Request does not match any route.");
        }
        #endregion

        #region Products
        private static (int, string, string) ProductsRoute(HttpListenerRequest request, string method, string[] parts, JToken json)
        {
            if (parts.Length == 1)
            {
                if (method == "GET") return Ok(Page(Products.Values, request));
                if (method == "POST") return SaveProduct(null, (JObject)json["product"]);
                return Error(405, "Request does not match any route.");
            }

            var sku = parts[1];
            if (!Products.TryGetValue(sku, out var stored) && !(method == "PUT" && parts.Length == 2))
                return NoSuchEntity("sku", sku);

            if (parts.Length == 4 && parts[2] == "media" && method == "DELETE")
            {
                var entries = (JArray)stored["media_gallery_entries"] ?? new JArray();
                var entry = entries.FirstOrDefault(e => (string)e["id"] == parts[3]);
                if (entry == null) return NoSuchEntity("id", parts[3]);
                entry.Remove();
                return Ok(true);
            }
            if (parts.Length != 2) return Error(404, "Request does not match any route.");

            switch (method)
            {
                case "GET": return Ok(stored);
                case "PUT": return SaveProduct(stored, (JObject)json["product"], sku);
                case "DELETE":
                    Products.Remove(sku);
                    return Ok(true);
            }
            return Error(405, "Request does not match any route.");
        }

        /// <summary>
        /// Saves a product: a new SKU gets an id, a known one is updated field by field. New gallery
        /// entries get an id and keep their file name; their content is not kept.
        /// </summary>
        private static (int, string, string) SaveProduct(JObject stored, JObject sent, string sku = null)
        {
            sku = sku ?? (string)sent["sku"];
            if (string.IsNullOrEmpty(sku)) return Error(400, "The \"sku\" attribute value is empty. Set the attribute and try again.");
            if (stored == null) Products.TryGetValue(sku, out stored);

            var product = stored ?? new JObject { ["id"] = _nextId++ };
            var id = product["id"];
            Merge(product, sent);
            product["id"] = id;
            product["sku"] = sku;
            // As the shop does, a saved product always answers with these three, empty or not.
            if (product["custom_attributes"] == null) product["custom_attributes"] = new JArray();
            if (product["extension_attributes"] == null) product["extension_attributes"] = new JObject();
            if (product["media_gallery_entries"] == null) product["media_gallery_entries"] = new JArray();

            foreach (JObject entry in (JArray)product["media_gallery_entries"] ?? new JArray())
            {
                if (entry["id"] == null || entry["id"].Type == JTokenType.Null) entry["id"] = _nextId++;
                if (entry["content"] != null)
                {
                    // The file path is the bare name under the root, where the shop saves the
                    // image under subfolders named from the file name's first letters.
                    entry["file"] = "/" + (string)entry["content"]["name"];
                    entry.Remove("content");
                }
            }
            Products[sku] = product;
            return Ok(product);
        }
        #endregion

        #region Attributes
        private static (int, string, string) AttributesRoute(HttpListenerRequest request, string method, string[] parts, JToken json)
        {
            if (parts.Length == 2)
            {
                if (method == "GET") return Ok(Page(Attributes.Values, request));
                if (method != "POST") return Error(405, "Request does not match any route.");

                var attribute = (JObject)json["attribute"];
                var code = (string)attribute["attribute_code"];
                if (Attributes.Values.Any(a => (string)a["attribute_code"] == code))
                    return Error(400, $"An attribute with the same code ({code}) already exists.");
                attribute["attribute_id"] = _nextId++;
                // Options sent with the attribute are dropped, where the shop would create them.
                attribute["options"] = new JArray();
                Attributes[(int)attribute["attribute_id"]] = attribute;
                return Ok(attribute);
            }

            // The attribute is named by its code or by its id.
            var stored = Attributes.Values.FirstOrDefault(a => (string)a["attribute_code"] == parts[2] || (string)a["attribute_id"] == parts[2]);
            if (stored == null) return NoSuchEntity("attributeCode", parts[2]);

            if (parts.Length == 3 && method == "GET") return Ok(stored);
            if (parts.Length == 4 && parts[3] == "options")
            {
                var options = (JArray)stored["options"];
                if (method == "GET") return Ok(options);
                if (method == "POST")
                {
                    var option = (JObject)json["option"];
                    var label = (string)option["label"];
                    if (options.Any(o => (string)o["label"] == label))
                        return Error(400, $"Admin store attribute option label \"{label}\" is already exists.");
                    var optionId = (_nextId++).ToString(CultureInfo.InvariantCulture);
                    options.Add(new JObject { ["label"] = label, ["value"] = optionId });
                    // The shop answers with the new option id as a JSON string.
                    return Ok(optionId);
                }
            }
            return Error(404, "Request does not match any route.");
        }
        #endregion

        #region Orders
        private static (int, string, string) OrdersRoute(HttpListenerRequest request, string method, string[] parts, JToken json)
        {
            if (parts.Length == 1)
            {
                if (method == "GET") return Ok(Page(Orders.Values, request));
                if (method != "POST") return Error(405, "Request does not match any route.");

                // Saves the order: a known entity_id is updated field by field, a new one is added
                // with the next id, an increment id and the creation time.
                var sent = (JObject)json["entity"];
                var known = sent["entity_id"] != null && Orders.ContainsKey((int)sent["entity_id"]);
                var order = known ? Orders[(int)sent["entity_id"]] : new JObject
                {
                    ["entity_id"] = _nextId++,
                    ["created_at"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    ["status_histories"] = new JArray(),
                };
                var entityId = order["entity_id"];
                Merge(order, sent);
                order["entity_id"] = entityId;
                // The shop takes increment ids from its own per-store sequence, not from the
                // entity id.
                if (order["increment_id"] == null) order["increment_id"] = (100000000 + (int)entityId).ToString(CultureInfo.InvariantCulture);
                Orders[(int)entityId] = order;
                return Ok(order);
            }

            if (!int.TryParse(parts[1], out var id) || !Orders.TryGetValue(id, out var stored))
                return NoSuchEntity("entityId", parts[1]);

            if (parts.Length == 2 && method == "GET") return Ok(stored);
            if (parts.Length == 3 && parts[2] == "comments" && method == "POST")
            {
                var history = (JObject)json["statusHistory"];
                history["entity_id"] = _nextId++;
                history["parent_id"] = id;
                history["created_at"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                ((JArray)stored["status_histories"]).Add(history);
                if (!string.IsNullOrEmpty((string)history["status"])) stored["status"] = history["status"];
                return Ok(true);
            }
            return Error(404, "Request does not match any route.");
        }
        #endregion

        #region Search criteria
        /// <summary>
        /// Applies searchCriteria: the filters of a group are joined with OR, the groups with AND
        /// (condition_type eq, neq, in, nin, like, from, to, gt, gteq, lt, lteq); then pageSize and
        /// currentPage, where a page past the last one gives the last page.
        /// </summary>
        private static JObject Page(IEnumerable<JObject> all, HttpListenerRequest request)
        {
            var criteria = new Dictionary<string, string>();
            foreach (string key in request.QueryString.AllKeys.Where(k => k != null && k.StartsWith("searchCriteria")))
            {
                criteria[key] = request.QueryString[key];
            }

            // Sort orders in searchCriteria are ignored, so items come back in storage order,
            // where the shop would sort them.
            var groups = criteria.Keys
                .Where(k => k.StartsWith("searchCriteria[filter_groups]") && k.EndsWith("[field]"))
                .Select(k => new { Group = Index(k, 1), Filter = k.Substring(0, k.Length - "[field]".Length) })
                .GroupBy(f => f.Group);

            var items = all.ToList();
            foreach (var group in groups)
            {
                var filters = group.Select(f => new
                {
                    Field = criteria[f.Filter + "[field]"],
                    Value = criteria.TryGetValue(f.Filter + "[value]", out var value) ? value ?? string.Empty : string.Empty,
                    Condition = criteria.TryGetValue(f.Filter + "[condition_type]", out var condition) && !string.IsNullOrEmpty(condition) ? condition : "eq",
                }).ToList();
                items = items.Where(item => filters.Any(f => Matches((string)item[f.Field], f.Condition, f.Value))).ToList();
            }

            var total = items.Count;
            if (criteria.TryGetValue("searchCriteria[pageSize]", out var size) && int.TryParse(size, out var pageSize) && pageSize > 0)
            {
                var lastPage = Math.Max(1, (int)Math.Ceiling(total / (double)pageSize));
                var page = criteria.TryGetValue("searchCriteria[currentPage]", out var current) && int.TryParse(current, out var number) ? number : 1;
                items = items.Skip((Math.Min(Math.Max(page, 1), lastPage) - 1) * pageSize).Take(pageSize).ToList();
            }
            return new JObject { ["items"] = new JArray(items), ["total_count"] = total };
        }

        private static int Index(string key, int position)
        {
            var pieces = key.Split('[', ']').Where(p => p.Length > 0).ToArray();
            return int.Parse(pieces[position + 1]);
        }

        private static bool Matches(string actual, string condition, string value)
        {
            var values = value.Split(',').Select(v => v.Trim()).ToList();
            switch (condition)
            {
                case "eq": return actual == value;
                case "neq": return actual != value;
                case "in": return actual != null && values.Contains(actual);
                case "nin": return actual == null || !values.Contains(actual);
                // Unlike the shop's SQL LIKE, percent signs are only stripped from the ends and
                // the rest is matched as a case-insensitive substring, so a value without % still
                // matches anywhere in the field.
                case "like": return actual != null && actual.IndexOf(value.Trim('%'), StringComparison.OrdinalIgnoreCase) >= 0;
                case "from": case "gteq": return actual != null && Compare(actual, value) >= 0;
                case "to": case "lteq": return actual != null && Compare(actual, value) <= 0;
                case "gt": return actual != null && Compare(actual, value) > 0;
                case "lt": return actual != null && Compare(actual, value) < 0;
            }
            return false;
        }

        private static int Compare(string a, string b)
        {
            if (decimal.TryParse(a, NumberStyles.Any, CultureInfo.InvariantCulture, out var x) && decimal.TryParse(b, NumberStyles.Any, CultureInfo.InvariantCulture, out var y))
                return x.CompareTo(y);
            return string.CompareOrdinal(a, b);
        }
        #endregion

        private static void Merge(JObject target, JObject source)
        {
            foreach (var property in source.Properties())
            {
                target[property.Name] = property.Value.DeepClone();
            }
        }

        private static (int, string, string) Ok(object value)
        {
            return (200, "application/json", JsonConvert.SerializeObject(value));
        }

        private static (int, string, string) NoSuchEntity(string field, string value)
        {
            return (404, "application/json", JsonConvert.SerializeObject(new
            {
                message = "No such entity with %fieldName = %fieldValue",
                parameters = new { fieldName = field, fieldValue = value },
            }));
        }

        private static (int, string, string) Error(int status, string message)
        {
            return (status, "application/json", JsonConvert.SerializeObject(new { message }));
        }
    }
}
