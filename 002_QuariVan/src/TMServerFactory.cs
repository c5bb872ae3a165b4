/*
 * Builds one listening server per device service, with the overload picked by the type of the
 * service passed in; that argument's value is never read. Each overload reads the listen address
 * and port from configuration keys formed as "ListenIP" plus a name and "ListenPort" plus the same
 * name. It hands connection options for that name to the server constructor. Only the Tramigo
 * overload builds a TramigoServer; all others build a plain TMServer, and only the FCTTM overloads
 * supply a nonzero default idle timeout.
 */
using Microsoft.Extensions.Configuration;

namespace QuariVan
{
    public class TMServerFactory : ITMServerFactory
    {
        /// <summary>
        /// Default idle timeout in seconds for FCTTM, where 600 s is 10 minutes; both FCTTM
        /// overloads pass it as the fallback handed to TcpConnectionOptions.FromConfig.
        /// </summary>
        internal const int FCTTM_IDLE_TIMEOUT_SECONDS = 600;     // 10 minutes

        // Idle-close timeouts are opt-in per protocol: defaultIdleTimeoutSeconds is 0 (disabled)
        // unless a protocol passes its own value.
        internal static TcpConnectionOptions options(IConfiguration configuration, string name, int defaultIdleTimeoutSeconds = 0)
        {
            // Passes the protocol name and fallback straight through; every overload calls this
            // with the same name it uses for its listen keys, so address, port and options stay
            // grouped per protocol.
            return TcpConnectionOptions.FromConfig(configuration, name, defaultIdleTimeoutSeconds);
        }

        public ITMServer getServer(IConfiguration configuration, TramigoIngressService caller)
        {
            var ip = configuration["ListenIPTramigo"];
            // Convert.ToInt32 turns a missing key (null) into port 0 and throws FormatException on
            // non-numeric text. The IP string is parsed by IPAddress.Parse inside the server
            // constructor, so a bad or missing address fails there.
            var port = System.Convert.ToInt32(configuration["ListenPortTramigo"]);
            // The Tramigo overload is the only one returning a TramigoServer instead of a
            // TMServer.
            return new TramigoServer(ip, port, options(configuration, "Tramigo"));
        }
        public ITMServer getServer(IConfiguration configuration, ElraTraService caller)
        {
            var ip = configuration["ListenIPObdCTK"];
            var port = System.Convert.ToInt32(configuration["ListenPortObdCTK"]);
            // Here the service type and the configuration name differ: ElraTraService reads the
            // ObdCTK keys.
            return new TMServer(ip, port, options(configuration, "ObdCTK"));
        }
        public ITMServer getServer(IConfiguration configuration, ElraTraG0IngressService caller)
        {
            var ip = configuration["ListenIPElraTraG0"];
            var port = System.Convert.ToInt32(configuration["ListenPortElraTraG0"]);
            return new TMServer(ip, port, options(configuration, "ElraTraG0"));
        }
        public ITMServer getServer(IConfiguration configuration, QueclinkIngressService caller)
        {
            var ip = configuration["ListenIPObdQLK"];
            var port = System.Convert.ToInt32(configuration["ListenPortObdQLK"]);
            return new TMServer(ip, port, options(configuration, "ObdQLK"));
        }
        public ITMServer getServer(IConfiguration configuration, TKStarService caller)
        {
            var ip = configuration["ListenIPObdTKS"];
            var port = System.Convert.ToInt32(configuration["ListenPortObdTKS"]);
            return new TMServer(ip, port, options(configuration, "ObdTKS"));
        }
        public ITMServer getServer(IConfiguration configuration, G501Service caller)
        {
            var ip = configuration["ListenIPG501"];
            var port = System.Convert.ToInt32(configuration["ListenPortG501"]);
            return new TMServer(ip, port, options(configuration, "G501"));
        }
        public ITMServer getServer(IConfiguration configuration, G500MService caller)
        {
            var ip = configuration["ListenIPG500M"];
            var port = System.Convert.ToInt32(configuration["ListenPortG500M"]);
            return new TMServer(ip, port, options(configuration, "G500M"));
        }
        public ITMServer getServer(IConfiguration configuration, C32IngressService caller)
        {
            var ip = configuration["ListenIPC32"];
            var port = System.Convert.ToInt32(configuration["ListenPortC32"]);
            return new TMServer(ip, port, options(configuration, "C32"));
        }
        public ITMServer getServer(IConfiguration configuration, FCTTMIngressService caller)
        {
            var ip = configuration["ListenIPFCTTM"];
            var port = System.Convert.ToInt32(configuration["ListenPortFCTTM"]);
            // FCTTM passes FCTTM_IDLE_TIMEOUT_SECONDS, so its connections get 600 s as the
            // idle-timeout fallback while every other protocol falls back to 0.
            return new TMServer(ip, port, options(configuration, "FCTTM", FCTTM_IDLE_TIMEOUT_SECONDS));
        }
        public ITMServer getServer(IConfiguration configuration, JimiIngressService called)
        {
            var ip = configuration["ListenIPJimi"];
            var port = System.Convert.ToInt32(configuration["ListenPortJimi"]);
            return new TMServer(ip, port, options(configuration, "Jimi"));
        }
        public ITMServer getServer(IConfiguration configuration, G900LSService called)
        {
            var ip = configuration["ListenIPG900LS"];
            var port = System.Convert.ToInt32(configuration["ListenPortG900LS"]);
            return new TMServer(ip, port, options(configuration, "G900LS"));
        }
        public ITMServer getServer(IConfiguration configuration, BlackRockIngressService caller)
        {
            var ip = configuration["ListenIPBlackRock"];
            var port = System.Convert.ToInt32(configuration["ListenPortBlackRock"]);
            return new TMServer(ip, port, options(configuration, "BlackRock"));
        }
        public ITMServer getServer(IConfiguration configuration, NemoIngressService caller)
        {
            var ip = configuration["ListenIPNemo"];
            var port = System.Convert.ToInt32(configuration["ListenPortNemo"]);
            return new TMServer(ip, port, options(configuration, "Nemo"));
        }

