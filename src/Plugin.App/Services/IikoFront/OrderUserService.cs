/*
 * Links a SailPlay loyalty user to an iiko order. Phone and card are read from the order's first
 * customer and returned only when they pass validation, the card's allowed length coming from the
 * remote configuration. GetUserData asks SailPlay by phone first and by card second. AddUser finds
 * or creates the iiko client by card number or phone, brings its name, card, phone and email in
 * line with the SailPlay data, adds the tag comment item, attaches the client to the order and
 * starts a SailPlay check-in. DeleteUser removes the order's first client; order and client
 * lookups mostly use the injected operation service, edits the one passed in.
 */
using Clients.SailPlay.Models;
using LazyCache;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.App.Services.IikoFront
{
    /// <summary>
    /// Сервис заказа с пользователем сервиса SailPlay
    /// </summary>
    public sealed class OrderUserService : IOrderUserService
    {
        /// <summary>
        /// Интерфейс логирования
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Сервис кэширования
        /// </summary>
        private readonly IAppCache _appCache;

        /// <summary>
        /// Интерфейс операционного сервиса
        /// </summary>
        private readonly IOperationService _operationService;

        /// <summary>
        /// Интерфейс для работы с пользователями SailPlay
        /// </summary>
        private readonly ISailPlayUserService _userSailPlayService;

        /// <summary>
        /// Интерфейс коментария
        /// </summary>
        private readonly IOrderProductCommentService _orderProductCommentService;

        /// <summary>
        /// Checks phones and card numbers read from iiko clients; a value that fails is treated as
        /// absent (null).
        /// </summary>
        private readonly IValidateService _validateService;

        private readonly ICredentials _credentials;

        /// <summary>
        /// Supplies RangeCountCharCardNumber, read on each card check rather than stored.
        /// </summary>
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

        public OrderUserService(
            ILogger logger,
            IAppCache appCache,
            IOperationService operationService,
            ISailPlayUserService userSailPlayService,
            IOrderProductCommentService orderProductCommentService,
            IValidateService validateService,
            ICredentials credentials,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService)
        {
            _logger = logger;
            _appCache = appCache;
            _operationService = operationService;
            _userSailPlayService = userSailPlayService;
            _orderProductCommentService = orderProductCommentService;
            _validateService = validateService;
            _credentials = credentials;
            _configurationService = configurationService;
        }

        /// <summary>
        /// Получить номер телефона в карте лояльности
        /// </summary>
        /// <param name="order">Заказ</param>
        public string GetUserPhone(IOrder order)
        {
            //refresh order
            order = _operationService.TryGetOrderById(order.Id);

            //Get user guid
            var clientId = order.CustomerIds.FirstOrDefault();

            // FirstOrDefault on an order with no customers yields Guid.Empty, which is reported as
            // no phone.
            if (clientId == default(Guid))
            {
                return default;
            }

            //Get iiko client
            var client = _operationService.GetClientById(clientId);

            // The private overload returns only a main phone that passes validation.
            return GetUserPhone(client);
        }

        /// <summary>
        /// Есть ли необходимые данные у заказа
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="operationService">operation service</param>
        public bool OrderHasClient(IOrder order, IOperationService operationService = null)
        {
            // Falls back to the injected service when the caller passes none.
            operationService = operationService ?? _operationService;
            
            //refresh order
            order = operationService.TryGetOrderById(order.Id);

            //Get user guid
            var clientId = order.CustomerIds.FirstOrDefault();

            // True only when the first customer id is not Guid.Empty.
            return clientId != default(Guid);
        }

        /// <summary>
        /// Получить карту пользователя из заказа
        /// </summary>
        /// <param name="order">Заказ</param>
        public string GetUserCard(IOrder order)
        {
            //refresh order
            order = _operationService.TryGetOrderById(order.Id);

            //Get user guid
            var clientId = order.CustomerIds.FirstOrDefault();

            if (clientId == default(Guid))
            {
                return default;
            }

            //Get iiko client
            var iikoClient = _operationService.GetClientById(clientId);

            return GetUserCard(iikoClient);
        }

        /// <summary>
        /// Получает данные об аккаунте из сервиса по клиенту заказа.
        /// </summary> 
        public UserData GetUserData(IOrder order, bool forceRefreshCache = false)
        {
            //Get info about user
            var phone = GetUserPhone(order);
            // Each of the two calls refreshes the order and reads the client on its own.
            var card = GetUserCard(order);

            // The key joins phone and card with spaces; with phone P and no card it is
            // "OrderUserService P " with a trailing space.
            var cacheKeyName = $"OrderUserService {phone} {card}";
            // Removing the key first makes GetOrAdd run the lookup below on every call instead of
            // returning a stored entry.
            _appCache.Remove(cacheKeyName);

            return _appCache.GetOrAdd(cacheKeyName, entry =>
            {
                // The entry starts with immediate expiry so a null result is not kept; it is
                // raised to 120 seconds only when a user is found.
                entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(0);

                // Phone takes priority; the card is used only when the phone is null, empty or
                // whitespace.
                if (!string.IsNullOrWhiteSpace(phone))
                {
                    var userData = _userSailPlayService.GetUserDataByPhone(phone);
                    if (userData is not null)
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(120);

                    return userData;
                }

                if (!string.IsNullOrWhiteSpace(card))
                {
                    var userData = _userSailPlayService.GetUserData(card);
                    if (userData is not null)
                        entry.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(120);

                    return userData;
                }

                // With neither phone nor card the result is null and the entry expires at once.
                return null;
            });
        }

        /// <summary>
        /// Добавляет данные об аккаунте из сервиса в заказ в указанном пункте продаж.
        /// </summary> 
        public void AddUser(IOrder order, UserData userData, IOperationService operationService)
        {
            // Any failure shows an error message on the front and is rethrown; the card, phone and
            // email steps have their own try blocks that only log, so they don't stop the rest.
            try
            {
                //Find client
                var iikoClient = GetIIkoClient(userData, operationService);

                //refresh order
                order = _operationService.TryGetOrderById(order.Id);

                //Set user info if exist
                var fullName = "Без имени";

                // The name is FirstName alone or "FirstName MiddleName", e.g. "A" and "B" give "A
                // B"; a MiddleName without FirstName is ignored and "Без имени" is kept.
                if (!string.IsNullOrEmpty(userData.FirstName))
                {
                    fullName = userData.FirstName;

                    if (!string.IsNullOrEmpty(userData.MiddleName))
                        fullName = $"{userData.FirstName} {userData.MiddleName}";
                }

                //Если клиент не найден
                if (iikoClient is null)
                {
                    //create iiko user
                    iikoClient = operationService
                        .CreateClient(
                        id: Guid.NewGuid(),
                        displayName: fullName,
                        phones: userData.Phone == null ?
                            null :
                            new List<PhoneDto>
                            {
                                new PhoneDto { IsMain = true, PhoneValue = userData.Phone }
                            },
                        cardNumber: userData.OriginUserId,  //set card
                        DateTime.Now,
                        credentials: _credentials);
                }
                else
                {
                    //Change name
                    if (!iikoClient.Name.Equals(fullName, StringComparison.OrdinalIgnoreCase))
                    {
                        //change name
                        operationService.ChangeClientName(fullName, iikoClient, _credentials);
                        // The client is re-read after each change so later comparisons and edits
                        // see its updated state.
                        iikoClient = operationService.GetClientById(iikoClient.Id);
                    }

                    #region Валидация SailPlay и IIko карт

                    //Change cardnumber
                    try
                    {
                        // GetUserCard returns null for a card that fails validation, so an invalid
                        // stored number never equals a non-null OriginUserId and is overwritten.
                        if (GetUserCard(iikoClient) != userData.OriginUserId)
                        {
                            //change number
                            operationService.ChangeClientCardNumber(userData.OriginUserId, iikoClient, _credentials);
                            iikoClient = operationService.GetClientById(iikoClient.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, ex.Message);
                    }

                    #endregion

                    #region Валидация SailPlay и IIko телефонов

                    try
                    {
                        // As with the card, a phone that fails validation reads as null and is
                        // replaced; a null SailPlay phone passes a null phone list.
                        if (GetUserPhone(iikoClient) != userData.Phone)
                        {
                            //change phone
                            operationService.ChangeClientPhones(
                                phones: userData.Phone == null ?
                                    null :
                                    new List<PhoneDto>
                                    {
                                        new PhoneDto()
                                        {
                                            // The new phone is marked main, which is the only
                                            // phone GetUserPhone reads.
                                            IsMain = true,
                                            PhoneValue = userData.Phone,
                                        }
                                    },
                                client: iikoClient,
                                credentials: _credentials);

                            iikoClient = operationService.GetClientById(iikoClient.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, ex.Message);
                    }

                    #endregion
                }

                //Валидация email
                if (!string.IsNullOrEmpty(userData.Email) &&
                    !iikoClient.Emails.Any(x => x.Value.Equals(userData.Email)))
                {
                    //Try to changes emails
                    try
                    {
                        // Reached only when the email is not already among the client's emails,
                        // compared with case-sensitive Equals.
                        if (!string.IsNullOrWhiteSpace(userData.Email))
                        {
                            operationService.ChangeClientEmails(
                                new List<EmailDto> { new EmailDto { IsMain = true, EmailValue = userData.Email } },
                                iikoClient,
                                _credentials);

                            iikoClient = operationService.GetClientById(iikoClient.Id);
                        }

                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Failed to add guest email: {ErrorMessage}", ex);
                        // Re-reads the client after a failed email change so the steps below use
                        // its current state.
                        iikoClient = operationService.GetClientById(iikoClient.Id);
                    }
                }

                // The tag comment item is added before the client is attached; its own failures
                // are logged inside the comment service and do not reach this method's catch.
                _orderProductCommentService.AddCommentedProductToOrder(
                    operationService: operationService,
                    order: order,
                    userData: userData);

                // Re-reads the client so AddClientToOrder gets the state after all changes above.
                iikoClient = operationService.GetClientById(iikoClient.Id);

                //Add user to order
                operationService.AddClientToOrder(_credentials, order, iikoClient);

                // Check-in by card is preferred; the phone is used only when OriginUserId is null,
                // and neither runs when both are null.
                if (userData.OriginUserId != null)
                {
                    _userSailPlayService.StartCheckInByCard(userData.OriginUserId);
                }
                else if (userData.Phone != null)
                {
                    _userSailPlayService.StartCheckInByPhone(userData.Phone);
                }
            }
            catch (Exception)
            {
                operationService.AddErrorMessage("Не удалось добавить клиента к заказу");
                // The bare throw keeps the original exception and stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Удаляет пользователя из заказа, если пользователь был добавлен ранее.
        /// </summary>  
        public void DeleteUser(IOrder order, IOperationService operationService)
        {
            //refresh order
            order = _operationService.TryGetOrderById(order.Id);

            //Get user guid
            var clientId = order.CustomerIds.FirstOrDefault();

            // An order without a customer has nothing to remove.
            if (clientId == default(Guid))
            {
                return;
            }

            //Get iiko client
            var iikoClient = _operationService.TryGetClientById(clientId);

            //refresh order
            order = _operationService.TryGetOrderById(order.Id);

            // Lookups above use the injected service, while the removal goes through the service
            // passed by the caller.
            operationService.RemoveOrderClient(_credentials, order, iikoClient);
        }

        #region Private 

        /// <summary>
        /// Получить номер телефона пользователя
        /// </summary>
        /// <param name="client">client iiko</param>
        private string GetUserPhone(IClient client)
        {
            //Get phone client
            var value = client.Phones.FirstOrDefault(item => item.IsMain)?.Value;

            //Валидация телефона
            if (_validateService.Phone(value))
            {
                // Only the phone flagged IsMain is considered; other phones are ignored.
                return value;
            }

            // Null when there is no main phone or it fails validation.
            return null;
        }

        /// <summary>
        /// Получить карту пользователя
        /// </summary>
        /// <param name="client">client iiko</param>
        private string GetUserCard(IClient client)
        {
            //Валидация карты
            if (_validateService.Card(client.CardNumber, _configurationService.Get().RangeCountCharCardNumber))
            {
                // Returned only when the number passes validation against the configured length
                // range.
                return client.CardNumber;
            }

            return null;
        }

        /// <summary>
        /// Получить iiko client
        /// </summary>
        /// <param name="userData">user data</param>
        /// <param name="operationService">operation service</param>
        private IClient GetIIkoClient(UserData userData, IOperationService operationService)
        {
            // Without an OriginUserId the client is looked up by phone; otherwise by an exact
            // card-number search, taking the first match or null.
            if (string.IsNullOrWhiteSpace(userData.OriginUserId))
            {
                return operationService.TryGetClientByPhone(_credentials, userData.Phone);
            }

            return operationService.SearchClients(
                credentials: _credentials,
                searchString: userData.OriginUserId,
                searchType: Resto.Front.Api.Data.Search.SearchType.Exact,
                searchFields: Resto.Front.Api.Data.Search.ClientFields.CardNumber)
                .FirstOrDefault();
        }

        #endregion
    }
}
