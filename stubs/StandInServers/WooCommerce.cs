// Stand-in for the REST API v3 of a WooCommerce shop ({URL}/wp-json/wc/v3/...): products and their
// variations, product categories, attributes and their terms, tags, orders and their refunds. It keeps what it is
// sent in memory and answers from it as WooCommerce does: ids are given on create, a PUT changes the
// fields it sends, DELETE with force=true removes, lists are paged (page, per_page; 10 by default) and
// filtered by after, status and slug. A term (category, attribute term, tag) whose name or slug its
// taxonomy already has is refused with 400 {"code":"term_exists",...,"data":{"status":400,
// "resource_id":<existing id>}}; a second attribute with the same slug with 400
// woocommerce_rest_cannot_create; a SKU already in use with 400 product_invalid_sku; an unknown id
// with 404. Requests must carry a consumer key and secret (query or Basic authentication).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServers
{
    /// <summary>
    /// Keeps every collection (keyed by path, such as "products" or "orders/5/refunds") as
    /// in-memory JSON under one lock, handing out ids from one counter that every item, order line
    /// and image shares. Handle splits a trailing numeric id off the path, matches the rest against
    /// Routes, checks that the owning product, attribute or order exists, and then lists, creates,
    /// updates or deletes. Create and Update first pass through Refuse for the term, attribute slug
    /// and SKU clashes. Reset clears all state and restarts ids at 1.
    /// </summary>
    public static class WooCommerce
    {
        private const string Base = "/wp-json/wc/v3/";
        private static readonly object Lock = new object();
        private static readonly Dictionary<string, List<JObject>> Collections = new Dictionary<string, List<JObject>>();
        private static int _nextId = 1;

        private static readonly Regex[] Routes =
        {
            new Regex(@"^products$"),
            new Regex(@"^products/(\d+)/variations$"),
            new Regex(@"^products/categories$"),
            new Regex(@"^products/attributes$"),
            new Regex(@"^products/attributes/(\d+)/terms$"),
            new Regex(@"^products/tags$"),
            new Regex(@"^orders$"),
            new Regex(@"^orders/(\d+)/refunds$"),
        };

        /// <summary>Forgets everything the shop was sent.</summary>
        public static void Reset()
        {
            lock (Lock) { Collections.Clear(); _nextId = 1; }
        }

        /// <summary>Copies of what a collection holds (e.g. "products", "products/12/variations",
        /// "products/categories", "products/attributes/3/terms", "orders"), in the order they were
        /// created.</summary>
        public static List<JObject> List(string collection)
        {
            lock (Lock) { return Items(collection).Select(o => (JObject)o.DeepClone()).ToList(); }
        }

        /// <summary>Adds the WooCommerce routes (/wp-json/wc/v3/...) to the server.</summary>
        public static Server Map(Server server)
        {
            return server.Map(Base, Handle);
        }

        private static (int, string, string) Handle(HttpListenerRequest request, string body)
        {
            var query = request.QueryString;
            // Any non-empty consumer_key or consumer_secret, or any Authorization header at all,
            // lets a request through. The values are never checked against stored keys, whereas a
            // real WooCommerce shop answers 401 for keys it does not know.
            if (string.IsNullOrEmpty(query["consumer_key"]) && string.IsNullOrEmpty(query["consumer_secret"]) && string.IsNullOrEmpty(request.Headers["Authorization"]))
            {
                return Error(401, "woocommerce_rest_cannot_view", "Sorry, you cannot list resources.");
            }

            var path = request.Url.AbsolutePath.Substring(Base.Length).Trim('/');
            var segments = path.Split('/');
            string collection = path;
            int? id = null;
            if (segments.Length > 1 && int.TryParse(segments[segments.Length - 1], out int last))
            {
                id = last;
                collection = string.Join("/", segments.Take(segments.Length - 1));
            }

            var route = Routes.Select(r => r.Match(collection)).FirstOrDefault(m => m.Success);
            if (route == null)
            {
                return Error(404, "rest_no_route", "No route was found matching the URL and request method.");
            }

            lock (Lock)
            {
                // A variation, a term or a refund belongs to a product, an attribute or an order that must exist.
                if (route.Groups.Count > 1 && Find(collection.StartsWith("products/attributes") ? "products/attributes" : collection.StartsWith("orders") ? "orders" : "products", int.Parse(route.Groups[1].Value)) == null)
                {
                    return Error(404, "woocommerce_rest_invalid_id", "Invalid ID.");
                }

                var method = request.HttpMethod;
                // Lists come back as a bare array without the X-WP-Total and X-WP-TotalPages
                // headers that the WordPress REST API sends with every list, so a caller paging
                // here can only stop at a short or empty page.
                if (id == null && method == "GET") return Ok(ListPage(collection, query));
                if (id == null && method == "POST") return Create(collection, JObject.Parse(body));

                var item = id == null ? null : Find(collection, id.Value);
                if (item == null)
                {
                    return Error(404, "woocommerce_rest_invalid_id", "Invalid ID.");
                }
                switch (method)
                {
                    case "GET":
                        return Ok(item);
                    case "PUT":
                        return Update(collection, item, JObject.Parse(body));
                    case "DELETE":
                        return Delete(collection, item, query["force"] == "true");
                }
            }
            return Error(404, "rest_no_route", "No route was found matching the URL and request method.");
        }

        private static List<JObject> Items(string collection)
        {
            if (!Collections.TryGetValue(collection, out var items))
            {
                Collections[collection] = items = new List<JObject>();
            }
            return items;
        }

        private static JObject Find(string collection, int id)
        {
            return Items(collection).FirstOrDefault(o => (int)o["id"] == id);
        }

        private static bool IsTerm(string collection) => collection != "products" && collection != "orders" && !collection.EndsWith("/variations") && !collection.EndsWith("/refunds") && collection != "products/attributes";

        private static bool IsPost(string collection) => collection == "products" || collection == "orders";

        /// <summary>Posts (products, orders) newest first, terms by name.</summary>
        private static JArray ListPage(string collection, System.Collections.Specialized.NameValueCollection query)
        {
            IEnumerable<JObject> items = Items(collection);
            if (!string.IsNullOrEmpty(query["after"]))
            {
                var after = DateTime.Parse(query["after"], CultureInfo.InvariantCulture);
                items = items.Where(o => (DateTime)o["date_created"] > after);
            }
            if (!string.IsNullOrEmpty(query["status"]) && query["status"] != "any")
            {
                var statuses = Regex.Split(query["status"], @"[\s,]+").Where(s => s.Length > 0).ToList();
                items = items.Where(o => statuses.Contains((string)o["status"]));
            }
            if (!string.IsNullOrEmpty(query["slug"]))
            {
                items = items.Where(o => (string)o["slug"] == query["slug"]);
            }
            items = IsPost(collection) ? items.OrderByDescending(o => (int)o["id"]) : items.OrderBy(o => (string)o["name"], StringComparer.OrdinalIgnoreCase);

            // Any per_page is taken as given, unlike WooCommerce, which refuses values above 100
            // with a 400 rest_invalid_param.
            var perPage = int.TryParse(query["per_page"], out int p) ? p : 10;
            var page = int.TryParse(query["page"], out int n) ? n : 1;
            return new JArray(items.Skip((page - 1) * perPage).Take(perPage));
        }

        private static (int, string, string) Create(string collection, JObject item)
        {
            var refused = Refuse(collection, item, null);
            if (refused != null) return refused.Value;

            item["id"] = _nextId++;
            if (collection.EndsWith("/refunds"))
            {
                // Each refunded line names the order line (id) it gives back and takes that line's
                // variation; the order lists the refund with a negative total.
                var order = Find("orders", int.Parse(collection.Split('/')[1]));
                foreach (var line in (item["line_items"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    var orderLine = order["line_items"].FirstOrDefault(l => (string)l["id"] == (string)line["id"]);
                    line["variation_id"] = orderLine?["variation_id"];
                    line["id"] = _nextId++;
                }
                ((JArray)order["refunds"]).Add(new JObject { ["id"] = item["id"], ["total"] = "-" + (string)item["amount"] });
            }
            else if (IsTerm(collection) || collection == "products/attributes")
            {
                if (string.IsNullOrEmpty((string)item["slug"])) item["slug"] = Slug((string)item["name"]);
                if (collection == "products/attributes") item["slug"] = "pa_" + item["slug"];
                if (collection == "products/categories" && item["parent"] == null) item["parent"] = 0;
            }
            else
            {
                item["date_created"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                if (item["status"] == null) item["status"] = collection == "orders" ? "pending" : "publish";
                foreach (var list in collection == "orders" ? new[] { "line_items", "shipping_lines", "refunds", "meta_data" }
                    : collection == "products" ? new[] { "images", "categories", "attributes", "tags", "meta_data" }
                    : new[] { "attributes", "meta_data" })
                {
                    if (item[list] == null) item[list] = new JArray();
                }
                if (collection == "orders")
                {
                    item["number"] = item["id"].ToString();
                    foreach (var empty in new[] { "billing", "shipping" }) if (item[empty] == null) item[empty] = new JObject();
                    foreach (var line in item["line_items"].Concat(item["shipping_lines"]).OfType<JObject>()) if (line["id"] == null) line["id"] = _nextId++;
                }
            }
            GiveImageIds(item);
            Items(collection).Add(item);
            return Ok(item, 201);
        }

        private static (int, string, string) Update(string collection, JObject item, JObject changes)
        {
            changes.Remove("id");
            var refused = Refuse(collection, changes, item);
            if (refused != null) return refused.Value;

            foreach (var field in changes.Properties())
            {
                item[field.Name] = field.Value;
            }
            GiveImageIds(item);
            return Ok(item);
        }

        /// <summary>Products go to the trash without force; terms cannot be trashed. A product takes
        /// its variations with it, an attribute its terms.</summary>
        private static (int, string, string) Delete(string collection, JObject item, bool force)
        {
            if (!force)
            {
                // Orders are refused here with 501 as well, while WooCommerce moves an order to
                // the trash when force is not set.
                if (collection != "products") return Error(501, "woocommerce_rest_trash_not_supported", "Resource does not support trashing.");
                item["status"] = "trash";
                return Ok(item);
            }
            Items(collection).Remove(item);
            Collections.Remove(collection + "/" + item["id"] + (collection == "products" ? "/variations" : "/terms"));
            return Ok(item);
        }

        /// <summary>The answer WooCommerce gives when a create or an update clashes with what the shop
        /// holds (current is the item being updated), or null.</summary>
        private static (int, string, string)? Refuse(string collection, JObject item, JObject current)
        {
            var others = Items(collection).Where(o => o != current).ToList();
            if (IsTerm(collection))
            {
                var name = (string)item["name"];
                var slug = (string)item["slug"] ?? Slug(name);
                var parent = (int?)item["parent"] ?? 0;
                var existing = others.FirstOrDefault(o => string.Equals((string)o["slug"], slug, StringComparison.OrdinalIgnoreCase)
                    || (string.Equals((string)o["name"], name, StringComparison.OrdinalIgnoreCase) && ((int?)o["parent"] ?? 0) == parent));
                if (existing != null)
                {
                    return Error(400, "term_exists", "A term with the name provided already exists with this parent.", (int)existing["id"]);
                }
            }
            if (collection == "products/attributes" && current == null)
            {
                var slug = "pa_" + ((string)item["slug"] ?? Slug((string)item["name"]));
                if (others.Any(o => (string)o["slug"] == slug))
                {
                    return Error(400, "woocommerce_rest_cannot_create", $"Slug \"{slug}\" is already in use. Change it, please.");
                }
            }
            var sku = (string)item["sku"];
            if ((collection == "products" || collection.EndsWith("/variations")) && !string.IsNullOrEmpty(sku))
            {
                var owner = Collections.Where(c => c.Key == "products" || c.Key.EndsWith("/variations"))
                    .SelectMany(c => c.Value).FirstOrDefault(o => o != current && (string)o["sku"] == sku);
                if (owner != null)
                {
                    return Error(400, "product_invalid_sku", "Invalid or duplicated SKU.", (int)owner["id"]);
                }
            }
            return null;
        }

        private static void GiveImageIds(JObject item)
        {
            foreach (var image in (item["images"] as JArray ?? new JArray()).OfType<JObject>())
            {
                if (image["id"] == null || image["id"].Type == JTokenType.Null) image["id"] = _nextId++;
                if (image["name"] == null && image["src"] != null) image["name"] = System.IO.Path.GetFileName((string)image["src"]);
            }
        }

        private static string Slug(string name)
        {
            return Regex.Replace((name ?? string.Empty).Trim().ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-');
        }

        private static (int, string, string) Ok(JToken body, int status = 200)
        {
            return (status, "application/json", body.ToString(Formatting.None));
        }

        private static (int, string, string) Error(int status, string code, string message, int? resourceId = null)
        {
            var data = new JObject { ["status"] = status };
            if (resourceId != null) data["resource_id"] = resourceId;
            return (status, "application/json", new JObject { ["code"] = code, ["message"] = message, ["data"] = data }.ToString(Formatting.None));
        }
    }
}
