/*
 * Maps a product article number to a front-office product. A map from article number to product Id
 * is built from the full product list and kept in the app cache under one fixed key, so all
 * instances share one snapshot until it expires. A lookup then fetches the product by that Id.
 */
using LazyCache;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.App.Services.IikoFront
{
    /// <summary>
    /// Поиск блюда по артикулу
    /// </summary>
    public class ProductService : IProductService
    {
        private const string _productsCacheKey = "ProductService products";

        private readonly IOperationService _operationService;
        private readonly IAppCache _appCache;

        public ProductService(IOperationService operationService, IAppCache appCache)
        {
            _operationService = operationService;
            _appCache = appCache;
        }

        /// <summary>
        /// Блюдо с артикулом identifier; null, если его нет в номенклатуре
        /// </summary>
        public IProduct GetProductByIdentifier(string identifier)
        {
            // A number missing from the map returns null without calling the operation service.
            return GetOrAddProductsDictionary().TryGetValue(identifier, out var productId)
                ? _operationService.GetProductById(productId)
                : null;
        }

        /// <summary>
        /// Словарь «артикул – идентификатор блюда», кэшируемый на 10 минут
        /// </summary>
        public Dictionary<string, Guid> GetOrAddProductsDictionary()
        {
            // Products with an empty number are skipped; when several share a number, the first in
            // the list wins, so two products numbered "A1" both map to the first one's Id. The
            // expiry is absolute, so menu changes appear only after the map is rebuilt.
            return _appCache.GetOrAdd(_productsCacheKey,
                () => _operationService.GetAllProducts()
                    .Where(product => !string.IsNullOrEmpty(product.Number))
                    .GroupBy(product => product.Number)
                    .ToDictionary(group => group.Key, group => group.First().Id),
                DateTimeOffset.Now.AddMinutes(10));
        }
    }
}