        // The older combined services listen on the same keys as their split ingress services.
        public ITMServer getServer(IConfiguration configuration, QueclinkService caller) => server(configuration, "ObdQLK");
        /// <summary>
        /// These expression-bodied forms route through server(), reading the same C32 keys as the
        /// C32IngressService overload.
        /// </summary>
        public ITMServer getServer(IConfiguration configuration, C32Service caller) => server(configuration, "C32");
        /// <summary>
        /// Keeps the FCTTM fallback timeout so both FCTTM services behave alike.
        /// </summary>
        public ITMServer getServer(IConfiguration configuration, FCTTMService caller) => server(configuration, "FCTTM", FCTTM_IDLE_TIMEOUT_SECONDS);
        public ITMServer getServer(IConfiguration configuration, JimiService caller) => server(configuration, "Jimi");
        public ITMServer getServer(IConfiguration configuration, BlackRockService caller) => server(configuration, "BlackRock");
        public ITMServer getServer(IConfiguration configuration, NemoService caller) => server(configuration, "Nemo");
        public ITMServer getServer(IConfiguration configuration, ElraTraG0Service caller) => server(configuration, "ElraTraG0");

        /// <summary>
        /// Builds the key names by concatenation: the name "Nemo" gives "ListenIPNemo" and
        /// "ListenPortNemo", the same keys NemoIngressService reads explicitly. It always returns a
        /// plain TMServer.
        /// </summary>
        private static ITMServer server(IConfiguration configuration, string name, int defaultIdleTimeoutSeconds = 0)
        {
            return new TMServer(configuration["ListenIP" + name], System.Convert.ToInt32(configuration["ListenPort" + name]), options(configuration, name, defaultIdleTimeoutSeconds));
        }
    }
}
