/*
 * Holds Shopify Admin GraphQL queries and mutations as string constants. Callers send them with
 * variables whose names match the $ parameters they declare. They cover publishing to channels and
 * updating, activating, deactivating and adjusting inventory. They also read and delete product
 * metafields and media, and bulk create, update and delete variants. Others update and reorder
 * product options. ActivateInventoryLevel is not a full operation but an aliased field: its #ID#,
 * #inventoryItemId# and #locationId# markers are replaced by text. Several copies with distinct
 * #ID# values can then sit inside one mutation body. The two inventoryItemUpdate texts differ only
 * in the input type name, so the caller picks the one that the target API accepts.
 */
namespace SmartShop.Core.ControllersNew.Stores.Shopify
{
    /// <summary>
    /// Lists are read with fixed first: limits and no cursors, so anything past the limit is not
    /// returned. The limits are 50 channels, 6 inventory levels per variant, 100 metafields, and
    /// 250 or 100 media depending on the query. GetItemInventory asks only for the "available"
    /// quantity. Every mutation except PostInventoryActivate selects userErrors or mediaUserErrors,
    /// and callers must read these because Shopify reports such failures inside the response data.
    /// BulkDeleteProductVariants and MutationBulkDeleteProductVariants hold the same text.
    /// ProductVariantsBulkUpdate and ProductVariantsUpdate call the same field but select different
    /// variant fields.
    /// </summary>
    public class ShopifyCommands
    {
        // Query to get channels (publications)
        public const string GetChannels = "{channels (first: 50){ edges{ node{ id name }}}}";

        // Mutation to publish a product to a channel
        public const string PostPublishablePublish = "mutation publishablePublish($id: ID!, $input: [PublicationInput!]!) { publishablePublish(id: $id, input: $input) { publishable { publicationCount } shop { publicationCount } userErrors { field message }}}";

        // Mutation to update inventory item (input type InventoryItemUpdateInput!)
        public const string PostInventoryItemUpdate = "mutation inventoryItemUpdate($id:ID!,$input:InventoryItemUpdateInput!){inventoryItemUpdate(id:$id,input:$input){inventoryItem{countryCodeOfOrigin harmonizedSystemCode}userErrors{message}}}";

        // Mutation to update inventory item (input type InventoryItemInput!)
        public const string PostInventoryItemUpdate202504 = "mutation inventoryItemUpdate($id:ID!,$input:InventoryItemInput!){inventoryItemUpdate(id:$id,input:$input){inventoryItem{countryCodeOfOrigin harmonizedSystemCode}userErrors{message}}}";

        // Mutation to deactivate inventory item at a specific location
        public const string PostInventoryDeactivate = "mutation inventoryDeactivate($inventoryLevelId: ID!) {  inventoryDeactivate(inventoryLevelId: $inventoryLevelId) {    userErrors {      message    }  }}";

        // Mutation to activate inventory item at a specific location
        public const string PostInventoryActivate = "mutation ActivateInventoryItem($inventoryItemId: ID!, $locationId: ID!) { inventoryActivate(inventoryItemId: $inventoryItemId, locationId: $locationId) { inventoryLevel { id available item {id} location {id}}}}";

        // Aliased mutation fragment to activate inventory at a location (#ID#, #inventoryItemId# and #locationId# are replaced before use)
        public const string ActivateInventoryLevel = @"
        activateInventoryItem#ID#: inventoryActivate(
            inventoryItemId: ""#inventoryItemId#"", 
            locationId: ""#locationId#""
        )
        {
            inventoryLevel {
                id
                location {
                    id
                    name
                }
            }
            userErrors {
                field
                message
            }
        }";

        // Query to get detailed information about a variant by ID
        public const string GetItemInventory = @"
            query getVariantByID($id: ID!) {
                productVariant(id: $id) {
                    id
                    title
                    inventoryItem {
                        id
                        inventoryLevels(first: 6) {
                            edges {
                                node {
                                    id
                                    quantities(names: [""available""]) {
                                        quantity
                                    }
                                    location {
                                        id
                                    }
                                }
                            }
                        }
                    }
                }
            }
        ";

        // Query to get metafields for a product
        public const string GetProductMetafields = @"
            query ProductMetafields($productId: ID!) {
                product(id: $productId) {
                    metafields(first: 100) {
                        edges {
                            node {
                                id
                                key
                                namespace
                            }
                        }
                    }
                }
            }
        ";

        // Mutation to delete metafields
        public const string DeleteProductMetafields = @"
            mutation MetafieldsDelete($metafields: [MetafieldIdentifierInput!]!) {
              metafieldsDelete(metafields: $metafields) {
                deletedMetafields {
                  key
                  namespace
                  ownerId
                }
                userErrors {
                  field
                  message
                }
              }
            }
        ";

        // Query to get media associated with a product
        public const string GetProductsMediaFields = @"
            query Product($productId: ID!) {
                product(id: $productId) {
                    media(first:250) {
                        edges {
                            node {
                                id
                            }
                        }
                    }
                }
            }
        ";

        // Mutation to delete media from a product
        public const string DeleteProductMediafields = @"
            mutation productDeleteMedia($mediaIds: [ID!]!, $productId: ID!) {
                productDeleteMedia(mediaIds: $mediaIds, productId: $productId) {
                    deletedMediaIds userErrors {
                        field message
                    }
                }
            }
        ";

