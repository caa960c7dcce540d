// Stand-in for the list result of the ShopifySharp client library, which no registry here serves.
using System.Collections.Generic;

namespace ShopifySharp.Lists
{
    /// <summary>
    /// One page of a list answer.
    /// </summary>
    public class ListResult<T>
    {
        public IEnumerable<T> Items { get; }

        public ListResult(IEnumerable<T> items)
        {
            Items = items;
        }
    }
}
