/*
 * Starts the process as a generic host whose configuration comes from environment variables, the
 * command line and an optional appsettings.json. Later sources override earlier ones, so values in
 * the JSON file win. That configuration is built inside ConfigureAppConfiguration and handed to
 * the static Config fields of both EF contexts and to the Loki logging setup before any service is
 * constructed. ConfigureServices then registers shared singletons, transient trip-report services,
 * the Redis cache wrapped in LayeredCache as ICache, and the hosted services chosen by boolean
 * flags. RunConsoleAsync runs them until the console host is told to stop.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan
{
    internal class Program
    {
        public static async Task Main(string[] args)
        {

            // Raising the pool minimum to 100 worker and 100 I/O threads lets bursts of blocking
            // work start at once instead of waiting for the pool to add threads gradually.
            ThreadPool.SetMinThreads(100, 100);
            // Stays null until the configuration callback below builds it.
            IConfiguration serviceConfig = null;

            // This must be set before Npgsql is first used. It switches Npgsql to its legacy
            // timestamp mapping, under which DateTime values of local or unspecified Kind, such as
            // LocalCache's DateTime.Now, can be written without UTC conversion checks.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

            await new HostBuilder()
                     .ConfigureAppConfiguration((hostingContext, configuration) =>
                     {
                         // SetBasePath makes the relative appsettings.json path resolve against
                         // the current working directory. With reloadOnChange, that file is
                         // reloaded when it changes on disk.
                         configuration.SetBasePath(Directory.GetCurrentDirectory())
                             .AddEnvironmentVariables()
                             .AddCommandLine(args)
                             .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);

                         // Build the serviceConfig before Program is initialized
                         serviceConfig = configuration.Build();

                         // The host runs this callback before ConfigureServices, so serviceConfig,
                         // which the lambdas below capture, is already built when the flags are
                         // read.
                         CoreContext.Config = serviceConfig;
                         CacheCoreContext.Config = serviceConfig;
                         // Runs during configuration so the Loki target is adjusted before any
                         // hosted service starts logging.
                         configureLokiLogging(serviceConfig);
                     })
                     .ConfigureServices((hostContext, services) =>
                     {

                         // AddOptions registers the options infrastructure so IOptions<T> can be
                         // resolved.
                         services.AddOptions();
                         services.AddSingleton<IWebServer, WebServer>();
                         services.AddSingleton<ILoggerFactory, LoggerFactory>();
                         services.AddSingleton<ITMServerFactory, TMServerFactory>();
                         // L2 (Redis) entry cache, wrapped by the per-process in-memory L1 layer.
                         services.AddSingleton<RedisCache>();
                         // RedisCache is registered as its own singleton, so the LayeredCache
                         // factory wraps the same instance that other resolvers of RedisCache get.
                         // Resolving ICache yields the L1 layer, tuned by L1CacheEnabled and
                         // L1CacheTtlSeconds from the same configuration.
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
                         services.AddSingleton<TMShared.IFileIoService, TMShared.FileIoService>();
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
                         services.AddSingleton<ICheckIsGpsJump, CheckIsGpsJump>();
                         services.AddSingleton<TMShared.ITramigoFwFileFactory, TMShared.TramigoFwFileFactory>();
                         services.AddSingleton<INemoGeolocationProvider, NemoGeolocationProvider>();
                         services.AddSingleton<INemoAidService, NemoAidService>();
                         services.AddSingleton<INemoPortSwitchService, NemoPortSwitchService>();
                         // Transient registrations give a new instance on each resolution.
                         // TripReportCheckService can be resolved both through its interface and
                         // as itself, and each resolution creates a separate instance.
                         services.AddTransient<IPublishConnectionStatus, PublishConnectionStatus>();
                         services.AddTransient<ITripReportCheckService, TripReportCheckService>();
                         services.AddTransient<TripReportCheckService, TripReportCheckService>();
                         services.AddTransient<TripReportCheckServiceV2, TripReportCheckServiceV2>();
                         services.AddTransient<ITripReportCheckServiceFactory, TripReportCheckServiceFactory>();

                         // GetValue<bool> returns false for a missing key, so every service stays
                         // off unless its flag is set. This key is spelled "ServiceHttpEnbled" and
                         // must be configured with exactly that spelling.
                         if (serviceConfig.GetValue<bool>("ServiceHttpEnbled"))
                         {
                             // Each AddSingleton<IHostedService, ...> adds another hosted service
                             // rather than replacing the previous one, and the host starts them in
                             // registration order.
                             services.AddSingleton<IHostedService, HttpService>();
                         }

                         if (serviceConfig.GetValue<bool>("ServiceTramigoEnabled"))
                         {
                             services.AddSingleton<IHostedService, TramigoService>();
                         }

                         if (serviceConfig.GetValue<bool>("ServiceObdCTKEnabled"))
                         {
                             services.AddSingleton<IHostedService, ElraTraService>();
                         }

                         if (serviceConfig.GetValue<bool>("ServiceObdQLKEnabled"))
                         {
                             services.AddSingleton<IHostedService, QueclinkService>();
                         }

                         if (serviceConfig.GetValue<bool>("ServiceObdTKSEnabled"))
                         {
                             services.AddSingleton<IHostedService, TKStarService>();
                         }

                         // Split ingress and worker flags default to true, so turning on ElraTra
                         // G0 alone runs both halves in this process.
                         if (serviceConfig.GetValue<bool>("ServiceElraTraG0Enabled"))
                         {
                             // Setting ElraTraG0WorkerEnabled to false while leaving the ingress
                             // flag unset gives an ingress-only process. Setting both to false
                             // registers nothing for this device.
                             if (serviceConfig.GetValue<bool>("ElraTraG0WorkerEnabled", true))
                             {
                                 services.AddSingleton<IHostedService, ElraTraG0WorkerService>();
                             }
                             if (serviceConfig.GetValue<bool>("ElraTraG0IngressEnabled", true))
                             {
                                 services.AddSingleton<IHostedService, ElraTraG0IngressService>();
                             }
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
                             services.AddSingleton<IHostedService, C32Service>();
                         }

                         if (serviceConfig.GetValue<bool>("ServiceFCTTMEnabled"))
                         {
                             // Unlike ElraTra G0, the FCTTM split flags default to false. With
                             // neither set, the single combined FCTTMService runs; with either
                             // set, only the enabled halves run, so FCTTMWorkerEnabled=true alone
                             // registers the worker and no ingress.
                             if (!serviceConfig.GetValue<bool>("FCTTMIngressEnabled", false) && !serviceConfig.GetValue<bool>("FCTTMWorkerEnabled", false))
                             {
                                 services.AddSingleton<IHostedService, FCTTMService>();
                             }
                             else
                             {
                                 if (serviceConfig.GetValue<bool>("FCTTMWorkerEnabled", false))
                                 {
                                     services.AddSingleton<IHostedService, FCTTMWorkerService>();
                                 }
                                 if (serviceConfig.GetValue<bool>("FCTTMIngressEnabled", false))
                                 {
                                     services.AddSingleton<IHostedService, FCTTMIngressService>();
                                 }
                             }
                         }

                         if (serviceConfig.GetValue<bool>("ServiceJimiEnabled"))
                         {
                             services.AddSingleton<IHostedService, JimiService>();
                         }

                         if (serviceConfig.GetValue<bool>("ServiceG900LSEnabled"))
                         {
                             services.AddSingleton<IHostedService, G900LSService>();
                         }

                         // Same defaults as ElraTra G0: both BlackRock halves run unless one is
                         // turned off.
                         if (serviceConfig.GetValue<bool>("ServiceBlackRockEnabled"))
                         {
                             // With both BlackRock flags false, ServiceBlackRockEnabled still
                             // registers no hosted service.
                             if (serviceConfig.GetValue<bool>("BlackRockWorkerEnabled", true))
                             {
                                 services.AddSingleton<IHostedService, BlackRockWorkerService>();
                             }
                             if (serviceConfig.GetValue<bool>("BlackRockIngressEnabled", true))
                             {
                                 services.AddSingleton<IHostedService, BlackRockIngressService>();
                             }
                         }

                         if (serviceConfig.GetValue<bool>("ServiceNemoEnabled"))
                         {
                             // Nemo follows the same choice as FCTTM: the combined NemoService
                             // runs only when neither Nemo split flag is set, and otherwise only
                             // the enabled worker or ingress halves run.
                             if (!serviceConfig.GetValue<bool>("NemoIngressEnabled", false) && !serviceConfig.GetValue<bool>("NemoWorkerEnabled", false))
                             {
                                 services.AddSingleton<IHostedService, NemoService>();
                             }
                             else
                             {
                                 if (serviceConfig.GetValue<bool>("NemoWorkerEnabled", false))
                                 {
                                     services.AddSingleton<IHostedService, NemoWorkerService>();
                                 }
                                 if (serviceConfig.GetValue<bool>("NemoIngressEnabled", false))
                                 {
                                     services.AddSingleton<IHostedService, NemoIngressService>();
                                 }
                             }
                         }
                     })
                     .RunConsoleAsync();
        }

        /// <summary>
        /// Sets the NLog GlobalDiagnosticsContext LokiUrl, or removes the Loki target
        /// when no LokiUrl is configured.
        /// </summary>
        private static void configureLokiLogging(IConfiguration config)
        {
            var nlogConfig = NLog.LogManager.Configuration;
            // No NLog configuration has been loaded, so there is no target to change.
            if (nlogConfig == null) return;

            var lokiUrl = config["LokiUrl"];
            if (string.IsNullOrEmpty(lokiUrl))
            {
                // ReconfigExistingLoggers is needed so that loggers already created stop writing
                // to the removed target.
                if (nlogConfig.FindTargetByName("loki") != null)
                {
                    nlogConfig.RemoveTarget("loki");
                    NLog.LogManager.ReconfigExistingLoggers();
                }
                // With no LokiUrl, the global diagnostics context value is never set.
                return;
            }

            // Target settings that reference the global diagnostics context item LokiUrl pick up
            // this value when they render.
            NLog.GlobalDiagnosticsContext.Set("LokiUrl", lokiUrl);
        }
    }
}