        // Mutation to adjust inventory quantities
        public const string InventoryAdjustQuantities = @"
            mutation inventoryAdjustQuantities($input: InventoryAdjustQuantitiesInput!) {
                inventoryAdjustQuantities(input: $input) {
                userErrors {
                    field
                    message
                }
                inventoryAdjustmentGroup {
                    createdAt
                    reason
                    referenceDocumentUri
                    changes {
                    name
                    delta
                    }
                }
                }
            }
        ";

        // Mutation to update multiple product variants at once
        public const string ProductVariantsBulkUpdate = @"
        mutation productVariantsBulkUpdate($productId: ID!, $variants: [ProductVariantsBulkInput!]!) {
          productVariantsBulkUpdate(productId: $productId, variants: $variants) {
            productVariants {
              id,
              price,
              compareAtPrice
            }
            userErrors {
              field
              message
            }
          }
        }";

        // Mutation to create media for a product
        public const string ProductCreateMedia = @"
        mutation productCreateMedia($media: [CreateMediaInput!]!, $productId: ID!) {
          productCreateMedia(media: $media, productId: $productId) {
            media {
              alt
              mediaContentType
              status
            }
            mediaUserErrors {
              field
              message
            }
            product {
              id
              title
            }
          }
        }
        ";

        // Query to get media associated with a product
        public const string GetProductMedia = @"
        query getProductMedia($productId: ID!) {
          product(id: $productId) {
            media(first: 100) {
              edges {
                node {
                  id
                }
              }
            }
          }
        }
        ";

        // Mutation to delete media from a product
        public const string ProductDeleteMedia = @"
        mutation productDeleteMedia($mediaIds: [ID!]!, $productId: ID!) {
          productDeleteMedia(mediaIds: $mediaIds, productId: $productId) {
            deletedMediaIds
            deletedProductImageIds
            mediaUserErrors {
              field
              message
            }
            product {
              id
              title
              media(first: 5) {
                nodes {
                  alt
                  mediaContentType
                  status
                }
              }
            }
          }
        }
        ";

        // Query to get the product ID from a variant
        public const string GetProductFromVariant = "query getProductFromVariant($id: ID!) { productVariant(id: $id) { product { id } } }";

        // Mutation to create variants in a product
        public const string ProductVariantsCreate =
            @"mutation ProductVariantsCreate($productId: ID!, $variants: [ProductVariantsBulkInput!]!) {
            productVariantsBulkCreate(productId: $productId, variants: $variants) {
            productVariants {
                id
                barcode
                taxCode
                taxable
                inventoryItem{
                tracked
                sku
                countryCodeOfOrigin
                }
                selectedOptions {
                name
                value
                }
                inventoryPolicy
            }
            userErrors {
                field
                message
            }
            }
        }";

        // Mutation to update variants in a product
        public const string ProductVariantsUpdate =
            @"mutation ProductVariantsUpdate($productId: ID!, $variants: [ProductVariantsBulkInput!]!) {
            productVariantsBulkUpdate(productId: $productId, variants: $variants) {
            productVariants {
                id
                barcode
                taxCode
                taxable
                inventoryItem{
                tracked
                sku
                countryCodeOfOrigin
                }
                selectedOptions {
                name
                value
                }
                inventoryPolicy
            }
            userErrors {
                field
                message
            }
            }
        }";

        // Mutation to delete variants
        public const string BulkDeleteProductVariants = @"mutation bulkDeleteProductVariants($productId: ID!, $variantsIds: [ID!]!) {
          productVariantsBulkDelete(productId: $productId, variantsIds: $variantsIds) {
            product {
              id
              title
            }
            userErrors {
              field
              message
            }
          }
        }";

        // Mutation to update a product option
        public const string MutationUpdateOptionProductOptionUpdate =
          @"mutation updateOption(
          $productId: ID!,
          $option: OptionUpdateInput!,
          $optionValuesToAdd: [OptionValueCreateInput!],
          $optionValuesToUpdate: [OptionValueUpdateInput!],
          $optionValuesToDelete: [ID!]
          $variantStrategy: ProductOptionUpdateVariantStrategy
        ) {
          productOptionUpdate(
            productId: $productId,
            option: $option,
            optionValuesToAdd: $optionValuesToAdd,
            optionValuesToUpdate: $optionValuesToUpdate,
            optionValuesToDelete: $optionValuesToDelete,
            variantStrategy: $variantStrategy
          ) {
            userErrors { field message code }
            product {
              id
              options {
                id
                name
                values
                position
                optionValues {
                  id
                  name
                  hasVariants
                }
              }
              variants(first: 5) {
                nodes {
                  id
                  title
                  selectedOptions { name, value }
                }
              }
            }
          }
        }";

        // Mutation to delete product variants
        public const string MutationBulkDeleteProductVariants =
          @"mutation bulkDeleteProductVariants($productId: ID!, $variantsIds: [ID!]!) {
          productVariantsBulkDelete(productId: $productId, variantsIds: $variantsIds) {
            product {
              id
              title
            }
            userErrors {
              field
              message
            }
          }
        }";

        // Mutation to reorder product options
        public const string MutationReorderOptions =
          @"mutation reorderOptions($options: [OptionReorderInput!]!, $productId: ID!) {
          productOptionsReorder(options: $options, productId: $productId) {
            userErrors {
              field
              message
              code
            }
            product {
              id
              options {
                id
                name
                values
                position
                optionValues {
                  id
                  name
                  hasVariants
                }
              }
              variants(first: 5) {
                nodes {
                  id
                  title
                  selectedOptions {
                    name
                    value
                  }
                }
              }
            }
          }
        }";
    }
}
