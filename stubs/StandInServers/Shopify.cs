// Stand-in for a Shopify shop's Admin API: the GraphQL operations (POST /admin/api/<v>/graphql.json,
// dispatched on the root field) and the REST calls (orders, transactions, products, cancel) that
// the Shopify connector and its client library make. Everything lives in memory and answers from
// what was sent; ids are gid://shopify/<Type>/<n> in GraphQL and the same <n> in REST. A fresh shop
// has one location and the Online Store channel; tests reset it and seed orders.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServers
{
    public static class Shopify
    {
        private static readonly object _lock = new object();
        private static ShopState _shop = new ShopState();

        /// <summary>Adds the routes under /admin/ to the server.</summary>
        public static Server Map(Server server)
        {
            return server.Map("/admin/", Handle);
        }

        /// <summary>Empties the shop: no products, collections or orders; one location, one channel.</summary>
        public static void Reset()
        {
            lock (_lock) { _shop = new ShopState(); }
        }

        /// <summary>
        /// Adds an order in the REST shape. Missing ids, number, name, creation date, tags and line
        /// item ids are filled in; a "transactions" array is kept apart for transactions.json.
        /// Returns the stored order.
        /// </summary>
        public static JObject SeedOrder(JObject order)
        {
            lock (_lock)
            {
                var stored = (JObject)order.DeepClone();
                var id = stored.Value<long?>("id") ?? _shop.Next("Order");
                stored["id"] = id;
                stored["admin_graphql_api_id"] = Gid("Order", id);
                if (stored["order_number"] == null) stored["order_number"] = 1000 + id;
                if (stored["name"] == null) stored["name"] = "#" + stored.Value<long>("order_number");
                if (stored["created_at"] == null) stored["created_at"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                if (stored["tags"] == null) stored["tags"] = string.Empty;
                foreach (var lineItem in (stored["line_items"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    if (lineItem["id"] == null) lineItem["id"] = _shop.Next("LineItem");
                }
                _shop.Transactions[id] = stored["transactions"] as JArray ?? new JArray();
                stored.Remove("transactions");
                _shop.Orders.Add(stored);
                return (JObject)stored.DeepClone();
            }
        }

        /// <summary>The products in the GraphQL shape, as product(id) answers them.</summary>
        public static List<JObject> Products()
        {
            lock (_lock) { return _shop.Products.Select(RenderProduct).ToList(); }
        }

        public static List<JObject> Collections()
        {
            lock (_lock) { return _shop.Collections.Select(RenderCollection).ToList(); }
        }

        /// <summary>The orders in the REST shape, with their tags and cancellation.</summary>
        public static List<JObject> Orders()
        {
            lock (_lock) { return _shop.Orders.Select(s => (JObject)s.DeepClone()).ToList(); }
        }

        #region Routing

        private static (int Status, string ContentType, string Body) Handle(HttpListenerRequest request, string body)
        {
            // Any non-empty access token is accepted here. Shopify also checks that the token is
            // valid for the shop and its scopes, and answers 401 or 403 when it is not.
            if (string.IsNullOrEmpty(request.Headers["X-Shopify-Access-Token"]))
            {
                return Json(401, new JObject { ["errors"] = "[API] Invalid API key or access token (unrecognized login or wrong password)" });
            }

            var path = request.Url.AbsolutePath;
            var match = Regex.Match(path, @"^/admin/api/[^/]+/(.+)$");
            if (!match.Success)
            {
                return Json(404, new JObject { ["errors"] = "Not Found" });
            }

            var resource = match.Groups[1].Value;
            lock (_lock)
            {
                if (resource == "graphql.json" && request.HttpMethod == "POST") return Json(200, GraphQL(body));
                if (resource == "orders.json" && request.HttpMethod == "GET") return Json(200, new JObject { ["orders"] = new JArray(ListOrders(request.QueryString)) });

                var orderMatch = Regex.Match(resource, @"^orders/(\d+)/(transactions|cancel)\.json$");
                if (orderMatch.Success)
                {
                    var order = _shop.Orders.FirstOrDefault(f => f.Value<long>("id") == long.Parse(orderMatch.Groups[1].Value));
                    if (order == null) return Json(404, new JObject { ["errors"] = "Not Found" });
                    if (orderMatch.Groups[2].Value == "transactions" && request.HttpMethod == "GET")
                    {
                        return Json(200, new JObject { ["transactions"] = _shop.Transactions[order.Value<long>("id")].DeepClone() });
                    }
                    if (orderMatch.Groups[2].Value == "cancel" && request.HttpMethod == "POST")
                    {
                        if (order["cancelled_at"]?.Type == JTokenType.String) return Json(422, new JObject { ["error"] = "Order has already been cancelled" });
                        // The request body is ignored here, so reason, email and restock have no
                        // effect and cancel_reason is never set. Shopify reads those options and
                        // records the reason on the order.
                        order["cancelled_at"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                        order["closed_at"] = order["cancelled_at"];
                        return Json(200, new JObject { ["order"] = order.DeepClone() });
                    }
                }

                var productMatch = Regex.Match(resource, @"^products/(\d+)\.json$");
                if (productMatch.Success && request.HttpMethod == "GET")
                {
                    var product = _shop.Products.FirstOrDefault(f => (string)f["id"] == Gid("Product", long.Parse(productMatch.Groups[1].Value)));
                    return product == null ? Json(404, new JObject { ["errors"] = "Not Found" }) : Json(200, new JObject { ["product"] = RestProduct(product) });
                }
            }

            return Json(404, new JObject { ["errors"] = "Not Found" });
        }

        private static (int, string, string) Json(int status, JToken body)
        {
            // No rate-limit headers are sent and no request is throttled with 429. Shopify sends
            // X-Shopify-Shop-Api-Call-Limit on REST answers and throttles clients that go over
            // their limit.
            return (status, "application/json", body.ToString(Formatting.None));
        }

        #endregion

        #region REST

        /// <summary>
        /// orders.json with its filters: ids, status (open by default, closed, cancelled, any),
        /// financial_status, fulfillment_status (shipped, partial, unshipped, unfulfilled, any),
        /// created_at_min/max and limit (50 by default, 250 at most).
        /// </summary>
        private static IEnumerable<JObject> ListOrders(System.Collections.Specialized.NameValueCollection query)
        {
            // Only the filters listed above are read here; since_id, updated_at_min/max, fields
            // and page_info are ignored. No Link header points to a next page, so only the first
            // page, cut by limit, is ever returned. Shopify pages orders.json through page_info
            // cursors in the Link header.
            IEnumerable<JObject> orders = _shop.Orders;

            if (!string.IsNullOrEmpty(query["ids"]))
            {
                var ids = query["ids"].Split(',').Select(s => long.Parse(s.Trim())).ToList();
                orders = orders.Where(w => ids.Contains(w.Value<long>("id")));
            }

            switch (string.IsNullOrEmpty(query["status"]) ? "open" : query["status"])
            {
                case "open": orders = orders.Where(w => w["closed_at"]?.Type != JTokenType.String && w["cancelled_at"]?.Type != JTokenType.String); break;
                case "closed": orders = orders.Where(w => w["closed_at"]?.Type == JTokenType.String); break;
                case "cancelled": orders = orders.Where(w => w["cancelled_at"]?.Type == JTokenType.String); break;
            }

            var financialStatus = query["financial_status"];
            if (!string.IsNullOrEmpty(financialStatus) && financialStatus != "any")
            {
                orders = orders.Where(w => (string)w["financial_status"] == financialStatus);
            }

            switch (query["fulfillment_status"])
            {
                case "shipped": orders = orders.Where(w => (string)w["fulfillment_status"] == "fulfilled"); break;
                case "partial": orders = orders.Where(w => (string)w["fulfillment_status"] == "partial"); break;
                case "unshipped": orders = orders.Where(w => string.IsNullOrEmpty((string)w["fulfillment_status"])); break;
                case "unfulfilled": orders = orders.Where(w => (string)w["fulfillment_status"] != "fulfilled"); break;
            }

            if (!string.IsNullOrEmpty(query["created_at_min"]))
            {
                var min = DateTimeOffset.Parse(query["created_at_min"], CultureInfo.InvariantCulture);
                orders = orders.Where(w => DateTimeOffset.Parse((string)w["created_at"], CultureInfo.InvariantCulture) >= min);
            }
            if (!string.IsNullOrEmpty(query["created_at_max"]))
            {
                var max = DateTimeOffset.Parse(query["created_at_max"], CultureInfo.InvariantCulture);
                orders = orders.Where(w => DateTimeOffset.Parse((string)w["created_at"], CultureInfo.InvariantCulture) <= max);
            }

            var limit = string.IsNullOrEmpty(query["limit"]) ? 50 : Math.Min(int.Parse(query["limit"]), 250);
            return orders.OrderBy(o => o.Value<long>("id")).Take(limit).Select(s => (JObject)s.DeepClone()).ToList();
        }

        private static JObject RestProduct(JObject product)
        {
            var id = NumericId((string)product["id"]);
            // Only part of Shopify's REST product is built here. Shopify also sends body_html,
            // vendor, product_type, options, images and dates, and more fields on each variant.
            return new JObject
            {
                ["id"] = id,
                ["admin_graphql_api_id"] = product["id"],
                ["title"] = product["title"],
                ["handle"] = product["handle"],
                ["status"] = ((string)product["status"])?.ToLowerInvariant(),
                ["tags"] = string.Join(", ", product["tags"].Values<string>()),
                ["variants"] = new JArray(product["variants"].Select(v => new JObject
                {
                    ["id"] = NumericId((string)v["id"]),
                    ["product_id"] = id,
                    ["title"] = VariantTitle((JObject)v),
                    ["sku"] = v["inventoryItem"]["sku"],
                    ["barcode"] = v["barcode"],
                    ["price"] = Money(v["price"]),
                    ["compare_at_price"] = Money(v["compareAtPrice"]),
                    ["inventory_item_id"] = NumericId((string)v["inventoryItem"]["id"])
                }))
            };
        }

        #endregion

        #region GraphQL

        private static JObject GraphQL(string body)
        {
            List<Field> fields;
            bool isMutation;
            try
            {
                var request = JObject.Parse(body);
                var reader = new GraphQLReader((string)request["query"] ?? string.Empty, request["variables"] as JObject ?? new JObject());
                fields = reader.RootFields(out isMutation);
            }
            catch (Exception e)
            {
                return Errors("Parse error: " + e.Message);
            }

            var data = new JObject();
            // Each root field is answered with its whole rendered object, whatever its selection
            // set asks for. Shopify returns only the selected fields.
            foreach (var field in fields)
            {
                JToken value;
                try
                {
                    value = isMutation ? Mutation(field) : Query(field);
                }
                catch (Exception e)
                {
                    return Errors(e.Message);
                }
                if (value == null) return Errors($"Field '{field.Name}' doesn't exist on type '{(isMutation ? "Mutation" : "QueryRoot")}'");
                data[field.Alias] = value;
            }
            // No "extensions" object with query cost and throttle status is added, unlike
            // Shopify's GraphQL answers.
            return new JObject { ["data"] = data };
        }

        private static JObject Errors(string message)
        {
            return new JObject { ["errors"] = new JArray(new JObject { ["message"] = message }) };
        }

        /// <summary>The answer to a root query field, or null when the shop has no such field.</summary>
        private static JToken Query(Field field)
        {
            switch (field.Name)
            {
                case "product":
                    var product = FindProduct((string)field.Args["id"]);
                    return product == null ? JValue.CreateNull() : RenderProduct(product);
                case "productVariant":
                    var found = FindVariant((string)field.Args["id"]);
                    return found.Variant == null ? JValue.CreateNull() : RenderVariant(found.Variant, found.Product);
                case "collection":
                    var collection = _shop.Collections.FirstOrDefault(f => (string)f["id"] == (string)field.Args["id"]);
                    return collection == null ? JValue.CreateNull() : RenderCollection(collection);
                case "products":
                    return Connection(FilterProducts((string)field.Args["query"]), field.Args, p => RenderProduct(p));
                case "shop":
                    var locationArgs = GraphQLReader.NestedArguments(field.Selection, "locations");
                    return new JObject
                    {
                        ["id"] = Gid("Shop", 1),
                        ["name"] = "Stand-in shop",
                        ["locations"] = Connection(_shop.Locations, locationArgs, l => (JObject)l.DeepClone())
                    };
                case "channels":
                    return Connection(_shop.Channels, field.Args, c => (JObject)c.DeepClone());
            }
            return null;
        }

        /// <summary>The payload of a root mutation field, or null when the shop has no such mutation.</summary>
        private static JToken Mutation(Field field)
        {
            var args = field.Args;
            switch (field.Name)
            {
                case "productCreate": return ProductCreate(args["input"] as JObject ?? new JObject());
                case "productUpdate": return ProductUpdate(args["input"] as JObject ?? new JObject());
                case "productDelete": return ProductDelete((string)args["input"]?["id"]);
                case "productVariantsBulkCreate": return VariantsBulkCreate((string)args["productId"], args["variants"] as JArray ?? new JArray());
                case "productVariantsBulkUpdate": return VariantsBulkUpdate((string)args["productId"], args["variants"] as JArray ?? new JArray());
                case "productVariantsBulkDelete": return VariantsBulkDelete((string)args["productId"], args["variantsIds"] as JArray ?? new JArray());
                case "productOptionsReorder": return OptionsReorder((string)args["productId"], args["options"] as JArray ?? new JArray());
                case "productCreateMedia": return CreateMedia((string)args["productId"], args["media"] as JArray ?? new JArray());
                case "productDeleteMedia": return DeleteMedia((string)args["productId"], args["mediaIds"] as JArray ?? new JArray());
                case "productVariantAppendMedia": return VariantAppendMedia((string)args["productId"], args["variantMedia"] as JArray ?? new JArray());
                case "collectionCreate": return CollectionCreate(args["input"] as JObject ?? new JObject());
                case "collectionUpdate": return CollectionUpdate(args["input"] as JObject ?? new JObject());
                case "collectionDelete": return CollectionDelete((string)args["input"]?["id"]);
                case "publishablePublish": return PublishablePublish((string)args["id"], args["input"]);
                case "inventoryItemUpdate": return InventoryItemUpdate((string)args["id"], args["input"] as JObject ?? new JObject());
                case "inventoryActivate": return InventoryActivate((string)args["inventoryItemId"], (string)args["locationId"]);
                case "inventorySetQuantities": return InventorySetQuantities(args["input"] as JObject ?? new JObject());
                case "metafieldsDelete": return MetafieldsDelete(args["metafields"] as JArray ?? new JArray());
                case "tagsAdd": return TagsAdd((string)args["id"], args["tags"]);
            }
            return null;
        }

        #region Products

        private static JObject ProductCreate(JObject input)
        {
            if (string.IsNullOrWhiteSpace((string)input["title"]))
            {
                return Payload("product", null, UserError("Title can't be blank", "title"));
            }

            var product = new JObject
            {
                ["id"] = _shop.Gid("Product"),
                ["createdAt"] = Now(),
                ["status"] = "ACTIVE",
                ["tags"] = new JArray(),
                ["options"] = new JArray(),
                ["variants"] = new JArray(),
                ["media"] = new JArray(),
                ["metafields"] = new JArray(),
                ["publications"] = new JArray()
            };
            SetProductFields(product, input);
            if (string.IsNullOrEmpty((string)product["handle"])) product["handle"] = NewHandle((string)product["title"]);

            // Without options the product has the single option Title / Default Title.
            var productOptions = input["productOptions"] as JArray;
            if (productOptions == null || productOptions.Count == 0)
            {
                productOptions = new JArray(new JObject { ["name"] = "Title", ["values"] = new JArray(new JObject { ["name"] = "Default Title" }) });
            }
            foreach (var option in productOptions)
            {
                var productOption = AddOption(product, (string)option["name"]);
                foreach (var value in option["values"] ?? new JArray()) AddOptionValue(productOption, (string)value["name"]);
            }

            // One variant is made from the first value of each option.
            var variant = NewVariant(product, new JObject());
            variant["selectedOptions"] = new JArray(product["options"].Select(s => new JObject { ["name"] = s["name"], ["value"] = s["optionValues"].First["name"] }));
            StockAt(variant, (string)_shop.Locations.First()["id"], 0);
            ((JArray)product["variants"]).Add(variant);

            _shop.Products.Add(product);
            return Payload("product", RenderProduct(product));
        }

        private static JObject ProductUpdate(JObject input)
        {
            var product = FindProduct((string)input["id"]);
            if (product == null) return Payload("product", null, UserError("Product does not exist", "id"));

            SetProductFields(product, input);
            return Payload("product", RenderProduct(product));
        }

        /// <summary>
        /// The ProductInput fields kept: text fields, status, tags (a comma list or an array), SEO,
        /// metafields (added or replaced by namespace and key) and collectionsToJoin.
        /// </summary>
        private static void SetProductFields(JObject product, JObject input)
        {
            foreach (var key in new[] { "title", "handle", "descriptionHtml", "status", "productType", "vendor", "templateSuffix" })
            {
                if (input[key] != null && input[key].Type != JTokenType.Null) product[key] = input[key];
            }
            if (input["tags"] != null && input["tags"].Type != JTokenType.Null)
            {
                var tags = input["tags"].Type == JTokenType.Array ? input["tags"].Values<string>() : ((string)input["tags"]).Split(',');
                product["tags"] = new JArray(tags.Select(s => s.Trim()).Where(w => w.Length > 0).Distinct());
            }
            if (input["seo"] is JObject seo) product["seo"] = seo.DeepClone();
            foreach (var metafield in (input["metafields"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var metafields = (JArray)product["metafields"];
                metafields.Where(w => (string)w["namespace"] == (string)metafield["namespace"] && (string)w["key"] == (string)metafield["key"]).ToList().ForEach(f => f.Remove());
                metafields.Add(new JObject { ["id"] = _shop.Gid("Metafield"), ["namespace"] = metafield["namespace"], ["key"] = metafield["key"], ["value"] = metafield["value"], ["type"] = metafield["type"] });
            }
            foreach (var collectionId in (input["collectionsToJoin"] as JArray ?? new JArray()).Values<string>().Where(w => w != null))
            {
                var collection = _shop.Collections.FirstOrDefault(f => (string)f["id"] == collectionId);
                var productIds = (JArray)collection?["productIds"];
                if (productIds != null && !productIds.Values<string>().Contains((string)product["id"])) productIds.Add(product["id"]);
            }
            product["updatedAt"] = Now();
        }

        private static JObject ProductDelete(string id)
        {
            var product = FindProduct(id);
            if (product == null) return new JObject { ["deletedProductId"] = null, ["shop"] = new JObject { ["id"] = Gid("Shop", 1) }, ["userErrors"] = UserError("Product does not exist", "id") };

            _shop.Products.Remove(product);
            foreach (var variant in product["variants"]) RemoveLevels(variant);
            foreach (var collection in _shop.Collections) ((JArray)collection["productIds"]).Where(w => (string)w == id).ToList().ForEach(f => f.Remove());
            return new JObject { ["deletedProductId"] = id, ["shop"] = new JObject { ["id"] = Gid("Shop", 1) }, ["userErrors"] = new JArray() };
        }

        #endregion

        #region Variants

        /// <summary>
        /// Creates the variants, all or none: an unknown option or a combination of option values
        /// that a variant already has is a user error. New option values are added to the options.
        /// </summary>
        private static JObject VariantsBulkCreate(string productId, JArray variants)
        {
            var product = FindProduct(productId);
            if (product == null) return Payload("productVariants", null, UserError("Product does not exist", "productId"));

            var errors = new JArray();
            var created = new List<JObject>();
            var combinations = product["variants"].Select(s => Combination(s["selectedOptions"])).ToList();
            for (var i = 0; i < variants.Count; i++)
            {
                var input = (JObject)variants[i];
                if (input["id"] != null) { errors.Add(UserErrorItem("Variant id can't be given when creating", "variants", i.ToString(), "id")); continue; }

                var selectedOptions = SelectedOptions(product, input["optionValues"] as JArray, null, i, errors, false);
                if (selectedOptions == null) continue;
                if (combinations.Contains(Combination(selectedOptions)))
                {
                    errors.Add(UserErrorItem($"The variant '{string.Join(" / ", selectedOptions.Select(s => (string)s["value"]))}' already exists.", "variants", i.ToString()));
                    continue;
                }
                combinations.Add(Combination(selectedOptions));
                created.Add(input);
            }
            if (errors.Count > 0) return Payload("productVariants", null, errors);

            var result = new JArray();
            foreach (var input in created)
            {
                var selectedOptions = SelectedOptions(product, input["optionValues"] as JArray, null, 0, new JArray(), true);
                var variant = NewVariant(product, input);
                variant["selectedOptions"] = selectedOptions;
                var quantities = input["inventoryQuantities"] as JArray;
                if (quantities == null || quantities.Count == 0) StockAt(variant, (string)_shop.Locations.First()["id"], 0);
                foreach (var quantity in quantities ?? new JArray()) StockAt(variant, (string)quantity["locationId"], (int)quantity["availableQuantity"]);
                ((JArray)product["variants"]).Add(variant);
                result.Add(RenderVariant(variant, product));
            }
            product["updatedAt"] = Now();
            return Payload("productVariants", result);
        }

        private static JObject VariantsBulkUpdate(string productId, JArray variants)
        {
            var product = FindProduct(productId);
            if (product == null) return Payload("productVariants", null, UserError("Product does not exist", "productId"));

            var errors = new JArray();
            for (var i = 0; i < variants.Count; i++)
            {
                var input = (JObject)variants[i];
                if (!product["variants"].Any(a => (string)a["id"] == (string)input["id"])) errors.Add(UserErrorItem("Product variant does not exist", "variants", i.ToString(), "id"));
                else if (input["inventoryQuantities"] != null) errors.Add(UserErrorItem("Inventory quantities can only be provided during create. To update inventory for existing variants, use inventorySetQuantities.", "variants", i.ToString(), "inventoryQuantities"));
                else if (input["optionValues"] is JArray optionValues) SelectedOptions(product, optionValues, null, i, errors, false);
            }
            if (errors.Count > 0) return Payload("productVariants", null, errors);

            var result = new JArray();
            foreach (var input in variants.OfType<JObject>())
            {
                var variant = (JObject)product["variants"].First(f => (string)f["id"] == (string)input["id"]);
                SetVariantFields(variant, input);
                if (input["optionValues"] is JArray optionValues) variant["selectedOptions"] = SelectedOptions(product, optionValues, variant["selectedOptions"], 0, new JArray(), true);
                result.Add(RenderVariant(variant, product));
            }
            product["updatedAt"] = Now();
            return Payload("productVariants", result);
        }

        private static JObject VariantsBulkDelete(string productId, JArray variantsIds)
        {
            var product = FindProduct(productId);
            if (product == null) return Payload("product", null, UserError("Product does not exist", "productId"));

            var ids = variantsIds.Values<string>().ToList();
            var unknown = ids.Where(w => !product["variants"].Any(a => (string)a["id"] == w)).ToList();
            if (unknown.Any()) return Payload("product", null, UserError("At least one variant does not belong to the product", "variantsIds"));

            foreach (var variant in product["variants"].Where(w => ids.Contains((string)w["id"])).ToList())
            {
                RemoveLevels(variant);
                variant.Remove();
            }
            product["updatedAt"] = Now();
            return Payload("product", new JObject { ["id"] = product["id"], ["title"] = product["title"] });
        }

        private static JObject OptionsReorder(string productId, JArray options)
        {
            var product = FindProduct(productId);
            if (product == null) return Payload("product", null, UserError("Product does not exist", "productId"));

            var productOptions = (JArray)product["options"];
            var names = options.Select(s => (string)s["name"]).ToList();
            if (names.Any(a => !productOptions.Any(o => (string)o["name"] == a))) return Payload("product", null, UserError("Option does not exist", "options"));

            var ordered = names.Select(n => productOptions.First(f => (string)f["name"] == n)).Concat(productOptions.Where(w => !names.Contains((string)w["name"]))).ToList();
            foreach (var option in ordered)
            {
                var values = options.FirstOrDefault(f => (string)f["name"] == (string)option["name"])?["values"]?.Select(s => (string)s["name"]).ToList() ?? new List<string>();
                var optionValues = (JArray)option["optionValues"];
                option["optionValues"] = new JArray(values.Select(v => optionValues.FirstOrDefault(f => (string)f["name"] == v)).Where(w => w != null)
                    .Concat(optionValues.Where(w => !values.Contains((string)w["name"]))).Select(s => s.DeepClone()));
            }
            product["options"] = new JArray(ordered.Select(s => s.DeepClone()));
            return Payload("product", RenderProduct(product));
        }

        private static JObject NewVariant(JObject product, JObject input)
        {
            var variant = new JObject
            {
                ["id"] = _shop.Gid("ProductVariant"),
                ["barcode"] = null,
                ["price"] = 0m,
                ["compareAtPrice"] = null,
                ["taxable"] = true,
                ["taxCode"] = null,
                ["inventoryPolicy"] = "DENY",
                ["position"] = product["variants"].Count() + 1,
                ["mediaIds"] = new JArray(),
                ["inventoryItem"] = new JObject { ["id"] = _shop.Gid("InventoryItem"), ["sku"] = null, ["tracked"] = false }
            };
            SetVariantFields(variant, input);
            return variant;
        }

        /// <summary>
        /// The ProductVariantsBulkInput fields kept. An explicit null clears a field; a missing
        /// field keeps its value.
        /// </summary>
        private static void SetVariantFields(JObject variant, JObject input)
        {
            foreach (var key in new[] { "barcode", "taxable", "taxCode", "inventoryPolicy" })
            {
                if (input[key] != null) variant[key] = input[key];
            }
            if (input["price"] != null) variant["price"] = input["price"].Type == JTokenType.Null ? 0m : (decimal)input["price"];
            if (input["compareAtPrice"] != null) variant["compareAtPrice"] = input["compareAtPrice"].Type == JTokenType.Null ? null : (JToken)(decimal)input["compareAtPrice"];
            if (input["inventoryItem"] is JObject inventoryItem)
            {
                foreach (var property in inventoryItem.Properties()) variant["inventoryItem"][property.Name] = property.Value.DeepClone();
            }
        }

        /// <summary>
        /// The selected options of a variant from its optionValues ({optionName, name}), one per
        /// product option; an option left out keeps its value in current, or else takes its first
        /// value. An unknown option is an error (null is returned). With add, new values join
        /// their options.
        /// </summary>
        private static JArray SelectedOptions(JObject product, JArray optionValues, JToken current, int index, JArray errors, bool add)
        {
            var options = product["options"].ToList();
            foreach (var value in optionValues ?? new JArray())
            {
                if (!options.Any(a => (string)a["name"] == (string)value["optionName"]))
                {
                    errors.Add(UserErrorItem($"Option '{value["optionName"]}' does not exist", "variants", index.ToString(), "optionValues"));
                    return null;
                }
            }

            var selected = new JArray();
            foreach (var option in options)
            {
                var value = (string)optionValues?.FirstOrDefault(f => (string)f["optionName"] == (string)option["name"])?["name"];
                if (value != null && add) AddOptionValue((JObject)option, value);
                value = value ?? (string)current?.FirstOrDefault(f => (string)f["name"] == (string)option["name"])?["value"] ?? (string)option["optionValues"].First?["name"];
                selected.Add(new JObject { ["name"] = option["name"], ["value"] = value });
            }
            return selected;
        }

        private static string Combination(IEnumerable<JToken> selectedOptions)
        {
            return string.Join("|", selectedOptions.Select(s => (string)s["name"] + "=" + (string)s["value"]));
        }

        private static JObject AddOption(JObject product, string name)
        {
            var option = new JObject { ["id"] = _shop.Gid("ProductOption"), ["name"] = name, ["optionValues"] = new JArray() };
            ((JArray)product["options"]).Add(option);
            return option;
        }

        private static void AddOptionValue(JObject option, string name)
        {
            var values = (JArray)option["optionValues"];
            if (!values.Any(a => (string)a["name"] == name)) values.Add(new JObject { ["id"] = _shop.Gid("ProductOptionValue"), ["name"] = name });
        }

        #endregion

        #region Media

        private static JObject CreateMedia(string productId, JArray media)
        {
            var product = FindProduct(productId);
            if (product == null) return new JObject { ["media"] = null, ["product"] = null, ["mediaUserErrors"] = UserError("Product does not exist", "productId") };

            var created = new JArray();
            foreach (var input in media.OfType<JObject>())
            {
                var video = (string)input["mediaContentType"] == "EXTERNAL_VIDEO";
                // The medium is READY at once here. In Shopify, new media start as uploaded or
                // processing and become ready later, so an image URL may not be available straight
                // after the mutation.
                var medium = new JObject
                {
                    ["id"] = _shop.Gid(video ? "ExternalVideo" : "MediaImage"),
                    ["alt"] = input["alt"] ?? string.Empty,
                    ["mediaContentType"] = input["mediaContentType"] ?? "IMAGE",
                    ["status"] = "READY"
                };
                if (video) medium["embeddedUrl"] = input["originalSource"];
                else medium["image"] = new JObject { ["originalSrc"] = input["originalSource"], ["url"] = input["originalSource"] };
                ((JArray)product["media"]).Add(medium);
                created.Add(medium.DeepClone());
            }
            return new JObject { ["media"] = created, ["product"] = new JObject { ["id"] = product["id"], ["title"] = product["title"] }, ["mediaUserErrors"] = new JArray() };
        }

        private static JObject DeleteMedia(string productId, JArray mediaIds)
        {
            var product = FindProduct(productId);
            if (product == null) return new JObject { ["deletedMediaIds"] = null, ["mediaUserErrors"] = UserError("Product does not exist", "productId"), ["userErrors"] = UserError("Product does not exist", "productId") };

            var ids = mediaIds.Values<string>().ToList();
            var media = (JArray)product["media"];
            if (ids.Any(a => !media.Any(m => (string)m["id"] == a))) return new JObject { ["deletedMediaIds"] = null, ["mediaUserErrors"] = UserError("Media does not exist", "mediaIds"), ["userErrors"] = UserError("Media does not exist", "mediaIds") };

            media.Where(w => ids.Contains((string)w["id"])).ToList().ForEach(f => f.Remove());
            foreach (var variant in product["variants"]) ((JArray)variant["mediaIds"]).Where(w => ids.Contains((string)w)).ToList().ForEach(f => f.Remove());
            return new JObject { ["deletedMediaIds"] = new JArray(ids), ["deletedProductImageIds"] = new JArray(), ["mediaUserErrors"] = new JArray(), ["userErrors"] = new JArray() };
        }

        /// <summary>variantMedia is a list of {variantId, mediaIds}; each medium must be the product's.</summary>
        private static JObject VariantAppendMedia(string productId, JArray variantMedia)
        {
            var product = FindProduct(productId);
            if (product == null) return Payload("product", null, UserError("Product does not exist", "productId"));

            var errors = new JArray();
            for (var i = 0; i < variantMedia.Count; i++)
            {
                var variant = product["variants"].FirstOrDefault(f => (string)f["id"] == (string)variantMedia[i]["variantId"]);
                if (variant == null) errors.Add(UserErrorItem("Variant does not exist", "variantMedia", i.ToString(), "variantId"));
                else if (variantMedia[i]["mediaIds"].Values<string>().Any(a => !product["media"].Any(m => (string)m["id"] == a))) errors.Add(UserErrorItem("Media does not exist", "variantMedia", i.ToString(), "mediaIds"));
            }
            if (errors.Count > 0) return Payload("product", null, errors);

            var variants = new JArray();
            foreach (var input in variantMedia)
            {
                var variant = product["variants"].First(f => (string)f["id"] == (string)input["variantId"]);
                variant["mediaIds"] = new JArray(input["mediaIds"].Values<string>());
                variants.Add(RenderVariant((JObject)variant, product));
            }
            var payload = Payload("product", new JObject { ["id"] = product["id"] });
            payload["productVariants"] = variants;
            return payload;
        }

        #endregion

        #region Collections, channels, inventory, metafields, tags

        private static JObject CollectionCreate(JObject input)
        {
            if (string.IsNullOrWhiteSpace((string)input["title"])) return Payload("collection", null, UserError("Title can't be blank", "title"));

            var collection = new JObject { ["id"] = _shop.Gid("Collection"), ["handle"] = NewHandle((string)input["title"]), ["productIds"] = new JArray() };
            SetCollectionFields(collection, input);
            _shop.Collections.Add(collection);
            return Payload("collection", RenderCollection(collection));
        }

        private static JObject CollectionUpdate(JObject input)
        {
            var collection = _shop.Collections.FirstOrDefault(f => (string)f["id"] == (string)input["id"]);
            if (collection == null) return Payload("collection", null, UserError("Collection does not exist", "id"));
            if (input["title"] != null && string.IsNullOrWhiteSpace((string)input["title"])) return Payload("collection", null, UserError("Title can't be blank", "title"));

            SetCollectionFields(collection, input);
            return Payload("collection", RenderCollection(collection));
        }

        private static void SetCollectionFields(JObject collection, JObject input)
        {
            foreach (var key in new[] { "title", "handle", "descriptionHtml" })
            {
                if (input[key] != null && input[key].Type != JTokenType.Null) collection[key] = input[key];
            }
            if (input["image"] is JObject image) collection["image"] = new JObject { ["url"] = image["src"] ?? image["url"], ["altText"] = image["altText"] };
            collection["updatedAt"] = Now();
        }

        private static JObject CollectionDelete(string id)
        {
            var collection = _shop.Collections.FirstOrDefault(f => (string)f["id"] == id);
            if (collection == null) return new JObject { ["deletedCollectionId"] = null, ["shop"] = new JObject { ["id"] = Gid("Shop", 1) }, ["userErrors"] = UserError("Collection does not exist", "id") };

            _shop.Collections.Remove(collection);
            return new JObject { ["deletedCollectionId"] = id, ["shop"] = new JObject { ["id"] = Gid("Shop", 1) }, ["userErrors"] = new JArray() };
        }

        /// <summary>input is one PublicationInput or a list of them; publication n is channel n's.</summary>
        private static JObject PublishablePublish(string id, JToken input)
        {
            // Only products can be published here; any other id is "does not exist". Shopify can
            // also publish collections, and its publication ids are separate from its channel ids,
            // not paired by number.
            var product = FindProduct(id);
            if (product == null) return new JObject { ["publishable"] = null, ["userErrors"] = UserError("Publishable does not exist", "id") };

            var publications = (input is JArray list ? list.ToList() : new List<JToken> { input }).Select(s => (string)s?["publicationId"]).ToList();
            if (publications.Any(a => !_shop.Channels.Any(c => NumericId((string)c["id"]) == NumericId(a ?? string.Empty)))) return new JObject { ["publishable"] = null, ["userErrors"] = UserError("Publication does not exist", "input", "publicationId") };

            var productPublications = (JArray)product["publications"];
            foreach (var publication in publications.Where(w => !productPublications.Values<string>().Contains(w))) productPublications.Add(publication);
            return new JObject
            {
                ["publishable"] = new JObject { ["publicationCount"] = productPublications.Count },
                ["shop"] = new JObject { ["publicationCount"] = _shop.Channels.Count },
                ["userErrors"] = new JArray()
            };
        }

        private static JObject InventoryItemUpdate(string id, JObject input)
        {
            var variant = _shop.Products.SelectMany(s => s["variants"]).FirstOrDefault(f => (string)f["inventoryItem"]["id"] == id);
            if (variant == null) return Payload("inventoryItem", null, UserError("Inventory item does not exist", "id"));

            foreach (var property in input.Properties()) variant["inventoryItem"][property.Name] = property.Value.DeepClone();
            return Payload("inventoryItem", (JObject)variant["inventoryItem"].DeepClone());
        }

        private static JObject InventoryActivate(string inventoryItemId, string locationId)
        {
            var variant = _shop.Products.SelectMany(s => s["variants"]).FirstOrDefault(f => (string)f["inventoryItem"]["id"] == inventoryItemId);
            if (variant == null) return Payload("inventoryLevel", null, UserError("Inventory item does not exist", "inventoryItemId"));
            if (!_shop.Locations.Any(a => (string)a["id"] == locationId)) return Payload("inventoryLevel", null, UserError("Location does not exist", "locationId"));

            var level = _shop.InventoryLevels.FirstOrDefault(f => (string)f["inventoryItemId"] == inventoryItemId && (string)f["locationId"] == locationId) ?? StockAt(variant, locationId, 0);
            return Payload("inventoryLevel", RenderLevel(level));
        }

        /// <summary>
        /// Sets the named quantity (available) of each item at each location; the item must be
        /// stocked there. The changes give the delta from the former quantity.
        /// </summary>
        private static JObject InventorySetQuantities(JObject input)
        {
            var quantities = input["quantities"] as JArray ?? new JArray();
            var errors = new JArray();
            if ((string)input["name"] != "available") errors.Add(UserErrorItem("The quantity name must be available", "input", "name"));
            for (var i = 0; i < quantities.Count; i++)
            {
                if (!_shop.InventoryLevels.Any(a => (string)a["inventoryItemId"] == (string)quantities[i]["inventoryItemId"] && (string)a["locationId"] == (string)quantities[i]["locationId"]))
                {
                    errors.Add(UserErrorItem("The specified inventory item is not stocked at the location.", "input", "quantities", i.ToString(), "locationId"));
                }
            }
            if (errors.Count > 0) return Payload("inventoryAdjustmentGroup", null, errors);

            var changes = new JArray();
            // compareQuantity and ignoreCompareQuantity are not read, so the new quantity is
            // always written. Shopify compares the expected quantity with the current one unless
            // told to ignore it.
            foreach (var quantity in quantities)
            {
                var level = _shop.InventoryLevels.First(f => (string)f["inventoryItemId"] == (string)quantity["inventoryItemId"] && (string)f["locationId"] == (string)quantity["locationId"]);
                var delta = (int)quantity["quantity"] - (int)level["available"];
                level["available"] = (int)quantity["quantity"];
                changes.Add(new JObject { ["name"] = "available", ["delta"] = delta, ["quantityAfterChange"] = level["available"] });
            }
            return Payload("inventoryAdjustmentGroup", new JObject { ["createdAt"] = Now(), ["reason"] = input["reason"], ["referenceDocumentUri"] = input["referenceDocumentUri"], ["changes"] = changes });
        }

        private static JObject MetafieldsDelete(JArray metafields)
        {
            var deleted = new JArray();
            foreach (var identifier in metafields)
            {
                // Only metafields on products are found here; an owner of another kind gives a
                // null entry. Shopify deletes metafields of any owner type.
                var metafield = FindProduct((string)identifier["ownerId"])?["metafields"].FirstOrDefault(f => (string)f["namespace"] == (string)identifier["namespace"] && (string)f["key"] == (string)identifier["key"]);
                metafield?.Remove();
                deleted.Add(metafield == null ? JValue.CreateNull() : new JObject { ["ownerId"] = identifier["ownerId"], ["namespace"] = identifier["namespace"], ["key"] = identifier["key"] });
            }
            return new JObject { ["deletedMetafields"] = deleted, ["userErrors"] = new JArray() };
        }

        /// <summary>Adds tags to an order or a product; tags is a list or a comma list.</summary>
        private static JObject TagsAdd(string id, JToken tags)
        {
            var newTags = (tags?.Type == JTokenType.Array ? tags.Values<string>() : ((string)tags ?? string.Empty).Split(',')).Select(s => s.Trim()).Where(w => w.Length > 0).ToList();
            var order = _shop.Orders.FirstOrDefault(f => (string)f["admin_graphql_api_id"] == id);
            if (order != null)
            {
                var orderTags = ((string)order["tags"]).Split(',').Select(s => s.Trim()).Where(w => w.Length > 0).ToList();
                order["tags"] = string.Join(", ", orderTags.Concat(newTags.Where(w => !orderTags.Contains(w))));
                return new JObject { ["node"] = new JObject { ["id"] = id }, ["userErrors"] = new JArray() };
            }
            // Only orders and products can take tags here; any other id gives "Resource does not
            // exist". Shopify's tagsAdd also works for other taggable resources such as customers
            // and draft orders.
            var product = FindProduct(id);
            if (product != null)
            {
                var productTags = (JArray)product["tags"];
                foreach (var tag in newTags.Where(w => !productTags.Values<string>().Contains(w))) productTags.Add(tag);
                return new JObject { ["node"] = new JObject { ["id"] = id }, ["userErrors"] = new JArray() };
            }
            return new JObject { ["node"] = null, ["userErrors"] = UserError("Resource does not exist", "id") };
        }

        #endregion

        #region Rendering and helpers

        private static JObject RenderProduct(JObject product)
        {
            var rendered = new JObject();
            foreach (var key in new[] { "id", "title", "handle", "descriptionHtml", "status", "productType", "vendor", "templateSuffix", "seo", "createdAt", "updatedAt" })
            {
                rendered[key] = product[key]?.DeepClone();
            }
            rendered["tags"] = product["tags"].DeepClone();
            rendered["options"] = new JArray(product["options"].Select((s, i) => new JObject
            {
                ["id"] = s["id"],
                ["name"] = s["name"],
                ["position"] = i + 1,
                ["values"] = new JArray(s["optionValues"].Select(v => v["name"])),
                ["optionValues"] = new JArray(s["optionValues"].Select(v => new JObject
                {
                    ["id"] = v["id"],
                    ["name"] = v["name"],
                    ["hasVariants"] = product["variants"].Any(a => a["selectedOptions"].Any(o => (string)o["name"] == (string)s["name"] && (string)o["value"] == (string)v["name"]))
                }))
            }));
            rendered["variants"] = Nodes(product["variants"].Select(v => RenderVariant((JObject)v, product)));
            rendered["media"] = Nodes(product["media"].Select(s => (JObject)s.DeepClone()));
            rendered["metafields"] = Nodes(product["metafields"].Select(s => (JObject)s.DeepClone()));
            rendered["collections"] = Nodes(_shop.Collections.Where(w => w["productIds"].Values<string>().Contains((string)product["id"])).Select(s => new JObject { ["id"] = s["id"], ["title"] = s["title"] }));
            rendered["resourcePublicationsCount"] = new JObject { ["count"] = product["publications"].Count() };
            return rendered;
        }

        private static JObject RenderVariant(JObject variant, JObject product)
        {
            var inventoryItem = (JObject)variant["inventoryItem"].DeepClone();
            var levels = _shop.InventoryLevels.Where(w => (string)w["inventoryItemId"] == (string)inventoryItem["id"]).Select(RenderLevel).ToList();
            inventoryItem["inventoryLevels"] = Nodes(levels);
            return new JObject
            {
                ["id"] = variant["id"],
                ["title"] = VariantTitle(variant),
                ["displayName"] = product["title"] + " - " + VariantTitle(variant),
                ["sku"] = variant["inventoryItem"]["sku"],
                ["barcode"] = variant["barcode"],
                ["price"] = Money(variant["price"]),
                ["compareAtPrice"] = Money(variant["compareAtPrice"]),
                ["taxable"] = variant["taxable"],
                ["taxCode"] = variant["taxCode"],
                ["inventoryPolicy"] = variant["inventoryPolicy"],
                ["position"] = variant["position"],
                ["inventoryQuantity"] = levels.Sum(s => (int)s["quantities"][0]["quantity"]),
                ["selectedOptions"] = variant["selectedOptions"].DeepClone(),
                ["inventoryItem"] = inventoryItem,
                ["media"] = Nodes(variant["mediaIds"].Values<string>().Select(m => (JObject)product["media"].FirstOrDefault(f => (string)f["id"] == m)?.DeepClone()).Where(w => w != null)),
                ["product"] = new JObject { ["id"] = product["id"], ["title"] = product["title"] }
            };
        }

        private static JObject RenderLevel(JObject level)
        {
            var location = _shop.Locations.First(f => (string)f["id"] == (string)level["locationId"]);
            return new JObject
            {
                ["id"] = level["id"],
                ["quantities"] = new JArray(new JObject { ["name"] = "available", ["quantity"] = level["available"] }),
                ["location"] = new JObject { ["id"] = location["id"], ["name"] = location["name"] },
                ["item"] = new JObject { ["id"] = level["inventoryItemId"] }
            };
        }

        private static JObject RenderCollection(JObject collection)
        {
            return new JObject
            {
                ["id"] = collection["id"],
                ["title"] = collection["title"],
                ["handle"] = collection["handle"],
                ["image"] = collection["image"]?.DeepClone(),
                ["updatedAt"] = collection["updatedAt"],
                ["products"] = Nodes(collection["productIds"].Values<string>().Select(FindProduct).Where(w => w != null).Select(s => new JObject { ["id"] = s["id"], ["title"] = s["title"] }))
            };
        }

        /// <summary>A connection answering first and after: edges with cursors (the numeric id) and nodes.</summary>
        private static JObject Connection(IEnumerable<JObject> items, JObject args, Func<JObject, JObject> render)
        {
            // A missing first gives 50 items here; last and before are not read, and the cursor is
            // the plain numeric id. Shopify rejects a connection without first or last and uses
            // opaque cursor strings. Its pageInfo also has hasPreviousPage, startCursor and
            // endCursor, which are missing here.
            var after = (string)args?["after"];
            var first = (int?)args?["first"] ?? 50;
            var remaining = items.Where(w => string.IsNullOrEmpty(after) || NumericId((string)w["id"]) > long.Parse(after)).ToList();
            var page = remaining.Take(first).ToList();
            var connection = Nodes(page.Select(render));
            connection["pageInfo"] = new JObject { ["hasNextPage"] = remaining.Count > page.Count };
            return connection;
        }

        /// <summary>
        /// Nested connections on a rendered product, variant or collection always list every item
        /// and ignore first and after. Shopify pages them like root connections.
        /// </summary>
        private static JObject Nodes(IEnumerable<JObject> nodes)
        {
            var list = nodes.ToList();
            return new JObject
            {
                ["edges"] = new JArray(list.Select(s => new JObject { ["cursor"] = NumericId((string)s["id"]).ToString(), ["node"] = s })),
                ["nodes"] = new JArray(list.Select(s => s.DeepClone()))
            };
        }

        /// <summary>The products of a search; only updated_at:&gt;date is understood.</summary>
        private static IEnumerable<JObject> FilterProducts(string query)
        {
            var updatedAfter = Regex.Match(query ?? string.Empty, @"updated_at:>(\S+)");
            // Any other search text, including an empty one, gives every product here. Shopify
            // filters on its full product search syntax.
            if (!updatedAfter.Success) return _shop.Products;
            var date = DateTime.Parse(updatedAfter.Groups[1].Value.Trim('\'', '"'), CultureInfo.InvariantCulture);
            return _shop.Products.Where(w => DateTime.Parse((string)w["updatedAt"], CultureInfo.InvariantCulture) > date);
        }

        private static JObject StockAt(JToken variant, string locationId, int available)
        {
            var level = new JObject { ["id"] = _shop.Gid("InventoryLevel"), ["inventoryItemId"] = variant["inventoryItem"]["id"], ["locationId"] = locationId, ["available"] = available };
            _shop.InventoryLevels.Add(level);
            return level;
        }

        private static void RemoveLevels(JToken variant)
        {
            _shop.InventoryLevels.RemoveAll(r => (string)r["inventoryItemId"] == (string)variant["inventoryItem"]["id"]);
        }

        private static JObject FindProduct(string id)
        {
            return _shop.Products.FirstOrDefault(f => (string)f["id"] == id);
        }

        private static (JObject Variant, JObject Product) FindVariant(string id)
        {
            foreach (var product in _shop.Products)
            {
                var variant = product["variants"].FirstOrDefault(f => (string)f["id"] == id);
                if (variant != null) return ((JObject)variant, product);
            }
            return (null, null);
        }

        private static string VariantTitle(JObject variant)
        {
            return string.Join(" / ", variant["selectedOptions"].Select(s => (string)s["value"]));
        }

        private static JObject Payload(string name, JToken value, JArray userErrors = null)
        {
            return new JObject { [name] = value ?? JValue.CreateNull(), ["userErrors"] = userErrors ?? new JArray() };
        }

        private static JArray UserError(string message, params string[] field)
        {
            return new JArray(UserErrorItem(message, field));
        }

        private static JObject UserErrorItem(string message, params string[] field)
        {
            return new JObject { ["field"] = new JArray(field), ["message"] = message, ["code"] = null };
        }

        private static JToken Money(JToken amount)
        {
            return amount == null || amount.Type == JTokenType.Null ? JValue.CreateNull() : (JToken)((decimal)amount).ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string NewHandle(string title)
        {
            var handle = Regex.Replace((title ?? string.Empty).ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            var unique = handle;
            for (var n = 1; _shop.Products.Concat(_shop.Collections).Any(a => (string)a["handle"] == unique); n++) unique = handle + "-" + n;
            return unique;
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        private static string Gid(string type, long id)
        {
            return $"gid://shopify/{type}/{id}";
        }

        private static long NumericId(string gid)
        {
            return long.TryParse(gid.Substring(gid.LastIndexOf('/') + 1), out var id) ? id : 0;
        }

        #endregion

        #endregion

        /// <summary>The whole shop; replaced on reset.</summary>
        private class ShopState
        {
            private readonly Dictionary<string, long> _counters = new Dictionary<string, long>();

            public List<JObject> Products { get; } = new List<JObject>();
            public List<JObject> Collections { get; } = new List<JObject>();
            public List<JObject> Orders { get; } = new List<JObject>();
            public Dictionary<long, JArray> Transactions { get; } = new Dictionary<long, JArray>();
            public List<JObject> Locations { get; } = new List<JObject>();
            public List<JObject> Channels { get; } = new List<JObject>();
            public List<JObject> InventoryLevels { get; } = new List<JObject>();

            public ShopState()
            {
                Locations.Add(new JObject { ["id"] = Gid("Location"), ["name"] = "Shop location" });
                Channels.Add(new JObject { ["id"] = Gid("Channel"), ["name"] = "Online Store" });
            }

            public long Next(string type)
            {
                _counters.TryGetValue(type, out var last);
                return _counters[type] = last + 1;
            }

            public string Gid(string type)
            {
                return Shopify.Gid(type, Next(type));
            }
        }

        /// <summary>A root field of an operation: its response key, name, arguments (variables resolved) and selection text.</summary>
        private class Field
        {
            public string Alias;
            public string Name;
            public JObject Args;
            public string Selection;
        }

        /// <summary>
        /// Reads the root fields of a GraphQL document: aliases, arguments (strings, numbers,
        /// booleans, null, enums, lists, objects and $variables) and the selection set, which is
        /// kept as text. Commas and # comments are ignored; fragments after the operation are not
        /// read.
        /// </summary>
        private class GraphQLReader
        {
            private readonly string _text;
            private readonly JObject _variables;
            private int _pos;

            public GraphQLReader(string text, JObject variables)
            {
                _text = text;
                _variables = variables;
            }

            public List<Field> RootFields(out bool isMutation)
            {
                // The request's operationName is never read. The first brace opens the operation,
                // and the text before it alone decides between query and mutation. Shopify runs
                // the operation that operationName names when the document holds several
                // operations.
                var start = _text.IndexOf('{');
                if (start < 0) throw new FormatException("the document has no selection set");
                isMutation = _text.Substring(0, start).TrimStart().StartsWith("mutation", StringComparison.Ordinal);
                _pos = start + 1;

                var fields = new List<Field>();
                while (true)
                {
                    SkipIgnored();
                    if (_pos >= _text.Length) throw new FormatException("unexpected end of the document");
                    if (_text[_pos] == '}') return fields;

                    var name = ReadName();
                    string alias = null;
                    SkipIgnored();
                    if (Current == ':')
                    {
                        _pos++;
                        alias = name;
                        SkipIgnored();
                        name = ReadName();
                        SkipIgnored();
                    }
                    var args = Current == '(' ? ReadArguments() : new JObject();
                    SkipIgnored();
                    var selection = string.Empty;
                    if (Current == '{')
                    {
                        var selectionStart = _pos;
                        SkipBlock();
                        selection = _text.Substring(selectionStart, _pos - selectionStart);
                    }
                    fields.Add(new Field { Alias = alias ?? name, Name = name, Args = args, Selection = selection });
                }
            }

            /// <summary>The arguments of the first field of that name inside a selection text.</summary>
            public static JObject NestedArguments(string selection, string fieldName)
            {
                var match = Regex.Match(selection, @"\b" + fieldName + @"\s*\(");
                if (!match.Success) return new JObject();
                var reader = new GraphQLReader(selection, new JObject()) { _pos = match.Index + match.Length - 1 };
                return reader.ReadArguments();
            }

            private char Current => _pos < _text.Length ? _text[_pos] : '\0';

            private JObject ReadArguments()
            {
                var args = new JObject();
                _pos++;
                while (true)
                {
                    SkipIgnored();
                    if (Current == ')') { _pos++; return args; }
                    var name = ReadName();
                    SkipIgnored();
                    Expect(':');
                    args[name] = ReadValue();
                }
            }

            private JToken ReadValue()
            {
                SkipIgnored();
                switch (Current)
                {
                    case '$':
                        _pos++;
                        return _variables[ReadName()]?.DeepClone() ?? JValue.CreateNull();
                    case '"':
                        return new JValue(ReadString());
                    case '[':
                        _pos++;
                        var list = new JArray();
                        while (true)
                        {
                            SkipIgnored();
                            if (Current == ']') { _pos++; return list; }
                            list.Add(ReadValue());
                        }
                    case '{':
                        _pos++;
                        var obj = new JObject();
                        while (true)
                        {
                            SkipIgnored();
                            if (Current == '}') { _pos++; return obj; }
                            var key = ReadName();
                            SkipIgnored();
                            Expect(':');
                            obj[key] = ReadValue();
                        }
                }
                if (Current == '-' || char.IsDigit(Current))
                {
                    var start = _pos;
                    while (_pos < _text.Length && "+-.eE0123456789".IndexOf(_text[_pos]) >= 0) _pos++;
                    var number = _text.Substring(start, _pos - start);
                    return number.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0 ? new JValue(decimal.Parse(number, NumberStyles.Float, CultureInfo.InvariantCulture)) : new JValue(long.Parse(number, CultureInfo.InvariantCulture));
                }
                var word = ReadName();
                return word == "true" ? new JValue(true) : word == "false" ? new JValue(false) : word == "null" ? JValue.CreateNull() : new JValue(word);
            }

            private string ReadString()
            {
                var builder = new StringBuilder();
                _pos++;
                while (_pos < _text.Length && _text[_pos] != '"')
                {
                    if (_text[_pos] == '\\')
                    {
                        _pos++;
                        var escaped = _text[_pos];
                        if (escaped == 'u') { builder.Append((char)Convert.ToInt32(_text.Substring(_pos + 1, 4), 16)); _pos += 4; }
                        else builder.Append(escaped == 'n' ? '\n' : escaped == 't' ? '\t' : escaped == 'r' ? '\r' : escaped);
                    }
                    else builder.Append(_text[_pos]);
                    _pos++;
                }
                Expect('"');
                return builder.ToString();
            }

            private string ReadName()
            {
                var start = _pos;
                while (_pos < _text.Length && (char.IsLetterOrDigit(_text[_pos]) || _text[_pos] == '_')) _pos++;
                if (start == _pos) throw new FormatException($"a name was expected at {_pos}");
                return _text.Substring(start, _pos - start);
            }

            private void Expect(char c)
            {
                if (Current != c) throw new FormatException($"'{c}' was expected at {_pos}");
                _pos++;
            }

            private void SkipIgnored()
            {
                while (_pos < _text.Length)
                {
                    if (char.IsWhiteSpace(_text[_pos]) || _text[_pos] == ',') _pos++;
                    else if (_text[_pos] == '#') { while (_pos < _text.Length && _text[_pos] != '\n') _pos++; }
                    else return;
                }
            }

            private void SkipBlock()
            {
                var depth = 0;
                do
                {
                    if (Current == '"') { ReadString(); continue; }
                    if (Current == '{') depth++;
                    if (Current == '}') depth--;
                    _pos++;
                }
                while (depth > 0 && _pos < _text.Length);
            }
        }
    }
}
