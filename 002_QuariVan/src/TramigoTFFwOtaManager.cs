using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using NLog;

namespace QuariVan
{
    /*
    Co-exists with other FW OTA Managers inside quarivan
    Keeps track of which device gets in in FW OTA mode with which TMClient

    A WELDAZO FW OTA manager handles more than one XFWOTADeviceFileSender sessions [TAG:FWOTA_MANAGER_HANDLE_MORE_THAN_ONE]
    */
    public class TramigoTFFwOtaManager : ITramigoFwOtaManager
    {
        // _[X]RemoteEndpointFwFileSender keeps track of which of these X File Senders are in progress of FW OTA funtionality  per remote endpoint or deviceIdentifier
        private ConcurrentDictionary<string, IFWOTADeviceFileSender> _remoteEndpointFwFileSender = new ConcurrentDictionary<string, IFWOTADeviceFileSender>();
        /// <summary>
        /// Keyed by device identifier. An entry is replaced only once its sender is inactive, so a
        /// device stays bound to the TMClient that first started its transfer.
        /// </summary>
        private ConcurrentDictionary<string, IFWOTADeviceFileSender> _deviceIdentifierFwFileSender = new ConcurrentDictionary<string, IFWOTADeviceFileSender>();

        private ILoggerFactory _loggerFactory;
        private ITramigoFwFile _pelvotraTfFwFile;
        private ITramigoFwFile _pelvotraT25FwFile;
        private IFileIoService _fileIoService;
        private IConfiguration _config;
        private NLog.ILogger _logger;

        /// <summary>
        /// Sender with no activity for more than 120 minutes counts as inactive, whatever its
        /// status.
        /// </summary>
        private const int MINUTES_SENDER_CONSIDER_INACTIVE = 120;

        public TramigoTFFwOtaManager(IConfiguration config, IFileIoService fileIoService, ILoggerFactory loggerFactory, ITramigoFwFileFactory pelvotraFwFileFactory)
        {
            _config = config;
            _fileIoService = fileIoService;
            _loggerFactory = loggerFactory;
            _logger = _loggerFactory.getLogger(this);

            // Each image is loaded once, at construction. A missing key, empty path or absent file
            // leaves that model's file null, and StartFwOta then logs an error and starts nothing
            // for that model.
            string fwFileFCTTMPath = _config["FwFileFCTTM"];
            if (!string.IsNullOrEmpty(fwFileFCTTMPath) && _fileIoService.Exists(fwFileFCTTMPath))
            {
                _pelvotraTfFwFile = pelvotraFwFileFactory.Make(fwFileFCTTMPath, EDeviceType.TramigoFCT);
            }
            string fwFileT25Path = _config["FwFileT25"];
            if (!string.IsNullOrEmpty(fwFileT25Path) && _fileIoService.Exists(fwFileT25Path))
            {
                _pelvotraT25FwFile = pelvotraFwFileFactory.Make(fwFileT25Path, EDeviceType.TM710);
            }
        }

        // Remote Endpoint is in FW Ota mode if there's an active sender
        public bool CheckRemoteEndpointIsFwOtaMode(string remoteEndpoint)
        {
            // A null sender means this endpoint never started a transfer in this manager.
            IFWOTADeviceFileSender sender = getSenderForRemoteEndpoint(remoteEndpoint);

            if (sender == null)
            {
                return false;
            }

            // Last checck - if sender is inactive remote endpoint is not in Fw Ota mode anymore
            if (isSenderInactive(sender))
            {
                return false;
            }

            // Only pre-start and running states count as update mode. The inactivity check has
            // already returned false for Error, Finished and Disconnected.
            return sender.Status == DeviceFwOtaStatus.NotStarted || sender.Status == DeviceFwOtaStatus.Start || sender.Status == DeviceFwOtaStatus.OnGoing;
        }

         // Device identifier is in FW Ota mode if there's an active sender
        public bool CheckDeviceIdentifierIsFwOtaMode(string deviceIdentifier)
        {
            IFWOTADeviceFileSender sender = getSenderForDeviceIdentifier(deviceIdentifier);

            if (sender == null)
            {
                return false;
            }

            // Last checck - if sender is inactive device identifier is not in Fw Ota mode anymore
            if (isSenderInactive(sender))
            {
                return false;
            }

            // Same rule as the endpoint check, applied to the identifier map.
            return sender.Status == DeviceFwOtaStatus.NotStarted || sender.Status == DeviceFwOtaStatus.Start || sender.Status == DeviceFwOtaStatus.OnGoing;
        }

        // Start or manage the transfer to a pelvotra device
        // Does not detects backlogs. It relies on clients going to FW OTA mode only if there's no backlog
        public void StartFwOta(ITMClient tmClient, string deviceIdentifier, EDeviceType deviceType)
        {
            string remoteEndpoint = tmClient.RemoteEndPoint;
            IFWOTADeviceFileSender fileSender = getOrMakeSenderForDeviceIdentifier(tmClient, deviceIdentifier, deviceType);

            if (fileSender == null)
            {
                return;
            }

            // Maps the endpoint before starting, so packet indexes arriving through SetIndex can
            // reach this sender as soon as it sends.
            addOrUpdateSenderforRemoteEndpoint(remoteEndpoint, fileSender);

            startSender(fileSender);
        }

