/*
 * Holds the GraphQL texts this code sends to the Shopify Admin API as string constants. They cover
 * channel listing and publishing, inventory items and levels, product metafields and media,
 * variant prices, variant create, update and delete, and product option edits. Most are complete
 * operations with typed variables such as $productId or $input, so callers pass values in a
 * separate variables object and leave the text untouched. ActivateInventoryLevel instead is a bare
 * field with #...# placeholders filled by text replacement. Every mutation but
 * PostInventoryActivate selects userErrors or mediaUserErrors, which come back as part of the data
 * rather than as top-level errors, so a caller must read them. Several list fields use fixed page
 * sizes (5, 6, 50, 100, 250), so one call returns no more than that many entries.
 */
namespace SmartShop.Core.Controllers.Stores.Shopify
{
    /// <summary>
    /// Because these are const fields, C# copies their text into every assembly that reads them at
    /// compile time. An edited query therefore reaches callers in other assemblies only after those
    /// assemblies are rebuilt.
    /// </summary>
    public class ShopifyCommands
    {
        /// <summary>
        /// The class carries no instance state, and every member is a const read through the type
        /// name, so an instance gives access to nothing extra.
        /// </summary>
        public ShopifyCommands()
        {
        }

        /// <summary>
        /// Uses the anonymous query shorthand with no operation name or variables, and requests at
        /// most the first 50 channels, returning only each channel's id and name.
        /// </summary>
        public const string GetChannels = "{channels (first: 50){ edges{ node{ id name }}}}";

        //Se utiliza para poder publicar el producto
        public const string PostPublishablePublish = "mutation publishablePublish($id: ID!, $input: [PublicationInput!]!) { publishablePublish(id: $id, input: $input) { publishable { publicationCount } shop { publicationCount } userErrors { field message }}}";

        //Mutación para poder actualizar el horigen del producto
        public const string PostInventoryItemUpdate = "mutation inventoryItemUpdate($id:ID!,$input:InventoryItemUpdateInput!){inventoryItemUpdate(id:$id,input:$input){inventoryItem{countryCodeOfOrigin harmonizedSystemCode}userErrors{message}}}";
        /// <summary>
        /// Has the same selection as PostInventoryItemUpdate and differs only in typing $input as
        /// InventoryItemInput rather than InventoryItemUpdateInput. The caller must pick the
        /// constant whose input type exists in the schema the request targets, or the server
        /// rejects the variable type.
        /// </summary>
        public const string PostInventoryItemUpdate202504 = "mutation inventoryItemUpdate($id:ID!,$input:InventoryItemInput!){inventoryItemUpdate(id:$id,input:$input){inventoryItem{countryCodeOfOrigin harmonizedSystemCode}userErrors{message}}}";

        //Mutape para poder cambiar el estado de la localización del inventory item
        public const string PostInventoryDeactivate = "mutation inventoryDeactivate($inventoryLevelId: ID!) {" +
                                                                                            "  inventoryDeactivate(inventoryLevelId: $inventoryLevelId) {" +
                                                                                            "    userErrors {" +
                                                                                            "      message" +
                                                                                            "    }" +
                                                                                            "  }" +
                                                                                            "}";
        /// <summary>
        /// Takes the inventory item and location ids as variables and returns the new level's id,
        /// available count, and item and location ids. Unlike ActivateInventoryLevel, it selects no
        /// userErrors, so the response carries no userErrors list to inspect.
        /// </summary>
        public const string PostInventoryActivate = "mutation ActivateInventoryItem($inventoryItemId: ID!, $locationId: ID!) { inventoryActivate(inventoryItemId: $inventoryItemId, locationId: $locationId) { inventoryLevel { id available item {id} location {id}}}}";
        /// <summary>
        /// This is not a complete operation, since it lacks the mutation keyword and outer braces.
        /// Callers must replace #ID#, #inventoryItemId# and #locationId# by text substitution and
        /// wrap one or more copies in a mutation body. The alias before the colon must differ
        /// between copies in one request, because GraphQL refuses two fields with the same response
        /// key and different arguments; for example, #ID# set to 1 and 2 gives
        /// activateInventoryItem1 and activateInventoryItem2. The doubled quotes are
        /// verbatim-string escapes, so the ids end up as GraphQL string literals.
        /// </summary>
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

