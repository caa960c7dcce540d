// Stand-in for the order list filter of the ShopifySharp client library, which no registry here
// serves. Only the members the project sets; each becomes a query parameter of orders.json.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ShopifySharp.Filters
{
    public class OrderListFilter
    {
        public IEnumerable<long> Ids { get; set; }

        public int? Limit { get; set; }

        public DateTimeOffset? CreatedAtMin { get; set; }

        public DateTimeOffset? CreatedAtMax { get; set; }

        /// <summary>
        /// open, closed, cancelled or any.
        /// </summary>
        public string Status { get; set; }

        public string FinancialStatus { get; set; }

        public string FulfillmentStatus { get; set; }

        /// <summary>
        /// The filter as query parameters; unset and empty values are left out.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> ToQueryParameters()
        {
            var parameters = new List<KeyValuePair<string, string>>();
            void Add(string key, string value)
            {
                if (!string.IsNullOrEmpty(value)) parameters.Add(new KeyValuePair<string, string>(key, value));
            }

            Add("ids", Ids != null ? string.Join(",", Ids) : null);
            Add("limit", Limit?.ToString());
            Add("created_at_min", CreatedAtMin?.ToString("yyyy-MM-ddTHH:mm:sszzz"));
            Add("created_at_max", CreatedAtMax?.ToString("yyyy-MM-ddTHH:mm:sszzz"));
            Add("status", Status);
            Add("financial_status", FinancialStatus);
            Add("fulfillment_status", FulfillmentStatus);
            return parameters;
        }
    }
}
