/*
 * Runs the plugin's health checks. They confirm that the discount and point payment types exist,
 * that the plugin user can authenticate by PIN, that the SailPlay host answers, and that a
 * SailPlay login with freshly loaded settings agrees with the running login client.
 * GetDiagnosticItems runs the five checks in a fixed order. It then stamps every result with a new
 * Id, the terminal's device Guid and the component key, hands each one to the diagnostic item
 * processing service, and returns the same list. Each check builds its own DiagnosticItem with a
 * key, a success flag, a failure description and a UTC execution time.
 */
using Clients.SailPlay.Interfaces;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using Plugin.Sdk.Services;
using TerminalMonitoring.Sdk.Interfaces;
using RestSharp;
using TerminalMonitoring.Sdk.Models;
using TerminalService.Sdk.Interfaces;
using ResponceStatus = Clients.SailPlay.Enums.ResponceStatus;
using Plugin.Sdk.Wpf;
using Autofac;

namespace Plugin.App.Services
{
    /// <inheritdoc cref="IDiagnosticService" />
    public class DiagnosticService : IDiagnosticService
    {
        /// <summary>
        /// Used only by CheckPluginUser, to authenticate with the PIN from the constants service.
        /// </summary>
        private readonly IOperationService _operationService;
        private readonly IGeneralConstantsService _constantsService;
        private readonly IOrderPaymentService _orderPaymentService;

        /// <summary>
        /// Source of the SailPlay settings: CheckHostAccess reads it with Get and CheckTokenAccess
        /// with Load, and both use only FirstSailPlayAccount.
        /// </summary>
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly ITerminalServiceConfiguration _terminalServiceConfiguration;
        private readonly IDiagnosticItemProcessingService _diagnosticItemProcessingService;
        /// <summary>
        /// Login client injected at construction; CheckTokenAccess compares the status of its Login
        /// with that of a client built from freshly loaded settings.
        /// </summary>
        private readonly ILoginClient _loginClient;

        public DiagnosticService(
            IOperationService operationService,
            IGeneralConstantsService constantsService,
            IOrderPaymentService orderPaymentService,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService,
            ITerminalServiceConfiguration terminalServiceConfiguration,
            IDiagnosticItemProcessingService diagnosticItemProcessingService,
            ILoginClient loginClient)
        {
            _operationService = operationService;
            _constantsService = constantsService;
            _orderPaymentService = orderPaymentService;

            _configurationService = configurationService;
            _terminalServiceConfiguration = terminalServiceConfiguration;
            _diagnosticItemProcessingService = diagnosticItemProcessingService;
            _loginClient = loginClient;
        }

        /// <inheritdoc />
        public IEnumerable<DiagnosticItem> GetDiagnosticItems()
        {
            // The collection initializer calls the checks in the order listed, and the returned
            // items keep that order.
            var diagnosticItems = new List<DiagnosticItem>
            {
                CheckDiscountPaymentType(),
                CheckPointPaymentType(),
                CheckPluginUser(),
                CheckHostAccess(),
                CheckTokenAccess()
            };

            foreach (var diagnosticItem in diagnosticItems)
            {
                // These fields are set here rather than in each check, so every item gets them the
                // same way; the Guid is new on every call, so repeated calls give distinct items
                // for the same DiagnosticKey.
                diagnosticItem.Id = Guid.NewGuid();
                diagnosticItem.TerminalId = _terminalServiceConfiguration.DeviceGuid;
                diagnosticItem.ComponentKey = _constantsService.ComponentKey;

                // Each item is passed on before the list is returned, and the caller receives the
                // same objects that were passed.
                _diagnosticItemProcessingService.AcceptModel(diagnosticItem);
            }

            return diagnosticItems;
        }

        private DiagnosticItem CheckHostAccess()
        {
            // The item starts as a success with an empty description; only the failure paths below
            // change it.
            var diagnosticKey = "host_access";
            var diagnosticItem = new DiagnosticItem
            {
                Description = string.Empty,
                Success = true,
                DiagnosticKey = diagnosticKey,
                ExecutionTime = DateTimeOffset.UtcNow
            };


            try
            {
                var clientSettings = _configurationService.Get().FirstSailPlayAccount;
                // The base address is the server of the first SailPlay account; a GET to the root
                // is enough, because only reachability is judged and not the status code.
                using var client = new RestClient(clientSettings.Server);

                var request = new RestRequest("/", Method.Get);
                var response = client.Execute(request);

                // RestSharp reports StatusCode 0 when no HTTP response arrived at all, for example
                // on a DNS or connection failure; any real response, even 404 or 500, counts as a
                // reachable host.
                if (response.StatusCode == 0)
                {
                    diagnosticItem.Success = false;
                    diagnosticItem.Description = "Хост SailPlay недоступен, проверьте доступ к сети интернет.";
                }
            }
            catch (Exception ex)
            {
                // An exception from reading the settings or from the request becomes a failed item
                // whose description is the exception message.
                diagnosticItem.Success = false;
                diagnosticItem.Description = ex.Message;
            }

            return diagnosticItem;
        }