        /// <summary>
        /// Reads one variant's inventory item and up to six of its inventory levels, each with its
        /// level id, location id and only the quantity named available; the doubled quotes in this
        /// verbatim string yield a plain quoted available. Levels past the sixth are not returned.
        /// The level id is the kind of value PostInventoryDeactivate takes as $inventoryLevelId.
        /// </summary>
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

        //Query para obtener los metafields de un producto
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

        //Mutación para eliminar metafields de un producto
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

        /// <summary>
        /// Fetches up to 250 media ids for one product, compared with 100 in GetProductMedia. The
        /// ids fit the [ID!]! list that DeleteProductMediafields and ProductDeleteMedia take as
        /// $mediaIds. Media beyond the 250th are not returned by one call.
        /// </summary>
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

        //Mutación para eliminar media de un producto
        public const string DeleteProductMediafields = @"
            mutation productDeleteMedia($mediaIds: [ID!]!, $productId: ID!) {
                productDeleteMedia(mediaIds: $mediaIds, productId: $productId) {
                    deletedMediaIds userErrors {
                        field message
                    }
                }
            }
        ";


        //Query para ajustar inventario de un producto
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

        //Query para corrección de inventario de un producto
        public const string InventorySet = @"
            mutation InventorySet($input: InventorySetQuantitiesInput!) {
              inventorySetQuantities(input: $input) {
                inventoryAdjustmentGroup {
                  createdAt
                  reason
                  referenceDocumentUri
                  changes {
                    name
                    delta
                  }
                }
                userErrors {
                  field
                  message
                }
              }
            }
        ";

        //Query para actualizar precio y precio de comparación de una variante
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

        //Query to create product media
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

        //Query to get product media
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

        //Query to delete product media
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

        //Query para obtener a que producto pertenece una variante
        public const string GetProductFromVariant = "query getProductFromVariant($id: ID!) { productVariant(id: $id) { product { id } } }";

        //Query para crear una variante de un producto
        public const string ProductVariantsCreate = @"mutation ProductVariantsCreate($productId: ID!, $variants: [ProductVariantsBulkInput!]!) {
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

        //Query para actualizar una variante de un producto
        public const string ProductVariantsUpdate = @"mutation ProductVariantsUpdate($productId: ID!, $variants: [ProductVariantsBulkInput!]!) {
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

        //Query para eliminar variantes de un producto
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

        /// <summary>
        /// Changes one product option: $option selects the option, and the three nullable list
        /// variables add, update or delete its values, so any of them may be left out.
        /// $optionValuesToDelete and $variantStrategy are separated without a comma, which GraphQL
        /// accepts because it treats commas as whitespace. The response returns every option with
        /// its value ids and hasVariants, but only the first five variants with their
        /// selectedOptions.
        /// </summary>
        public const string MutationUpdateOptionProductOptionUpdate = @"mutation updateOption(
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


        /// <summary>
        /// Has the same text as BulkDeleteProductVariants, so both constants send the same request.
        /// It deletes the listed variant ids from the product and returns the product id, title and
        /// any userErrors.
        /// </summary>
        public const string MutationBulkDeleteProductVariants = @"mutation bulkDeleteProductVariants($productId: ID!, $variantsIds: [ID!]!) {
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

        /// <summary>
        /// Sets a new order for a product's options from the $options list. The same response
        /// returns each option's position and values plus the first five variants, whose
        /// selectedOptions show the result of the reorder. As in the option update, userErrors
        /// includes a code field.
        /// </summary>
        public const string MutationReorderOptions = @"mutation reorderOptions($options: [OptionReorderInput!]!, $productId: ID!) {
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
