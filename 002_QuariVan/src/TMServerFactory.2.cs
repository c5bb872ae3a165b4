/*
 * Builds the listening server for each ingress service, choosing the overload by the static type
 * of the caller argument, which is otherwise unused. Every overload reads an IP string and a port
 * from its own pair of configuration keys and passes them to a server constructor. Only the
 * Tramigo overload returns a TramigoServer; all others return a plain TMServer.
 */
using Microsoft.Extensions.Configuration;
using System;

namespace QuariVan
{
    public class TMServerFactory : ITMServerFactory
    {

        public ITMServer getServer(IConfiguration configuration, TramigoService caller)
        {
            String networkIP = configuration["ListenIPTramigo"];
            // Convert.ToInt32 returns 0 for a missing key and throws FormatException for
            // non-numeric text; no range check is done here.
            int networkPort = Convert.ToInt32(configuration["ListenPortTramigo"]);

            // Tramigo connections get TramigoServer rather than TMServer, making this the one
            // overload whose result type differs.
            return new TramigoServer(networkIP, networkPort);
        }

        public ITMServer getServer(IConfiguration configuration, ElraTraService caller)
        {
            // For the TMServer overloads, a missing IP key yields null, and IPAddress.Parse in the
            // constructor then throws ArgumentNullException.
            String networkIP = configuration["ListenIPObdCTK"];
            int networkPort = Convert.ToInt32(configuration["ListenPortObdCTK"]);

            return new TMServer(networkIP, networkPort);
        }

        public ITMServer getServer(IConfiguration configuration, ElraTraG0IngressService caller)
        {
            String networkIP = configuration["ListenIPElraTraG0"];
            int networkPort = Convert.ToInt32(configuration["ListenPortElraTraG0"]);

            return new TMServer(networkIP, networkPort);
        }

        public ITMServer getServer(IConfiguration configuration, QueclinkService caller)
        {
            String networkIP = configuration["ListenIPObdQLK"];
            int networkPort = Convert.ToInt32(configuration["ListenPortObdQLK"]);

            return new TMServer(networkIP, networkPort);
        }

        public ITMServer getServer(IConfiguration configuration, TKStarService caller)
        {
            string networkIP = configuration["ListenIPObdTKS"];
            int networkPort = Convert.ToInt32(configuration["ListenPortObdTKS"]);

            return new TMServer(networkIP, networkPort);
        }

        public ITMServer getServer(IConfiguration configuration, G501Service caller)
        {
            String networkIP = configuration["ListenIPG501"];
            int networkPort = Convert.ToInt32(configuration["ListenPortG501"]);

            return new TMServer(networkIP, networkPort);
        }

        public ITMServer getServer(IConfiguration configuration, G500MService caller)
        {
            String networkIP = configuration["ListenIPG500M"];
            int networkPort = Convert.ToInt32(configuration["ListenPortG500M"]);

            return new TMServer(networkIP, networkPort);
        }

        public ITMServer getServer(IConfiguration configuration, C32Service caller)
        {
            String networkIP = configuration["ListenIPC32"];
            int networkPort = Convert.ToInt32(configuration["ListenPortC32"]);

            return new TMServer(networkIP, networkPort);
        }

        public ITMServer getServer(IConfiguration configuration, FCTTMService caller)
        {
            String networkIP = configuration["ListenIPFCTTM"];
            int networkPort = Convert.ToInt32(configuration["ListenPortFCTTM"]);

            return new TMServer(networkIP, networkPort);
        }

        /// <summary>
        /// The parameter name differs from the other overloads, but as elsewhere only its type
        /// matters.
        /// </summary>
        public ITMServer getServer(IConfiguration configuration, JimiService called)
        {
            String networkIP = configuration["ListenIPJimi"];
            int networkPort = Convert.ToInt32(configuration["ListenPortJimi"]);

            return new TMServer(networkIP, networkPort);
        }

        public ITMServer getServer(IConfiguration configuration, G900LSService called)
        {
            String networkIP = configuration["ListenIPG900LS"];
            int networkPort = Convert.ToInt32(configuration["ListenPortG900LS"]);

            return new TMServer(networkIP, networkPort);
        }

        public ITMServer getServer(IConfiguration configuration, BlackRockIngressService caller)
        {
            String networkIP = configuration["ListenIPBlackRock"];
            int networkPort = Convert.ToInt32(configuration["ListenPortBlackRock"]);

            return new TMServer(networkIP, networkPort);
        }

        /// <summary>
        /// Overloads are resolved at compile time, so a caller whose static type matches none of
        /// them does not compile. A new service needs its own overload with its own key pair.
        /// </summary>
        public ITMServer getServer(IConfiguration configuration, NemoService caller)
        {
            String networkIP = configuration["ListenIPNemo"];
            int networkPort = Convert.ToInt32(configuration["ListenPortNemo"]);

            return new TMServer(networkIP, networkPort);
        }
    }
}