        // This is called whenever packet index is received. 
        public void SetIndex(string remoteEndpoint, int index)
        {
            IFWOTADeviceFileSender sender =  getSenderForRemoteEndpoint(remoteEndpoint);

            if (sender == null)
            {
                return;
            }

            // Index is dropped when the endpoint has no sender. It is stored even on an inactive
            // sender.
            sender.Index = index;
        }

        private IFWOTADeviceFileSender getOrMakeSenderForDeviceIdentifier(ITMClient tmClient, string deviceIdentifier, EDeviceType deviceType)
        {
            ITramigoFwFile pelvotraFwFile = getPelvotraFwFileForDeviceType(deviceType);

            if (pelvotraFwFile == null)
            {
                _logger.Error("No Pelvotra Fw File for " + deviceType.ToString());
                return null;
            }
            
            IFWOTADeviceFileSender sender;

            if (_deviceIdentifierFwFileSender.TryGetValue(deviceIdentifier, out sender))
            {
                // If sender is inactive remote endpoint is not in Fw Ota mode anymore. Should not really get here - should have been discarded by CheckRemoteEndpointIsFwOtaMode
                if (isSenderInactive(sender))
                {
                    // Replaces a finished, failed, disconnected or stale sender with a fresh one
                    // on the current TMClient. The new sender then passes the NotStarted check in
                    // startSender.
                    sender = new FCTTMFWOTADeviceFileSender(tmClient, pelvotraFwFile, _loggerFactory, deviceIdentifier);

                    _deviceIdentifierFwFileSender[deviceIdentifier] = sender;
                }
                //else device identifier remains sticked to it's current endpoint - TMClient
            }
            else
            {
                // Lookup and add are separate steps. If two calls race for the same identifier,
                // TryAdd keeps the first entry, but this call still returns its own sender.
                sender = new FCTTMFWOTADeviceFileSender(tmClient, pelvotraFwFile, _loggerFactory, deviceIdentifier);

                _deviceIdentifierFwFileSender.TryAdd(deviceIdentifier, sender);
            }
            return sender;
        }

        private void addOrUpdateSenderforRemoteEndpoint(string remoteEndpoint, IFWOTADeviceFileSender sender)
        {
            IFWOTADeviceFileSender currentSender;

            if (_remoteEndpointFwFileSender.TryGetValue(remoteEndpoint, out currentSender))
            {
                // A different sender replaces the endpoint entry, whether for another device or a
                // new sender for the same device, so SetIndex and the endpoint check use the new one.
                if (currentSender != sender)
                {   // This happens if making new sender
                    _remoteEndpointFwFileSender[remoteEndpoint] = sender;
                }
            }
            else
            {
                _remoteEndpointFwFileSender.TryAdd(remoteEndpoint, sender);
            }
        }
        
        private IFWOTADeviceFileSender getSenderForRemoteEndpoint(string remoteEndpoint)
        {
            IFWOTADeviceFileSender sender;

            if (_remoteEndpointFwFileSender.TryGetValue(remoteEndpoint, out sender))
            {
                return sender;
            }

            return null;
        }

        private IFWOTADeviceFileSender getSenderForDeviceIdentifier(string deviceIdentifier)
        {
            IFWOTADeviceFileSender sender;

            if (_deviceIdentifierFwFileSender.TryGetValue(deviceIdentifier, out sender))
            {
                return sender;
            }

            return null;
        }

        private ITramigoFwFile getPelvotraFwFileForDeviceType(EDeviceType deviceType)
        {
            if (deviceType == EDeviceType.TramigoFCT)
            {
                return _pelvotraTfFwFile;
            }
            else if (deviceType == EDeviceType.TM710)
            {
                return this._pelvotraT25FwFile;
            }

            return null;
        }

        // Sender can become out of date since it keeps the record of the fw ota mode status
        private bool isSenderInactive(IFWOTADeviceFileSender sender)
        {
            DateTime utcTimeNow = DateTime.UtcNow;
            DateTime lastActivityTime = sender.LastActivityTimestamp;

            // Computed in UTC, so LastActivityTimestamp is compared as UTC. For example, a sender
            // last active 121 minutes ago is inactive.
            TimeSpan timeSinceLastActivity = (utcTimeNow - lastActivityTime);

            // whatever the case status reported on these means it's game over. Gateway is done, even if App isn't
            if (sender.Status == DeviceFwOtaStatus.Error
                || sender.Status == DeviceFwOtaStatus.Finished
                || sender.Status == DeviceFwOtaStatus.Disconnected)
            {
                return true;
            }
            else if (timeSinceLastActivity.TotalMinutes > MINUTES_SENDER_CONSIDER_INACTIVE)
            {
                return true;
            }

            return false;
        }

        private void startSender(IFWOTADeviceFileSender sender)
        {
            // Makes repeated StartFwOta calls for a sender that is already running or finished do
            // nothing, so Send runs at most once per sender from this method.
            if (sender.Status != DeviceFwOtaStatus.NotStarted)
            {
                return;
            }
            
            // Device identifier will remain stuck to the ITMClient (remote endpoint). Subsequent devices do not need to be assigned that ITMClient.
            Task.Run(() =>
            {
                try
                {
                    sender.Send();
                }
                catch (Exception e)
                {
                    _logger.Error($"IFWOTADeviceFileSender Error, {sender.TMClient.Connection.Client.RemoteEndPoint}, {sender.DeviceIdentifier}, {e.Message}");
                }
            });
        }
      
    }
}