        private DiagnosticItem CheckTokenAccess()
        {
            var diagnosticKey = "config_validation";
            // A second login client is resolved from the container, with freshly loaded account
            // settings passed as the named parameter sailPlayConfig, so its answer reflects the
            // current configuration rather than the injected client's.
            var config = _configurationService.Load();
            var client = PluginContext.Container.Resolve<ILoginClient>(new NamedParameter("sailPlayConfig", config.FirstSailPlayAccount));

            var diagnosticItem = new DiagnosticItem
            {
                Description = string.Empty,
                Success = true,
                DiagnosticKey = diagnosticKey,
                ExecutionTime = DateTimeOffset.UtcNow
            };

            // The branches below are tried in order: no response, then an HTTP error or empty
            // body, then a status that differs from the running client's, then a SailPlay Error
            // status. The first match replaces the item. For example, HTTP 200 with the same
            // non-Error Data.Status on both clients matches none of them and returns the initial
            // success item.
            var newClientConfigState = client.Login();

            if (newClientConfigState.StatusCode == 0)
            {
                diagnosticItem = new DiagnosticItem
                {
                    Description = "Не удалось валидировать конфиг. Сервис не ответил.",
                    Success = false,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow
                };
            }
            else if(!newClientConfigState.IsSuccessStatusCode || newClientConfigState.Data is null)
            {
                diagnosticItem = new DiagnosticItem
                {
                    Description = "Система SailPlay ответила ошибкой.",
                    Success = false,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow
                };
            }
            else if (newClientConfigState?.Data?.Status != _loginClient.Login()?.Data?.Status)
            {
                diagnosticItem = new DiagnosticItem
                {
                    Description = "Конфиг был изменен. Необходимо перезапустить фронт чтобы применить изменения.",
                    Success = false,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow
                };
            }
            else if (newClientConfigState.Data.Status == ResponceStatus.Error)
            {
                diagnosticItem = new DiagnosticItem
                {
                    Description = newClientConfigState.Data.Message,
                    Success = false,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow
                };
            }

            return diagnosticItem;
        }

        private DiagnosticItem CheckDiscountPaymentType()
        {
            var diagnosticKey = "discount_payment_type";

            // A non-null payment type counts as created; success items set no Description, so it
            // keeps its default.
            if (_orderPaymentService.GetDiscountPaymentType() != null)
            {
                return new DiagnosticItem
                {
                    Success = true,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow
                };
            }

            return new DiagnosticItem
            {
                Description = "Тип оплаты не создан.",
                Success = false,
                DiagnosticKey = diagnosticKey,
                ExecutionTime = DateTimeOffset.UtcNow
            };
        }

        private DiagnosticItem CheckPointPaymentType()
        {
            var diagnosticKey = "point_payment_type";

            if (_orderPaymentService.GetPointPaymentType() != null)
            {
                return new DiagnosticItem
                {
                    Success = true,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow
                };
            }

            return new DiagnosticItem
            {
                Description = "Тип оплаты не создан.",
                Success = false,
                DiagnosticKey = diagnosticKey,
                ExecutionTime = DateTimeOffset.UtcNow
            };
        }

        private DiagnosticItem CheckPluginUser()
        {
            var diagnosticKey = "plugin_user";

            try
            {
                // Success only means that AuthenticateByPin did not throw; any exception, whatever
                // its cause, is reported as a missing plugin user.
                var pin = _constantsService.IikoUserPin;
                _operationService.AuthenticateByPin(pin);

                return new DiagnosticItem
                {
                    Success = true,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow
                };
            }
            catch (Exception)
            {
                return new DiagnosticItem
                {
                    Description = "Не найден пользователь для плагина.",
                    Success = false,
                    DiagnosticKey = diagnosticKey,
                    ExecutionTime = DateTimeOffset.UtcNow
                };
            }
        }
    }
}
