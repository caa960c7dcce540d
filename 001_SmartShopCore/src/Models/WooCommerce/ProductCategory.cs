/*
 * Models WooCommerce product categories as a tree, where each category holds its parent's ID and a
 * list of child categories, with IDs as nullable ulong.
 */
using System;
using System.Collections.Generic;

namespace SmartShop.Core.Models.WooCommerce
{
    /// <summary>
    /// Inside this namespace the name Attribute refers to this class rather than System.Attribute,
    /// despite the using System.
    /// </summary>
    internal class Attribute
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class ProductCategory
    {
        public ulong? id { get; set; }
        public string name { get; set; }
        public string slug { get; set; }
        public string description { get; set; }
        public ulong? parent { get; set; }
        public List<ProductCategory> children { get; set; }
    }
}
