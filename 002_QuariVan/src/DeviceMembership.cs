using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using NLog;
using QuariVan.EF;

namespace QuariVan
{
    /// <summary>
    /// An in-memory set of the IMEIs enabled on one TM database, used to route an
    /// ingress packet to the server that owns its device.
    ///
    /// Reads are served from a <c>Snapshot</c> held in a field and swapped by a single
    /// reference assignment, so the port-listener thread never takes a lock and never
    /// sees a half-built set. A refresh that fails (db/api down) deliberately keeps the
    /// previous snapshot instead of emptying it, otherwise one outage would make every
    /// packet look like an unknown device and get dropped.
    ///
    /// Holds no database connection between refreshes, it builds a short-lived
    /// CoreContext per load.
    /// </summary>
    public sealed class DeviceMembership : IDisposable
    {
        private sealed class Snapshot
        {
            public readonly HashSet<string> Imeis;
            public readonly HashSet<string> ShortImeis;

            public Snapshot(HashSet<string> imeis)
            {
                Imeis = imeis;
                // Short forms are computed once per snapshot, so a lookup formats only the
                // incoming IMEI.
                ShortImeis = new HashSet<string>(imeis.Select(toShortImei), StringComparer.Ordinal);
            }
        }

        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly string _targetName;
        private readonly Func<IEnumerable<string>> _load;
        private readonly IDisposable _source;
        private Timer _timer;
        private int _loading;
        private int _loadCount;
        /// <summary>
        /// Volatile, so reader threads see a newly swapped snapshot. Until the first load every
        /// lookup is false, and LoadCount stays 0 during that time.
        /// </summary>
        private volatile Snapshot _snapshot = new Snapshot(new HashSet<string>(StringComparer.Ordinal));

        public DeviceMembership(string targetName, Func<IEnumerable<string>> load, IDisposable source = null)
        {
            _targetName = targetName;
            _load = load;
            _source = source;
        }

        public static DeviceMembership FromDatabase(string targetName, string connectionString)
        {
            return new DeviceMembership(targetName, () =>
            {
                using (var core = new CoreContext(connectionString))
                {
                    // A null Enabled counts as enabled. No tracking is needed because the context
                    // is discarded right after the query.
                    return core.Devices.Where(d => d.Enabled == null || d.Enabled.Value)
                               .Select(d => d.IMEI)
                               .AsNoTracking()
                               .ToList();
                }
            });
        }

        public static DeviceMembership FromApi(string targetName, TmApiDeviceSource source)
        {
            return new DeviceMembership(targetName, source.LoadImeis, source);
        }

        /// <summary>How many refreshes have completed. 0 == no snapshot has loaded yet.</summary>
        public int LoadCount
        {
            get
            {
                return Volatile.Read(ref _loadCount);
            }
        }

        public bool Contains(string imei)
        {
            // Only surrounding whitespace is trimmed. The comparison is ordinal, so it is
            // case-sensitive.
            return imei != null && _snapshot.Imeis.Contains(imei.Trim());
        }

        /// <summary>
        /// True if the short IMEI form of <paramref name="shortImei"/> is enabled here.
        /// Both sides are compared after <see cref="Helper.getFormattedImei"/> formatting.
        /// </summary>
        public bool ContainsShortImei(string shortImei)
        {
            return shortImei != null && _snapshot.ShortImeis.Contains(toShortImei(shortImei.Trim()));
        }

        private static string toShortImei(string imei)
        {
            return Helper.getFormattedImei(imei, EDeviceType.FMB920);
        }

        /// <summary>
        /// Loads the set now and then every <paramref name="refreshInterval"/>, on a
        /// background timer that lives until <see cref="Dispose"/>.
        /// </summary>
        public void Start(TimeSpan refreshInterval)
        {
            // A due time of zero runs the first load right away on a pool thread, not before Start
            // returns.
            _timer = new Timer(_ => Refresh(), null, TimeSpan.Zero, refreshInterval);
        }

        /// <summary>Synchronous so tests can drive it without the timer. Skips, rather than
        /// queues, a call that arrives while another refresh is still running.</summary>
        public void Refresh()
        {
            // Exchange returns the previous value, and 1 means another refresh currently holds the
            // flag.
            if (Interlocked.Exchange(ref _loading, 1) == 1)
                return;
            try
            {
                var imeis = new HashSet<string>(StringComparer.Ordinal);
                // The whole result is read before the swap. An exception partway through leaves
                // the old snapshot in place.
                foreach (string imei in _load())
                {
                    if (!string.IsNullOrWhiteSpace(imei))
                        imeis.Add(imei.Trim());
                }
                // A load that succeeds but returns nothing still replaces the snapshot with an
                // empty set. Only a thrown load keeps the old one.
                _snapshot = new Snapshot(imeis);
                Interlocked.Increment(ref _loadCount);
                _logger.Info($"Ingress routing: loaded {imeis.Count} device(s) for target {_targetName}");
            }
            catch (Exception ex)
            {
                _logger.Error($"Ingress routing: failed to load devices for target {_targetName}, keeping the previous {_snapshot.Imeis.Count}: {ex.Message}");
            }
            finally
            {
                // Reset in finally so a failed load does not block later refreshes.
                Interlocked.Exchange(ref _loading, 0);
            }
        }

        public void Dispose()
        {
            _timer?.Dispose();
            // Only FromApi passes a source, so for a database membership only the timer is
            // disposed.
            _source?.Dispose();
        }
    }
}
