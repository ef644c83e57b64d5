/*
 * Starts the plugin when iikoFront constructs it. It builds one Autofac container holding the
 * host's services, SailPlay clients and app services, and puts it in the WPF plugin context. It
 * then creates the types marked for pre-creation and registers those that are payment processors
 * as payment systems with the host. Dispose releases the container and those registrations
 * together.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using Autofac;
using Autofac.Core;
using Autofac.Features.ResolveAnything;
using Clients.SailPlay;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Services;
using Plugin.App.Services.IikoFront;
using Plugin.App.Services.SailPlay;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Serilog;
using TerminalMonitoring.Sdk;
using TerminalService.Sdk;

namespace Plugin.App
{
    /// <summary>
    /// Плагин SailPlay, создаваемый iikoFront
    /// </summary>
    public sealed class SailPlayPlugin : IFrontPlugin
    {
        /// <summary>
        /// Holds the container and each payment system registration, so Dispose releases them all
        /// at once.
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public SailPlayPlugin()
        {
            // Replaces Serilog's global Log.Logger as well as registering the same logger in the
            // container.
            var logger = Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            var builder = new ContainerBuilder();

            builder.RegisterInstance(Resto.Front.Api.PluginContext.Operations).As<IOperationService>();
            builder.RegisterInstance(Resto.Front.Api.PluginContext.Notifications).As<INotificationService>();
            builder.RegisterInstance(logger).As<ILogger>();
            builder.RegisterInstance(new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())))).As<IAppCache>();
            builder.RegisterType<GeneralConstantsService>().As<IGeneralConstantsService>().SingleInstance();
            // Runs on first resolution and is then kept, so every service shares credentials of
            // the user whose PIN the constants service gives.
            builder.Register(c => c.Resolve<IOperationService>().AuthenticateByPin(c.Resolve<IGeneralConstantsService>().IikoUserPin))
                .As<ICredentials>().SingleInstance();

            builder.RegisterType<GeneralTerminalInfo>().SingleInstance();
            builder.RegisterType<TerminalServiceClient>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<TerminalServiceConfiguration>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<DiagnosticItemProcessingService>().AsImplementedInterfaces().SingleInstance();
            // Registered under its base type, which is the type that the sailPlayConfig parameter
            // below resolves.
            builder.RegisterType<SailPlayPluginConfigurationService>().As<RemoteConfigurationService<SailPlayPluginConfig>>().SingleInstance();
            builder.RegisterType<DialogService>().AsImplementedInterfaces().SingleInstance();
            // AutoActivate creates the resource service as soon as the container is built.
            builder.RegisterType<SimpleResourceService>().As<ResourceService>().SingleInstance().AutoActivate();

            // Fills any constructor parameter named sailPlayConfig with the first SailPlay account
            // from the current configuration. The clients are not single instances, so each
            // resolution gets a new client and reads the configuration again.
            var sailPlayConfig = new ResolvedParameter((p, c) => p.Name == "sailPlayConfig",
                (p, c) => c.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>().Get().FirstSailPlayAccount);
            foreach (var client in new[] { typeof(LoginClient), typeof(PurchaseClient), typeof(PromocodeClient), typeof(BasketClient), typeof(UsersClient), typeof(TagsClient) })
            {
                builder.RegisterType(client).AsImplementedInterfaces().WithParameter(sailPlayConfig);
            }

            foreach (var service in new[]
            {
                typeof(LoyaltySailPlayService), typeof(OrderCouponService), typeof(OrderPaymentService), typeof(OrderUserService),
                typeof(OrderProductCommentService), typeof(ProductService), typeof(SailPlayAttributesService), typeof(SailPlayBasketService),
                typeof(SailPlayUserService), typeof(ValidateService), typeof(QuickCheckinService), typeof(DiagnosticService), typeof(ViewService)
            })
            {
                builder.RegisterType(service).AsImplementedInterfaces().SingleInstance();
            }

            // view models, resolved by the dialog service with their parameters
            builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource());

            // Types carrying PrecreationAttribute become singletons that are created right after
            // the build.
            var precreated = GetLoadableTypes().Where(type => type.GetCustomAttribute<PrecreationAttribute>() != null).ToList();
            foreach (var type in precreated)
            {
                builder.RegisterType(type).AsSelf().SingleInstance();
            }

            var container = builder.Build();
            _disposables.Add(container);
            // ViewService and the example host resolve view models and services through this
            // static, so it is set before anything is resolved.
            Plugin.Sdk.Wpf.PluginContext.Container = container;

            // Resolving creates every pre-created type. Only those implementing IPaymentProcessor
            // are registered with the host.
            foreach (var instance in precreated.Select(type => container.Resolve(type)).OfType<IPaymentProcessor>())
            {
                _disposables.Add(Resto.Front.Api.PluginContext.Operations.RegisterPaymentSystem(instance));
            }

            // Forces the quick check-in singleton to be created at startup rather than on first
            // use.
            container.Resolve<IQuickCheckinService>();
            logger.Information("SailPlay plugin {Version} started", GeneralConstantsService.Version);
        }

        /// <summary>
        /// Типы сборки плагина, которые удалось загрузить (под Mono типы WPF не загружаются)
        /// </summary>
        private static Type[] GetLoadableTypes()
        {
            try
            {
                return typeof(SailPlayPlugin).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // The exception's Types array holds null for each type that failed to load, so
                // only the loaded ones are kept.
                return e.Types.Where(type => type != null).ToArray();
            }
        }

        public void Dispose()
        {
            _disposables.Dispose();
        }
    }
}
