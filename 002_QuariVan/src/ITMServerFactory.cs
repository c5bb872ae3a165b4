/*
 * Declares one getServer overload for each ingress and service class. Each overload gets the whole
 * configuration and returns the server that class listens with. The compiler picks the overload
 * from the caller's static type.
 */
using Microsoft.Extensions.Configuration;

namespace QuariVan
{
    /// <summary>
    /// Builds the listener of each ingress service; the caller's type picks the listen keys.
    /// </summary>
    public interface ITMServerFactory
    {
        /// <summary>
        /// No overload takes a base type or object, so a service must pass itself typed as its own
        /// class, or the call won't compile.
        /// </summary>
        ITMServer getServer(IConfiguration configuration, TramigoIngressService caller);
        ITMServer getServer(IConfiguration configuration, ElraTraService caller);
        ITMServer getServer(IConfiguration configuration, ElraTraG0IngressService caller);
        ITMServer getServer(IConfiguration configuration, QueclinkIngressService caller);
        ITMServer getServer(IConfiguration configuration, TKStarService caller);
        ITMServer getServer(IConfiguration configuration, G501Service caller);
        ITMServer getServer(IConfiguration configuration, G500MService caller);
        ITMServer getServer(IConfiguration configuration, C32IngressService caller);
        ITMServer getServer(IConfiguration configuration, FCTTMIngressService caller);
        ITMServer getServer(IConfiguration configuration, JimiIngressService caller);
        ITMServer getServer(IConfiguration configuration, G900LSService caller);
        ITMServer getServer(IConfiguration configuration, BlackRockIngressService caller);
        ITMServer getServer(IConfiguration configuration, NemoIngressService caller);
        /// <summary>
        /// The Service and IngressService classes of one family are separate types with separate
        /// overloads, such as QueclinkService here and QueclinkIngressService above.
        /// </summary>
        ITMServer getServer(IConfiguration configuration, QueclinkService caller);
        ITMServer getServer(IConfiguration configuration, C32Service caller);
        ITMServer getServer(IConfiguration configuration, FCTTMService caller);
        ITMServer getServer(IConfiguration configuration, JimiService caller);
        ITMServer getServer(IConfiguration configuration, BlackRockService caller);
        ITMServer getServer(IConfiguration configuration, NemoService caller);
        ITMServer getServer(IConfiguration configuration, ElraTraG0Service caller);
    }
}
