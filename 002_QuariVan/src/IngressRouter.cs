using System;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace QuariVan
{
    /// <summary>
    /// Decides which locale(s) an incoming tracker packet belongs to, by looking at the
    /// device's IMEI against each locale's <see cref="DeviceMembership"/>.
    /// </summary>
    public sealed class IngressRouter : IDisposable
    {
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly IngressRoutingOptions _options;
        private readonly Dictionary<string, DeviceMembership> _memberships = new Dictionary<string, DeviceMembership>();
        private readonly object _startLock = new object();
        private bool _started;
        /// <summary>
        /// Listener name whose packets carry short IMEIs. The factory compares the listener name
        /// against this.
        /// </summary>
        public const string SHORT_IMEI_QUEUE_NAME = "Tramigo";

        public IngressRouter(IngressRoutingOptions options, Func<IngressRouteTarget, DeviceMembership> createMembership = null)
        {
            _options = options;
            bool useDefaultFactory = createMembership == null;
            if (useDefaultFactory)
                createMembership = createFromSettings;

            foreach (IngressRouteTarget target in options.Targets)
            {
                // Only DeviceExists targets get a membership. All and Fallback targets never look
                // up devices.
                if (target.Mode != EIngressRouteMode.DeviceExists)
                    continue;
                // A test may inject a source for a target that configures none.
                if (useDefaultFactory && !target.HasMembershipSource)
                    continue;
                _memberships[target.Name] = createMembership(target);
            }
        }

        public IngressRoutingOptions Options { get { return _options; } }

        /// <summary>
        /// Starts loading and refreshing membership. Only the first call does anything.
        /// </summary>
        public void EnsureMembershipStarted()
        {
            lock (_startLock)
            {
                if (_started)
                    return;
                // The flag is set under the lock and the start happens outside it. A second
                // concurrent caller can return before any load has begun.
                _started = true;
            }
            foreach (KeyValuePair<string, DeviceMembership> entry in _memberships)
            {
                // The first load runs asynchronously. Until it finishes, nothing matches and
                // packets go to Fallback targets.
                entry.Value.Start(_options.MembershipRefresh);
            }

            foreach (IngressRouteTarget target in _options.Targets)
            {
                // Logged rather than thrown: such a target simply never receives a packet.
                if (target.Mode == EIngressRouteMode.DeviceExists && !_memberships.ContainsKey(target.Name))
                    _logger.Error($"Ingress routing: target {target.Name} is DeviceExists but has no Db* or Api* settings, so no packet will be routed to it.");
            }
        }

        /// <summary>
        /// ApiUrl wins over Db* when both are present.
        /// </summary>
        private static DeviceMembership createFromSettings(IngressRouteTarget target)
        {
            if (!string.IsNullOrEmpty(target.ApiUrl))
            {
                return DeviceMembership.FromApi(target.Name, new TmApiDeviceSource(target.ApiUrl, target.ApiUsername, target.ApiPassword));
            }
            return DeviceMembership.FromDatabase(target.Name, target.DbConnectionString);
        }

        /// <summary>
        /// Every locale that should be fed this packet, in configured order.
        ///
        /// <see cref="EIngressRouteMode.All"/> targets are always included. A positive
        /// membership match wins, and only falls through to
        /// <see cref="EIngressRouteMode.Fallback"/> targets when nothing matched.
        /// </summary>
        public List<string> Resolve(string imei, bool shortImei = false)
        {
            var resolved = new List<string>();
            bool anyPositive = false;
            foreach (IngressRouteTarget target in _options.Targets)
            {
                switch (target.Mode)
                {
                    case EIngressRouteMode.All:
                        resolved.Add(target.Name);
                        break;

                    case EIngressRouteMode.DeviceExists:
                        DeviceMembership membership;
                        if (!_memberships.TryGetValue(target.Name, out membership))
                            break;
                        if (shortImei ? membership.ContainsShortImei(imei) : membership.Contains(imei))
                        {
                            resolved.Add(target.Name);
                            anyPositive = true;
                        }
                        break;
                }
            }
            if (!anyPositive)
            {
                foreach (IngressRouteTarget target in _options.Targets)
                {
                    if (target.Mode == EIngressRouteMode.Fallback)
                        resolved.Add(target.Name);
                }
            }
            return resolved;
        }

        /// <summary>
        /// 8 digits and nothing else: the short IMEI form.
        /// </summary>
        public static bool IsShortImei(string imei)
        {
            // char.IsDigit also accepts non-ASCII Unicode digits. "12345678" is true and a
            // 15-digit IMEI is false.
            return imei != null && imei.Length == 8 && imei.All(char.IsDigit);
        }

        public void Dispose()
        {
            // The router owns its memberships and disposes their timers and sources.
            foreach (DeviceMembership membership in _memberships.Values)
                membership.Dispose();
        }
    }
}
