/*
 * Adds to an order one marker product, looked up by a fixed article, whose item comment holds the
 * SailPlay user's tags joined by commas, and removes that item again. AddCommentedProductToOrder
 * fetches the tags by phone, or by OriginUserId when the phone is empty, then adds the item and
 * its comment in one edit session submitted with the stored credentials.
 * DeleteCommentedProductFromOrder deletes the item directly while it is still in Added status;
 * otherwise it removes every printed item with that article using a removal type without
 * write-off. Both methods log any exception and do not rethrow it.
 */
using Clients.SailPlay.Models;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Extensions;
using Serilog;
using System;
using System.Linq;

namespace Plugin.App.Services.IikoFront
{
    /// <summary>
    /// Сервис добавления комментария
    /// </summary>
    public class OrderProductCommentService : IOrderProductCommentService
    {
        /// <summary>
        /// ArtNumber
        /// </summary>
        private const string _article = "13579024680135790123";

        /// <summary>
        /// Service of product
        /// </summary>
        private readonly IProductService _productService;

        /// <summary>
        /// Интерфейс для работы с пользователями SailPlay
        /// </summary>
        private readonly ISailPlayUserService _sailPlayUserService;

        /// <summary>
        /// Учетные данные для авторизации на хосте Front.API
        /// </summary> 
        private readonly ICredentials _credentials;

        /// <summary>
        /// Logger
        /// </summary>
        private readonly ILogger _logger;

        public OrderProductCommentService(IProductService productService,
            ISailPlayUserService sailPlayUserService,
            ICredentials credentials,
            ILogger logger)
        {
            _productService = productService;
            _sailPlayUserService = sailPlayUserService;
            _credentials = credentials;
            _logger = logger;
        }

        /// <summary>
        /// Добавление комментария о клиенте к заказу
        /// </summary>
        /// <param name="operationService">operation service</param>
        /// <param name="order">Заказ</param>
        /// <param name="userData">Клиент SailPlay</param>
        public void AddCommentedProductToOrder(
            IOperationService operationService,
            IOrder order,
            UserData userData)
        {
            // Any failure is logged at the catch and not rethrown, so the order is simply left
            // without the comment item.
            try
            {
                //Get product
                var product = _productService.GetProductByIdentifier(_article);
                //Если товара нет в номенклатуре
                //Или товар уже добавлен к заказу
                if (product is null ||
                    order.Items.GetProducts().Any(item => item.Sku == _article))
                {
                    // Checking for an existing item with the same Sku means repeated calls add at
                    // most one marker item per order.
                    return;
                }

                //Check user phone
                var tags = string.IsNullOrEmpty(userData.Phone) ?
                    _sailPlayUserService.GetTags(userData.OriginUserId)?.Select(x => x.TagValue) :
                    _sailPlayUserService.GetTagsByPhone(userData.Phone)?.Select(x => x.TagValue);

                //Если user tags нет
                var comment = string.Join(",", tags);
                // An empty tag list joins to an empty string, so no session is created and nothing
                // is added.
                if (string.IsNullOrEmpty(comment))
                {
                    // Past this point the comment is cut to its first 255 characters, e.g. a
                    // 300-character tag string keeps characters 0 to 254.
                    return;
                }

                //Set comment
                comment = (comment.Length > 255) ? comment.Substring(0, 255) : comment;

                //Get guest
                var orderItemGuest = order.Guests.FirstOrDefault();

                //Create session
                var session = operationService.CreateEditSession();

                //Add product
                var commentItem = session.AddOrderProductItem(
                    amount: 1,
                    product: product,
                    order: order,
                    guest: orderItemGuest);

                //Добавить комментарий к блюду
                session.ChangeOrderItemComment(
                    comment: comment,
                    order: order,
                    item: commentItem);

                //SubmitChanges
                operationService.SubmitChanges(_credentials, session);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Удаление комментария о клиенте из заказа
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="operationService">operation service</param>
        public void DeleteCommentedProductFromOrder(IOrder order, IOperationService operationService)
        {
            // Exceptions, including the one from Last when no removal type matches, are logged at
            // the catch and not rethrown.
            try
            {
                //Get product about user
                var findItem = order.Items.OfType<IOrderProductItem>()
                    .FirstOrDefault(x => x.Product?.Number == _article);

                // Only the first item with the article is inspected; a missing or already deleted
                // item ends the call with no change.
                if (findItem is null || findItem.Deleted)
                {
                    return;
                }

                // An item still in Added status is deleted directly; any other status goes through
                // the printed-item removal below, which needs a reason and write-off options.
                if (findItem.Status == OrderItemStatus.Added)
                {
                    operationService.DeleteOrderItem(order, findItem, _credentials);
                }
                else
                {
                    // Collects every root product item with the article, not just the first, so
                    // all of them are removed in one call.
                    var orderItems = order.Items
                        .OfType<IOrderRootItem>()
                        .Where(item =>
                            item is IOrderProductItem orderProduct &&
                            orderProduct.Product?.Number == _article)
                        .ToList();

                    // Takes the last active removal type whose WriteoffType is None, so removing
                    // the item writes nothing off; Last throws when no such type exists.
                    var removalType = operationService.GetActiveRemovalTypes()
                        .Last(rt => rt.WriteoffType.Equals(WriteoffType.None));

                    operationService.DeletePrintedOrderItems(
                        reason: "Удаление блюда для комментария",
                        writeoffOptions: WriteoffOptions.Auto(removalType, null),
                        order: order,
                        items: orderItems,
                        credentials: _credentials);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }
    }
}
