using ShopifySharp;

namespace SmartShop.Core.Services.Shopify
{
    /// <summary>
    /// Product service.
    /// </summary>
    public class ProductService : ShopifySharp.ProductService
    {
        /// <summary>
        /// Number of maximums retry request.
        /// </summary>
        private const int _maxRetryAttempts = 3;

        /// <summary>
        /// Http code of too many request retry request.
        /// </summary>
        private const int _maxRetryAttemptsErrorCode = 429;

        /// <summary>
        /// Constructor.
        /// </summary>
        public ProductService(string myShopifyUrl, string shopAccessToken) : base(myShopifyUrl, shopAccessToken)
        {
        }
    }
}
