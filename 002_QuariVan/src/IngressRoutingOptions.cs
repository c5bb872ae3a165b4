using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;

namespace QuariVan
{
    /// <summary>
    /// How a tracker packet is routed when more than one locale's workers listen to it,
    /// read from the IngressRouting configuration section: the targets, the one this
    /// server consumes, and how often device membership is refreshed.
    /// </summary>
    public sealed class IngressRoutingOptions
    {
        private const string SECTION = "IngressRouting";
        private const int DEFAULT_REFRESH_SECONDS = 60;

        /// <summary>
        /// Kept in configured index order, which is the order Resolve returns targets in.
        /// </summary>
        public List<IngressRouteTarget> Targets = new List<IngressRouteTarget>();

        /// <summary>
        /// The target whose queue this gateway instance consumes.
        /// </summary>
        public string LocalTarget;

        public TimeSpan MembershipRefresh;

        /// <summary>
        /// True once any target is configured.
        /// </summary>
        public bool Enabled
        {
            get
            {
                // Only counts targets. Read enforces that LocalTarget is set and valid whenever
                // this is true.
                return Targets.Count > 0;
            }
        }

        /// <param name="config">The singleton application configuration.</param>
        public static IngressRoutingOptions Read(IConfiguration config)
        {
            var options = new IngressRoutingOptions();

            int refreshSeconds;
            // A missing, unparsable, zero or negative value means 60 seconds.
            if (!int.TryParse(config[SECTION + ":MembershipRefreshSeconds"], out refreshSeconds) || refreshSeconds <= 0)
                refreshSeconds = DEFAULT_REFRESH_SECONDS;
            options.MembershipRefresh = TimeSpan.FromSeconds(refreshSeconds);

            // Read by index until a Targets:n entry has no Name.
            for (int i = 0; ; i++)
            {
                string prefix = SECTION + ":Targets:" + i + ":";
                string name = config[prefix + "Name"];
                if (string.IsNullOrWhiteSpace(name))
                    break;

                EIngressRouteMode mode;
                // Case-insensitive. A missing Mode throws too, and Enum.TryParse also accepts
                // plain numbers.
                if (!Enum.TryParse(config[prefix + "Mode"], true, out mode))
                    throw new ArgumentException($"IngressRouting target '{name}' has an unknown Mode '{config[prefix + "Mode"]}'; expected All, DeviceExists or Fallback.");

                // Names should be unique. The factory and router key dictionaries by name, so a
                // later duplicate replaces the earlier one.
                options.Targets.Add(new IngressRouteTarget
                {
                    Name = name.Trim(),
                    Mode = mode,
                    DbConnectionString = buildConnectionString(config, prefix),
                    ApiUrl = trimmedOrNull(config[prefix + "ApiUrl"]),
                    ApiUsername = config[prefix + "ApiUsername"],
                    ApiPassword = config[prefix + "ApiPassword"],
                });
            }

            string localTarget = config[SECTION + ":LocalTarget"];
            options.LocalTarget = string.IsNullOrWhiteSpace(localTarget) ? null : localTarget.Trim();

            // With no targets, routing is off and LocalTarget is never checked.
            if (options.Enabled)
            {
                if (options.LocalTarget == null)
                    throw new ArgumentException("IngressRouting has targets but no LocalTarget; set it to the target this server's workers consume.");
                // The match is exact and case-sensitive against the trimmed target names.
                if (!options.Targets.Exists(t => t.Name == options.LocalTarget))
                    throw new ArgumentException($"IngressRouting LocalTarget '{options.LocalTarget}' is not one of the targets.");
            }

            return options;
        }

        private static string trimmedOrNull(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Null when <paramref name="prefix"/> carries no DbServerName, which is the
        /// supported way to configure a target's membership by
        /// <see cref="QuariVan.TmApiDeviceSource"/> instead.
        /// </summary>
        private static string buildConnectionString(IConfiguration config, string prefix)
        {
            if (string.IsNullOrWhiteSpace(config[prefix + "DbServerName"]))
                return null;
            // Reached only when DbServerName is set. The other Db keys come from the same target
            // prefix.
            return QuariVan.EF.DbConnectionString.Build(config, prefix);
        }
    }

    /// <summary>
    /// One place device packets can go, as configured. <see cref="IngressQueueFactory"/>
    /// creates one queue per target and <see cref="IngressRouter"/> decides which
    /// targets a given packet belongs to.
    /// </summary>
    public sealed class IngressRouteTarget
    {
        /// <summary>
        /// Also used as the broker queue-name suffix and as the router's membership key.
        /// </summary>
        public string Name;
        public EIngressRouteMode Mode;

        /// <summary>
        /// The tm database membership is read from when <see cref="ApiUrl"/> is not set.
        /// Null when the db is not configured for routing.
        /// </summary>
        public string DbConnectionString;

        public string ApiUrl;
        public string ApiUsername;
        public string ApiPassword;

        /// <summary>
        /// True when the target configured somewhere to read membership from. A target
        /// with no source is not an error at configuration time, because a test may
        /// inject one; the production factory checks this before creating a membership.
        /// </summary>
        public bool HasMembershipSource
        {
            get
            {
                // A blank ApiUrl and a missing DbServerName are both stored as null, so an empty
                // check is enough here.
                return !string.IsNullOrEmpty(ApiUrl) || !string.IsNullOrEmpty(DbConnectionString);
            }
        }
    }
}
