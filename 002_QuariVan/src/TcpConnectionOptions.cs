using Microsoft.Extensions.Configuration;

namespace QuariVan
{
    /// <summary>
    /// Socket health options for accepted connections: TCP keepalive and the
    /// idle read timeout.
    /// </summary>
    public class TcpConnectionOptions
    {
        public const string CONFIG_KEEPALIVE_SECONDS = "TcpKeepAliveSeconds";
        public const string CONFIG_IDLE_TIMEOUT_PREFIX = "IdleTimeoutSeconds";

        /// <summary>
        /// TCP keepalive idle time (seconds before first probe); 0 disables keepalive.
        /// Only this value is read from the TcpKeepAliveSeconds config value; the
        /// probe interval and probe count keep their defaults.
        /// </summary>
        public int KeepAliveIdleSeconds { get; set; } = 900;
        /// <summary>
        /// Interval and retry count are never read from configuration. With the defaults, a dead
        /// peer is found roughly 900 + 30 × 4 = 1020 seconds after it goes silent.
        /// </summary>
        public int KeepAliveIntervalSeconds { get; set; } = 30;
        public int KeepAliveRetryCount { get; set; } = 4;

        /// <summary>
        /// Max seconds a client may sit without sending a byte; 0 disables the
        /// read deadline.
        /// </summary>
        public int IdleTimeoutSeconds { get; set; }

        public static TcpConnectionOptions FromConfig(IConfiguration config, string name, int defaultIdleTimeoutSeconds = 0)
        {
            TcpConnectionOptions options = new TcpConnectionOptions();
            options.KeepAliveIdleSeconds = readInt(config, CONFIG_KEEPALIVE_SECONDS, options.KeepAliveIdleSeconds);
            // The idle timeout is set per listener: name "Queclink" reads key
            // "IdleTimeoutSecondsQueclink". Keepalive uses one shared key.
            options.IdleTimeoutSeconds = readInt(config, CONFIG_IDLE_TIMEOUT_PREFIX + name, defaultIdleTimeoutSeconds);
            return options;
        }

        private static int readInt(IConfiguration config, string key, int defaultValue)
        {
            int value;
            // Missing, non-numeric or negative values, and a null config, fall back to the
            // default. A value of 0 is kept.
            if (!int.TryParse(config != null ? config[key] : null, out value) || value < 0)
                return defaultValue;
            return value;
        }
    }
}
