/*
 * Pushes a tree of product categories into a WooCommerce store, one recursive call per node, with
 * each parent handled before its children. Each call finds the node's WooCommerce id in three
 * ways, tried in order: a saved mapping in SyncController.UXSDExtraData, then a slug lookup in the
 * store, then creating the category. An existing category is updated with the current name, slug,
 * description and parent. The resolved id is saved back as a mapping and passed to the children as
 * their parent id, and every step is logged through one shared log entry.
 */
using VelvaTo.Core.Models;
using SmartShop.Core.HelpersNew;
using SmartShop.Core.Models;
using SmartShop.Core.Models.WooCommerce;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartShop.Core.ControllersNew.Stores.Wordpress
{
    public partial class WooCommerceController : IStore<IDocumentFilter>
    {
        #region Categories

        private void SyncCategoryRecursive(ProductCategory category, ulong? parentId = null)
        {
            const string logKey1 = "SHOP";
            // The sync GUID goes into Key2 so that all log rows from one sync run can be grouped
            // together.
            var logKey2 = SyncController.SyncGUID.ToString();
            var sourceId = category.slug;
            var logEntity = "Category";

            // this gives context / action for each nested call
            var logEntry = new UX_SD_SyncLogsModel
            {
                Key1 = logKey1,
                Key2 = logKey2,
                Entity = logEntity,
                EntityID = sourceId,
                Value = $"Category sync start. Name: '{category.name}', Slug: '{category.slug}', ParentId: {(parentId.HasValue ? parentId.ToString() : "ROOT")}"
            };

            try
            {
                ShopHelper.AddSyncLog(logEntry);

                // The node takes the parent id it was given, so a root (parentId null) is stored
                // with no parent.
                category.parent = parentId;
                ulong? id = null;

                // find existing mapping in UX_SD_ExtraData
                var entityToSearch = parentId.HasValue ? $"Category-{parentId}" : "Category";
                // Mappings are keyed per parent. For example, slug "shoes" under parent 15 is
                // looked up under Entity "Category-15", so the same slug under another parent has
                // its own mapping.
                var mapping = SyncController.UXSDExtraData
                    .FirstOrDefault(x =>
                        x.Key1 == "SHOP" &&
                        x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                        x.Entity == entityToSearch &&
                        x.EntityID == category.slug);

                var productCategory = new WooCommerceNET.WooCommerce.v3.ProductCategory
                {
                    name = category.name,
                    slug = category.slug,
                    description = category.description,
                    parent = parentId
                };

                // if we have mapping, update existing WooCommerce category
                if (int.TryParse(mapping?.Value, out int existingId))
                {
                    // This branch runs only when the mapping's Value parses as an int. With no
                    // mapping, mapping?.Value is null and TryParse fails, so control goes to the
                    // slug lookup.
                    id = (ulong)existingId;
                    category.id = id;

                    logEntry.Value = $"Category update. WC_ID: {id}, Slug: '{category.slug}'";
                    ShopHelper.AddSyncLog(logEntry);

                    // Wait() blocks until the update finishes, and a failure raises an exception
                    // that the catch below handles.
                    wc.Category.Update((int)id.Value, productCategory).Wait();
                }
                else
                {
                    // no mapping: lookup by slug in WooCommerce (avoid duplicates if mapping lost)
                    logEntry.Value = $"Category lookup by slug before create. Slug: '{category.slug}'";
                    ShopHelper.AddSyncLog(logEntry);

                    var existingByCriteria = wc.Category.GetAll(new Dictionary<string, string>
                    {
                        { "slug", category.slug }
                    }).Result;

                    // Only the first category returned for the slug is reused.
                    var productCategoryExisting = existingByCriteria?.FirstOrDefault();

                    if (productCategoryExisting != null)
                    {
                        // category already exists in WooCommerce → just reuse and update link
                        id = productCategoryExisting.id;
                        category.id = id;

                        logEntry.Value = $"Category already exists. WC_ID: {id}, Slug: '{category.slug}'";
                        ShopHelper.AddSyncLog(logEntry);

                        wc.Category.Update((int)id.Value, productCategory).Wait();
                    }
                    else
                    {
                        // no existing category → create new one
                        logEntry.Value = $"Category create. Slug: '{category.slug}', ParentId: {(parentId.HasValue ? parentId.ToString() : "ROOT")}";
                        ShopHelper.AddSyncLog(logEntry);

                        // Result blocks on the create call, and the new WooCommerce id becomes
                        // this node's id.
                        id = wc.Category.Add(productCategory).Result.id;
                    }
                }

                // save / update mapping
                ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel
                {
                    Entity = entityToSearch,
                    EntityID = category.slug,
                    Value = id.ToString()
                }, false, true, true, false, false);

                // The mapping above is written whichever branch produced the id, so the next run
                // can take the mapping path.
                logEntry.Value = $"Category mapping saved. WC_ID: {id}, Entity: '{entityToSearch}', Slug: '{category.slug}'";
                ShopHelper.AddSyncLog(logEntry);

                // recurse children
                if (category.children != null)
                {
                    foreach (var child in category.children)
                    {
                        // Each child receives this node's id as its parent. A child's failure is
                        // caught in its own call, so its siblings still sync.
                        SyncCategoryRecursive(child, id);
                    }
                }

                logEntry.Value = $"Category sync end. Slug: '{category.slug}'";
                ShopHelper.AddSyncLog(logEntry);
            }
            catch (Exception ex)
            {
                // Failures from Wait() and Result usually arrive wrapped, so the inner message is
                // logged along with the outer one. This node's remaining steps and its children
                // are skipped.
                var inner = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                logEntry.Value = $"Category sync error. Slug: '{category.slug}'. Message: {ex.Message}. InnerException: {inner}";
                ShopHelper.AddSyncLog(logEntry);
            }
        }

        #endregion
    }
}
