/*
 * Starts the gateway as a generic host. It raises the thread-pool minimums, sets an Npgsql
 * compatibility switch, and builds configuration from environment variables, command-line
 * arguments and an optional appsettings.json. That configuration goes to the two database contexts
 * and to the logging setup. The same configuration then drives service registration: shared
 * repositories and helpers are singletons, a few services are transient, and each device family's
 * hosted services are added only when their flags are set. RunConsoleAsync starts every registered
 * hosted service and runs until the console host is told to stop.
 */
using Microsoft.Extensions.Logging;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using QuariVan.EF;
using QuariVan.EFCache;
using ILoggerFactory = QuariVan.ILoggerFactory;
using System.Threading;

namespace QuariVan;

class Program
{
    public static async Task Main(string[] args)
    {
        // Scale the thread pool's starting minimum. The pool grows by only
        // ~1 thread/sec on demand (a hill-climbing algorithm), so during a
        // connection/message burst the server starves and stops ACK'ing
        // devices. The gateway is async-only -- zero
        // sync-over-async (.Result/.Wait/.GetResult) -- so a high minimum is
        // both safe and necessary: it lets the pool absorb a burst immediately.
        ThreadPool.SetMinThreads(100, 100);

        // The lambdas below capture this local. HostBuilder runs the app-configuration callback
        // before ConfigureServices, so it is already set when the registrations and the
        // LayeredCache factory read it.
        IConfiguration serviceConfig = null;

        // Set before the host builds anything, so Npgsql sees the switch before any database work.
        // It keeps the legacy mapping between DateTime values and PostgreSQL timestamp types.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

        await new HostBuilder()
            .ConfigureAppConfiguration((hostingContext, configuration) =>
            {
                // For the same key, a source added later overrides an earlier one.
                // appsettings.json therefore wins over the command line, and the command line wins
                // over environment variables. The file is optional, so a missing file is not an
                // error.
                configuration
                    .SetBasePath(Directory.GetCurrentDirectory())
                    .AddEnvironmentVariables()
                    .AddCommandLine(args)
                    .AddJsonFile("appsettings.json", true, true);

                //Service config used to configure services
                serviceConfig = configuration.Build();
                // Both contexts read their static Config inside OnConfiguring. Assigning it here,
                // before any service exists, makes every later context use this configuration.
                CoreContext.Config = serviceConfig;
                CacheCoreContext.Config = serviceConfig;

                // Runs once at startup. A later reload of appsettings.json does not redo the Loki
                // setup.
                configureLokiLogging(serviceConfig);
            })
            .ConfigureServices((hostContext, services) =>
            {
                services.AddOptions();
                services.AddSingleton<IWebServer, WebServer>();
                
                services.AddSingleton<ILoggerFactory, LoggerFactory>();
                services.AddSingleton<ITMServerFactory, TMServerFactory>();
                // Registered under its own type so the ICache factory below can wrap it. A
                // consumer that asks for RedisCache directly gets the bare L2 cache, not the
                // layered one.
                services.AddSingleton<RedisCache>();
                // Handle client code resolves to: layered L1 cache over Redis.
                services.AddSingleton<ICache>(sp => new LayeredCache(sp.GetRequiredService<RedisCache>(), serviceConfig));
                services.AddSingleton<IMQ, MQ>();
                services.AddSingleton<IDeviceRepository, DeviceRepository>();
                services.AddSingleton<IDeviceRepositoryFactory, DeviceRepositoryFactory>();

                services.AddSingleton<ILocationReportRepository, LocationReportRepository>();
                services.AddSingleton<IModemRepository, ModemRepository>();
                services.AddSingleton<IOutboundMessageRepository, OutboundMessageRepository>();
                services.AddSingleton<IObdDtcRepository, ObdDtcRepository>();
                services.AddSingleton<IObdDiagnosticsRepository, ObdDiagnosticsRepository>();
                services.AddSingleton<IControlCenterRepository, ControlCenterRepository>();
                services.AddSingleton<ICanbusParameterRepository, CanbusParameterRepository>();
                services.AddSingleton<ICanbusReportDetailRepository, CanbusReportDetailRepository>();
                services.AddSingleton<ITFFwFileVersionParser, TFFwFileVersionParser>();
                services.AddSingleton<IFileIoService, FileIoService>();
                services.AddSingleton<ILogReaderService, LogReaderService>();
                services.AddSingleton<ITramigoFwOtaManager, TramigoTFFwOtaManager>();
                services.AddSingleton<ISpeedCheckService, SpeedCheckService>();
                services.AddSingleton<IZoneCheckService, ZoneCheckService>();
                services.AddSingleton<IOutboundNotificationBroker, OutboundNotificationBroker>();
                services.AddSingleton<IDeviceConnectionRegistry, DeviceConnectionRegistry>();
                services.AddSingleton<IOutboundDispatchGuard, OutboundDispatchGuard>();
                services.AddSingleton<IOutboundMessageServiceFactory, OutboundMessageServiceFactory>();

                services.AddSingleton<IIgnitionPeriodService, IgnitionPeriodService>();
                services.AddSingleton<IIngressQueueFactory, IngressQueueFactory>();
                services.AddSingleton<RoutingLink>();
                services.AddSingleton<ICheckIsGpsJump, CheckIsGpsJump>();

                services.AddSingleton<ITramigoFwFileFactory, TramigoFwFileFactory>();

                services.AddSingleton<INemoGeolocationProvider, NemoGeolocationProvider>();
                services.AddSingleton<INemoAidService, NemoAidService>();
                services.AddSingleton<INemoPortSwitchService, NemoPortSwitchService>();

                // Transient: each resolution builds a new PublishConnectionStatus over the
                // singleton IMQ. When RoutingLink.Enabled is true, that publisher is wrapped in
                // RoutedPublishConnectionStatus; otherwise it is returned as is.
                services.AddTransient<IPublishConnectionStatus>(sp => {
                    var innerPublisher = new PublishConnectionStatus(sp.GetRequiredService<IMQ>());
                    var routingLink = sp.GetRequiredService<RoutingLink>();
                    if (!routingLink.Enabled)
                        return innerPublisher;

                    IPublishConnectionStatus publisher = new RoutedPublishConnectionStatus(innerPublisher, routingLink);
                    return publisher;
                });

                services.AddTransient<ITripReportCheckService, TripReportCheckService>();
                // The same class is registered under both the interface and its own type. Each
                // request yields a fresh instance, so the two registrations never share state.
                services.AddTransient<TripReportCheckService, TripReportCheckService>();
                services.AddTransient<TripReportCheckServiceV2, TripReportCheckServiceV2>();
                services.AddTransient<ITripReportCheckServiceFactory, TripReportCheckServiceFactory>();

                // Flags are read once, here. GetValue<bool> yields false for a missing key, so a
                // service is off unless its flag is set to true. A later change to the file does
                // not add or remove hosted services.
                if (serviceConfig.GetValue<bool>("IngressRouting:Bridge"))
                    services.AddSingleton<IHostedService, RoutingBridgeService>();

                // HttpService is added only when the key ServiceHttpEnbled, spelled as here, is
                // true.
                if (serviceConfig.GetValue<bool>("ServiceHttpEnbled"))
                {
                    services.AddSingleton<IHostedService, HttpService>();
                }

                if (serviceConfig.GetValue<bool>("ServiceTramigoEnabled"))
                {
                    // Inside an enabled family, the worker and ingress flags default to true. For
                    // example, with ServiceTramigoEnabled=true and TramigoIngressEnabled=false,
                    // only TramigoWorkerService is registered. With ServiceTramigoEnabled unset,
                    // neither is registered, whatever the inner flags say.
                    if (serviceConfig.GetValue<bool>("TramigoWorkerEnabled", true))
                        services.AddSingleton<IHostedService, TramigoWorkerService>();
                    if (serviceConfig.GetValue<bool>("TramigoIngressEnabled", true))
                        services.AddSingleton<IHostedService, TramigoIngressService>();
                }

                if (serviceConfig.GetValue<bool>("ServiceObdCTKEnabled"))
                {
                    // This family and the other single-service families below have no separate
                    // worker and ingress flags. One flag adds one hosted service.
                    services.AddSingleton<IHostedService, ElraTraService>();
                }

                if (serviceConfig.GetValue<bool>("ServiceObdQLKEnabled"))
                {
                    if (serviceConfig.GetValue<bool>("QueclinkWorkerEnabled", true))
                        services.AddSingleton<IHostedService, QueclinkWorkerService>();
                    if (serviceConfig.GetValue<bool>("QueclinkIngressEnabled", true))
                        services.AddSingleton<IHostedService, QueclinkIngressService>();
                }

                if (serviceConfig.GetValue<bool>("ServiceObdTKSEnabled"))
                {
                    services.AddSingleton<IHostedService, TKStarService>();
                }

                if (serviceConfig.GetValue<bool>("ServiceElraTraG0Enabled"))
                {
                    if (serviceConfig.GetValue<bool>("ElraTraG0WorkerEnabled", true))
                        services.AddSingleton<IHostedService, ElraTraG0WorkerService>();
                    if (serviceConfig.GetValue<bool>("ElraTraG0IngressEnabled", true))
                        services.AddSingleton<IHostedService, ElraTraG0IngressService>();
                }

                if (serviceConfig.GetValue<bool>("ServiceG501Enabled"))
                {
                    services.AddSingleton<IHostedService, G501Service>();
                }

                if (serviceConfig.GetValue<bool>("ServiceG500MEnabled"))
                {
                    services.AddSingleton<IHostedService, G500MService>();
                }

                if (serviceConfig.GetValue<bool>("ServiceC32Enabled"))
                {
                    if (serviceConfig.GetValue<bool>("C32WorkerEnabled", true))
                        services.AddSingleton<IHostedService, C32WorkerService>();
                    if (serviceConfig.GetValue<bool>("C32IngressEnabled", true))
                        services.AddSingleton<IHostedService, C32IngressService>();
                }

                if (serviceConfig.GetValue<bool>("ServiceFCTTMEnabled"))
                {
                    if (serviceConfig.GetValue<bool>("FCTTMWorkerEnabled", true))
                        services.AddSingleton<IHostedService, FCTTMWorkerService>();
                    if (serviceConfig.GetValue<bool>("FCTTMIngressEnabled", true))
                        services.AddSingleton<IHostedService, FCTTMIngressService>();
                }

                if (serviceConfig.GetValue<bool>("ServiceJimiEnabled"))
                {
                    if (serviceConfig.GetValue<bool>("JimiWorkerEnabled", true))
                        services.AddSingleton<IHostedService, JimiWorkerService>();
                    if (serviceConfig.GetValue<bool>("JimiIngressEnabled", true))
                        services.AddSingleton<IHostedService, JimiIngressService>();
                }

                if (serviceConfig.GetValue<bool>("ServiceG900LSEnabled"))
                {
                    services.AddSingleton<IHostedService, G900LSService>();
                }

                if (serviceConfig.GetValue<bool>("ServiceBlackRockEnabled"))
                {
                    if (serviceConfig.GetValue<bool>("BlackRockWorkerEnabled", true))
                        services.AddSingleton<IHostedService, BlackRockWorkerService>();
                    if (serviceConfig.GetValue<bool>("BlackRockIngressEnabled", true))
                        services.AddSingleton<IHostedService, BlackRockIngressService>();
                }

                // The host starts the hosted services in registration order. Within each family
                // here, the worker is added before the ingress service.
                if (serviceConfig.GetValue<bool>("ServiceNemoEnabled"))
                {
                    if (serviceConfig.GetValue<bool>("NemoWorkerEnabled", true))
                        services.AddSingleton<IHostedService, NemoWorkerService>();
                    if (serviceConfig.GetValue<bool>("NemoIngressEnabled", true))
                        services.AddSingleton<IHostedService, NemoIngressService>();
                }
            })
            .RunConsoleAsync();
    }

    /// <summary>
    /// Attaches or detaches the NLog Loki target depending on LokiUrl. With no NLog configuration
    /// loaded, it does nothing.
    /// </summary>
    private static void configureLokiLogging(IConfiguration config)
    {
        var nlogConfig = NLog.LogManager.Configuration;
        if (nlogConfig is null)
            return;

        var lokiUrl = config["LokiUrl"];
        // With no URL, the target named loki is removed if it exists. This leaves logging to the
        // other targets only.
        if (string.IsNullOrEmpty(lokiUrl))
        {
            if (nlogConfig.FindTargetByName("loki") is not null)
            {
                nlogConfig.RemoveTarget("loki");
                // Loggers created before the removal keep their old targets until this call
                // rebuilds them.
                NLog.LogManager.ReconfigExistingLoggers();
            }
            return;
        }

        // Stores the URL in NLog's global diagnostics context under the key LokiUrl, where NLog
        // layouts can read it.
        NLog.GlobalDiagnosticsContext.Set("LokiUrl", lokiUrl);
    }
}
