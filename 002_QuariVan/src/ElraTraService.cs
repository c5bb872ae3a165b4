/*
 * Runs a hosted TCP listener for OBD tracking devices and turns each received frame into database
 * records and outbound replies. ElraTraReceivedData.NormalizeData splits the received data into
 * messages. Each message is checksum-checked, parsed by ElraTraProcessor, matched to a Device,
 * then routed by its command word into location, trip, ignition, IMEI or trouble-code records.
 * Saved reports are published, and one queued outbound message for the device is sent back over
 * the connection that delivered the frame. Time commands are queued as OutboundSMS rows in a
 * 'command|data' form that the send step splits again later.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using NLog;
using Newtonsoft.Json;
using QuariVan.EF;
using Microsoft.Extensions.Configuration;
using QuariVan.EFCache;

namespace QuariVan
{
    public class ElraTraService : TMService, IHostedService, IDisposable
    {
        /// <summary>
        /// Cache database file name; the constructor makes sure it exists before the listener is
        /// built.
        /// </summary>
        private const string CACHE_FILENAME = "cache_ctk.db";

        private static ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Resolved once when the type loads, by matching the standard name; FirstOrDefault leaves
        /// it null when no installed zone matches. Used only to stamp the clock value inside time
        /// commands.
        /// </summary>
        private static TimeZoneInfo CHINA_TIME_ZONE = TimeZoneInfo.GetSystemTimeZones().Where(t => t.StandardName == "China Standard Time").FirstOrDefault();

        private ITMServer _server;

        private ITripReportCheckService _tripReportCheckService;

        private IDeviceRepository _deviceRepository;

        /// <summary>
        /// Passed as the source zone to Helper.ConvertUtcToLocal, so device UTC timestamps are
        /// converted into each device's own TimeZone.
        /// </summary>
        private static string UTC_TIME_ZONE = "Etc/UTC";

        /// <summary>
        /// Used as the Sender on queued outbound messages, and passed with the listen port to
        /// DbHelper.checkModemExists in the constructor.
        /// </summary>
        private const string MODEM_IMEI = "#OBDConnector#";

        /// <summary>
        /// Copies the dependencies into shared fields, ensures the cache database, then builds the
        /// listener from the ListenIPObdCTK and ListenPortObdCTK settings. int.Parse throws if the
        /// port setting is missing or not numeric, so a bad setting stops construction before the
        /// service starts.
        /// </summary>
        public ElraTraService(IConfiguration config, ITripReportCheckService tripReportCheckService, IDeviceRepository deviceRepository, IPublishConnectionStatus publishConnectionStatus, ICache cache) : base(config)
        {
            _deviceRepository = deviceRepository;
            _localCache = cache;
            _config = config;
            _logger = logger;
            _mq = new MQ(config);
            _tripReportCheckService = tripReportCheckService;

            _publishConnectionStatus = publishConnectionStatus;

            CacheCoreContext.EnsureCreated(CACHE_FILENAME);

            string host = config["ListenIPObdCTK"];
            string portString = config["ListenPortObdCTK"];
            _server = new TMServer(host, int.Parse(portString));
            // Handlers are attached here, before StartAsync starts the server.
            _server.GprsStarted += GprsStarted;
            _server.GprsClientConnectionAccepted += GprsClientConnectionAccepted;
            _server.GprsClientReceivedData += GprsClientReceivedData;
            _server.GprsClientDisconnected += onClientDisconnectedPublishStatus;

            DbHelper.checkModemExists(MODEM_IMEI, portString, false);
        }

        /// <summary>
        /// Starts the listener and then the trip report checker, and completes synchronously.
        /// </summary>
        public Task StartAsync(System.Threading.CancellationToken cancellationToken)
        {
            _server.Start();
            _tripReportCheckService.start();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Publishes disconnect status for all clients first, then stops the trip checker and
        /// finally the listener.
        /// </summary>
        public Task StopAsync(System.Threading.CancellationToken cancellationToken)
        {   
            publishDisconnectAll();
            _tripReportCheckService.stop();
            _server.Stop();
            return Task.CompletedTask;
        }

        public void Dispose()
        {

        }

        void GprsStarted(object sender)
        {
            logger.Info("OBDCTK Server Started...!");
        }

        void GprsClientConnectionAccepted(object sender, object args)
        {
            logger.Info("Connected!");
        }

        /// <summary>
        /// One receive can normalize into several messages. Each is handled in order, and a bad
        /// checksum in one only drops that message.
        /// </summary>
        void GprsClientReceivedData(object sender, TMClientReceivedData args)
        {
            List<ElraTraReceivedData> normalized = ElraTraReceivedData.NormalizeData(args);
            foreach (ElraTraReceivedData data in normalized)
            {
                processData(data);
            }
        }

        /// <summary>
        /// The order of steps matters. The checksum is rejected before any database work, and
        /// unknown devices are dropped unless the repository auto-adds them. For a brand-new device
        /// the time command is queued before sendPendingOutboundSms runs, so it is already in the
        /// queue when pending messages are looked up.
        /// </summary>
        private void processData(ElraTraReceivedData args)
        {
            
            logger.Info($"Received: {args.DataString} ");

            if (!args.IsValidChecksum())
            {
                logger.Warn("Invalid checksum");
                return;
            }

            ElraTraProcessedData processed = ElraTraProcessor.ProcessData(args);

            // Looks the device up by the ID string taken from the frame; with auto-add disabled,
            // an unknown device yields null.
            Device device = _deviceRepository.getOrAddDeviceIfAutoAdd(processed.GetDeviceIdString(), EDeviceType.OBD_CTK);
            
            if (device == null)
            {
                logger.Warn($"Device not found and AutoAddDevices is disabled: {processed.GetDeviceIdString()}");
                return;
            }

            // Connection status is published on every valid frame from a known device, not only
            // when the TCP connection is accepted.
            publishConnected(args.Client, device);
            
            if (device.IsNew)
            {
                createTimeServiceCommand(device, processed);
            }

            _tripReportCheckService.AddDeviceId(device.ID);

            List<LocationReport> locationReports = saveToDatabase(device, processed);

            publishLocationReports(device, locationReports);

            // Sends at most one queued message per received frame, over the connection that
            // delivered it.
            sendPendingOutboundSms(device, processed, args);

            LogHelper.GetLoggerForDevice(device.ID.ToString()).Info(args.DataString);
        }

        /// <summary>
        /// Routes on the command word string. Only 2084 position frames drive zone, speed, distance
        /// and trip processing. Frames 1086 and 3087, and any unrecognized command word, return an
        /// empty list, so nothing is published for them.
        /// </summary>
        private List<LocationReport> saveToDatabase(Device device, ElraTraProcessedData processed)
        {
            List<LocationReport> locationReports = new List<LocationReport>();

            if (processed.GetCommandWordString() == "2084") //gps mixed info
            {
                LocationReport lr = saveToDatabaseGpsMixedInfo(device, processed);

                // A null result means a frame with no GPS fix (latitude and longitude both zero).
                // Such frames skip every follow-up check and the cache update.
                if (lr != null)
                {
                    locationReports.Add(lr);

                    List<LocationReport> operationReports = DbHelper.processZoneChecking(device, lr, logger);
                    locationReports.AddRange(operationReports);

                    LocationReport speedLr = DbHelper.processSpeedCheck(device, lr, logger);
                    if (speedLr != null)
                    {
                        locationReports.Add(speedLr);
                    }

                    // When hasStartLocation is true, the distance, idle-time, total-speed,
                    // max-speed and trip steps run on this report; otherwise only
                    // doCheckStartLocation runs.
                    if (hasStartLocation(lr.Device_ID))
                    {
                        doComputeDistanceFromLastLocationReport(lr);
                        doComputeIdleTimeFromLastLocationReport(lr);
                        doComputeTotalSpeed(lr);
                        doCheckMaxSpeed(lr);

                        LocationReport tripLocationReports = doCheckAndUpdateTripReport(device, lr, DateTime.Now);
                        if (tripLocationReports != null)
                        {
                            locationReports.Add(tripLocationReports);
                        }
                    }

                    else
                    {
                        doCheckStartLocation(lr);
                    }

                    doCheckLastReports(lr);
                    // The key embeds the device ID, so device 42 is stored under last_location_42:
                    // one key per device.
                    _localCache.Cache<LocationReport>($"last_location_{lr.Device_ID}", lr);
                }
            }

            else if (processed.GetCommandWordString() == "3088") // drive report
            {
                LocationReport lr = saveToDatabaseDrivingReport(device, processed);
                locationReports.Add(lr);
            }

            else if(processed.GetCommandWordString() == "3089") // ignition on/off report
            {
                LocationReport lr = saveToDatabaseIgnition(device, processed);
                locationReports.Add(lr);
            }

            else if (processed.GetCommandWordString() == "1086") // when device is started (VIN and IMEI notification)
            {
                saveToDatabaseImei(device, processed);
            }

            else if (processed.GetCommandWordString() == "3087") // when engine trouble codes are detected
            {
                saveToDatabaseEngineDtc(device, processed);
            }

            else if (processed.GetCommandWordString() == "1088") // end of drive report
            {
                // No location record is saved for this frame. The trip check receives a null
                // report and the current local time, and only its result, if any, is published.
                LocationReport tripLocationReports = doCheckAndUpdateTripReport(device, null, DateTime.Now);

                if (tripLocationReports != null)
                {
                    locationReports.Add(tripLocationReports);
                }                
            }

            return locationReports;            
        }

        /// <summary>
        /// Saves a position report with its MainReport, then a linked ObdDiagnostics row. The
        /// report is saved first so that locationReport.ID is populated for obd.report_id.
        /// </summary>
        private LocationReport saveToDatabaseGpsMixedInfo(Device device, ElraTraProcessedData processed)
        {
            LocationReport locationReport = null;
            using (CoreContext db = new CoreContext())
            {
                locationReport = new LocationReport();
                MainReport mainReport = new MainReport();

                locationReport.Device_ID = device.ID;
                locationReport.Generated_Utc = processed.ContentObject.UtcDateTimeObject;
                locationReport.DateTime_Actual = Helper.ConvertUtcToLocal(locationReport.Generated_Utc.Value, device.TimeZone, UTC_TIME_ZONE);
                locationReport.DateTime_Received = DateTime.UtcNow;
                locationReport.IsOldPositionFlag = false;

                mainReport.Latitude = processed.ContentObject.LatitudeDec.ToString();
                mainReport.Longitude = processed.ContentObject.LongitudeDec.ToString();
                mainReport.Speed = (byte)processed.ContentObject.Speed * 1000;
                // Moving frames (speed above zero) get type 12 and keep the direction word.
                // Stationary frames get type 11 and leave Direction unset.
                if (mainReport.Speed > 0)
                {
                    locationReport.Type = 12;
                    mainReport.Direction = processed.ContentObject.DirectionWord;
                } else
                {
                    locationReport.Type = 11;
                }
                
                double lat = Convert.ToDouble(processed.ContentObject.LatitudeDec);
                double lon = Convert.ToDouble(processed.ContentObject.LongitudeDec);

                // The closest custom landmark decides the text. Beyond 10, the report reads "of
                // <place>" with a rounded distance and a bearing, so 10.4 stores Distance 10. At
                // 10 or less it reads "at <place>" with no distance.
                CustomLandmark landmark = DbHelper.getClosestCustomLandmark(device.ID, lat, lon);
                if (landmark != null)
                {
                    double distance = landmark.GetDistanceTo(lat, lon);
                    string bearing = landmark.GetDirectionBearing(lat, lon);
                    if (distance > 10)
                    {
                        mainReport.Landmark = $"of {landmark.PlaceName}";
                        mainReport.Distance = Math.Round(distance, 0);
                        mainReport.Bearing = bearing;
                    }
                    else
                    {
                        mainReport.Landmark = $"at {landmark.PlaceName}";
                    }
                }

                // A zero/zero fix is still stored, but flagged deleted. The row exists, yet the
                // caller gets null and no diagnostics row is written.
                if (lat == 0 && lon == 0) // no gps no report
                {
                    locationReport.DeleteFlag = true;
                    logger.Info($"No GPS Location.");
                }

                locationReport.MainReportCore = mainReport;
                db.Add(locationReport);
                db.SaveChanges();

                if (locationReport.DeleteFlag == true)
                {
                    return null;
                }

                ObdDiagnostics obd = new ObdDiagnostics();
                obd.created_at = processed.ContentObject.UtcDateTimeObject;
                obd.updated_at = DateTime.Now;
                obd.device_id = device.ID;
                obd.report_id = locationReport.ID;
                obd.course_status = processed.ContentObject.Bearing;
                obd.speed = processed.ContentObject.Speed;
                obd.direction = processed.ContentObject.Direction;
                obd.gps_satellite_quantity = processed.ContentObject.GpsSatelliteQuantity;
                obd.gsm_signal = processed.ContentObject.GsmSignal;
                obd.mileage = processed.ContentObject.Mileage;
                obd.calculated_load = processed.ContentObject.CalculatedLoad;
                obd.coolant_temperature = processed.ContentObject.CoolantTemperature;
                obd.engine_speed = processed.ContentObject.EngineSpeed;
                obd.obd_vehicle_speed = processed.ContentObject.ObdVehicleSpeed;
                obd.ignition_advance_angle = processed.ContentObject.IgnitionAdvanceAngle;
                obd.manifold_absolute_pressure = processed.ContentObject.ManifoldAbsolutePressure;
                obd.control_module_voltage = processed.ContentObject.ControlModuleVoltage;
                obd.inlet_temperature = processed.ContentObject.InletTemperature;
                // Optional readings are filled only when the processed frame has that key, so
                // absent readings are stored as null rather than zero.
                obd.air_mass_flow = processed.HasValue("AirMassFlow") ? processed.Get<float>("AirMassFlow") : (float?)null;
                obd.throttle_position = processed.HasValue("ThrottlePosition") ? processed.Get<float>("ThrottlePosition") : (float?)null;
                obd.throttle_absolute_position = processed.HasValue("ThrottleAbsolutePosition") ? processed.Get<float>("ThrottleAbsolutePosition") : (float?)null;
                obd.air_fuel_ratio_coefficient = processed.HasValue("AirFuelRatioCoefficient") ? processed.Get<float>("AirFuelRatioCoefficient") : (float?)null;
                obd.fuel_pressure = processed.HasValue("FuelPressure") ? processed.Get<float>("FuelPressure") : (float?)null;
                
                // Fuel values are copied only when present; otherwise the columns keep their
                // defaults.
                if (processed.ContentObject.RemainingFuelPercentage != null)
                {
                    obd.remaining_fuel_percentage = (float)processed.ContentObject.RemainingFuelPercentage;
                }

                if (processed.ContentObject.RemainingFuelLiters != null)
                {
                    obd.remaining_fuel_liters = (float)processed.ContentObject.RemainingFuelLiters;
                }

                db.Add(obd);
                db.SaveChanges();

                logger.Info($"Location Report Processed: {locationReport.ID}");
            }

            return locationReport;
        }

        /// <summary>
        /// Builds a trip summary from a drive report. Ignition on and off times are converted to
        /// the device's local zone. Start and end coordinates come from the stored position reports
        /// (types 11, 12, 13) closest to each end of that window. Either side stays empty when no
        /// such report exists.
        /// </summary>
        private LocationReport saveToDatabaseDrivingReport(Device device, ElraTraProcessedData processed)
        {
            LocationReport locationReport = null;
            using (CoreContext db = new CoreContext())
            {
                locationReport = new LocationReport();
                TripReport tripReport = new TripReport();

                DateTime ignitionOnUtc = processed.ContentObject.UtcIgnitionOnDateTimeObject;
                DateTime ignitionOffUtc = processed.ContentObject.UtcIgnitionOffDateTimeObject;
                DateTime ignitionOnLocal = Helper.ConvertUtcToLocal(ignitionOnUtc, device.TimeZone, UTC_TIME_ZONE);
                DateTime ignitionOffLocal = Helper.ConvertUtcToLocal(ignitionOffUtc, device.TimeZone, UTC_TIME_ZONE);

                LocationReport locationReportAfter = getReportAfter(device, ignitionOnLocal);
                LocationReport locationReportBefore = getReportBefore(device, ignitionOffLocal);

                MainReport mainReportAfter = getMainReport(locationReportAfter);
                MainReport mainReportBefore = getMainReport(locationReportBefore);

                locationReport.Device_ID = device.ID;
                locationReport.Type = 1;
                // The record is dated at ignition-off.
                locationReport.Generated_Utc = processed.ContentObject.UtcIgnitionOffDateTimeObject;
                locationReport.DateTime_Actual = ignitionOffLocal;
                locationReport.DateTime_Received = DateTime.UtcNow;
                locationReport.IsOldPositionFlag = false;
               
                tripReport.Start_Time = ignitionOnLocal.ToString("HH:mm");
                if (mainReportAfter != null)
                {
                    tripReport.Start_Latitude = mainReportAfter.Latitude;
                    tripReport.Start_Longitude = mainReportAfter.Longitude;
                }

                if (mainReportBefore != null)
                {
                    tripReport.End_Latitude = mainReportBefore.Latitude;
                    tripReport.End_Longitude = mainReportBefore.Longitude;
                }
                
                tripReport.End_Time = ignitionOffLocal.ToString("HH:mm");

               
                // The duration uses the UTC pair, so the local conversion cannot shift it. For
                // example, 08:15 to 09:45 gives "01:30", while 26 hours gives "01:02:00" with the
                // day count first.
                TimeSpan ts = ignitionOffUtc - ignitionOnUtc;
                if (ts.TotalDays >= 1)
                {
                    tripReport.Trip_Time = ts.ToString(@"dd\:hh\:mm");
                } else
                {
                    tripReport.Trip_Time = ts.ToString(@"hh\:mm");
                }
                
                tripReport.Idle_Time = processed.ContentObject.IdleTimeStr;
                tripReport.Trip_Distance = processed.ContentObject.mileageInt;

                locationReport.TripReportCore = tripReport;
                // The trip record is saved already flagged deleted, but saveToDatabase still
                // returns and publishes it.
                locationReport.DeleteFlag = true;

                db.Add(locationReport);
                db.SaveChanges();

                logger.Info($"Location Report Processed: {locationReport.ID}");
            }

            return locationReport;
        }

        /// <summary>
        /// IgnitionStatus 1 stores type 5 and any other value stores type 6. Every ignition frame
        /// also queues a time command for the device.
        /// </summary>
        private LocationReport saveToDatabaseIgnition(Device device, ElraTraProcessedData processed)
        {
            LocationReport locationReport = null;
            using (CoreContext db = new CoreContext())
            {
                locationReport = new LocationReport();
                MainReport mainReport = new MainReport();

                locationReport.Device_ID = device.ID;
                locationReport.Generated_Utc = processed.ContentObject.UtcDateTimeObject;
                locationReport.DateTime_Actual = Helper.ConvertUtcToLocal(locationReport.Generated_Utc.Value, device.TimeZone, UTC_TIME_ZONE);
                locationReport.DateTime_Received = DateTime.UtcNow;
                locationReport.IsOldPositionFlag = false;

                mainReport.Latitude = processed.ContentObject.LatitudeDec.ToString();
                mainReport.Longitude = processed.ContentObject.LongitudeDec.ToString();
                
                if (processed.ContentObject.IgnitionStatus == 1)
                {
                    locationReport.Type = 5;
                } else
                {
                    locationReport.Type = 6;
                }

                locationReport.MainReportCore = mainReport;
                db.Add(locationReport);
                db.SaveChanges();

                createTimeServiceCommand(device, processed);

                logger.Info($"Location Report Processed: {locationReport.ID}");
            }

            return locationReport;
        }

        /// <summary>
        /// Updates the device's stored IMEI from a start-up notification; no location record is
        /// produced.
        /// </summary>
        private void saveToDatabaseImei(Device device, ElraTraProcessedData processed)
        {
            string imei = processed.ContentObject.IMEI.ToString();
            DbHelper.updateDevice(device.ID, imei, logger);
        }

        private void saveToDatabaseEngineDtc(Device device, ElraTraProcessedData processed)
        {
            using (CoreContext db = new CoreContext())
            {
                ObdDtc obdDtc = new ObdDtc();
                // Both timestamps are the current local clock converted to UTC.
                DateTime now = TimeZoneInfo.ConvertTimeToUtc(DateTime.Now);
                obdDtc.created_at = now;
                obdDtc.updated_at = now;
                obdDtc.device_id = device.ID;
                obdDtc.details = processed.ContentObject.CodesStr;
                
                db.Add(obdDtc);
                db.SaveChanges();

                logger.Info($"OBD DTC Processed: {obdDtc.id}");
            }
        }

        /// <summary>
        /// Null in gives null out, so the driving report leaves coordinates empty when no
        /// neighbouring position report was found.
        /// </summary>
        private MainReport getMainReport(LocationReport lr)
        {
            if (lr == null)
            {
                return null;
            }

            MainReport report = null;
            using (CoreContext db = new CoreContext())
            {
                report = db.MainReports.Where(m => m.Report_ID == lr.ID).FirstOrDefault();
            }

            return report;
        }

        /// <summary>
        /// Returns the device's earliest position report at or after dt. getReportBefore mirrors it
        /// with the latest report at or before dt.
        /// </summary>
        private LocationReport getReportAfter(Device device, DateTime dt)
        {
            LocationReport locationReport = null;
            using (CoreContext db = new CoreContext())
            {
                locationReport = db.LocationReports
                    .Where(l => l.Device_ID == device.ID && 
                    l.DateTime_Actual >= dt && 
                    (l.Type == 11 || l.Type == 12 || l.Type == 13))
                    .OrderBy(l => l.DateTime_Actual)
                    .FirstOrDefault();
            }
            return locationReport;
        }


        private LocationReport getReportBefore(Device device, DateTime dt)
        {
            LocationReport locationReport = null;
            using (CoreContext db = new CoreContext())
            {
                locationReport = db.LocationReports.Where(l => l.Device_ID == device.ID && 
                l.DateTime_Actual <= dt && 
                (l.Type == 11 || l.Type == 12 || l.Type == 13))
                    .OrderByDescending(l => l.DateTime_Actual)
                    .FirstOrDefault();
            }
            return locationReport;
        }

        /// <summary>
        /// Queues the command rather than sending it: the row is pending (status 0, no send date),
        /// is addressed to the device IMEI and is picked up later by sendPendingOutboundSms. The
        /// data is "01" followed by twelve digits of the current China time: day, month, two-digit
        /// year, hour, minute and second. The command word and data are joined with '|'.
        /// </summary>
        private void createTimeServiceCommand(Device device, ElraTraProcessedData processed)
        {
            string commandWord = "000C";
            DateTime chinaTime = TimeZoneInfo.ConvertTime(DateTime.Now, CHINA_TIME_ZONE);
            string data = $"01{String.Format("{0:ddMMyyHHmmss}", chinaTime)}";
            string messageText = $"{commandWord}|{data}";

            OutboundSMS outboundSMS = new OutboundSMS();
            outboundSMS.DateCreated = DateTime.Now;
            outboundSMS.DateSent = null;
            outboundSMS.Status = 0;
            outboundSMS.RetryNo = 0;
            outboundSMS.MessageText = messageText;
            outboundSMS.Sender = MODEM_IMEI;
            outboundSMS.Destination = device.IMEI;

            CoreContext db = new CoreContext();
            db.Add(outboundSMS);
            db.SaveChanges();
        }
      

        /// <summary>
        /// Takes the first queued message for the device's IMEI. Text containing '|' must split
        /// into exactly a command word and data, which the processed frame turns into a response
        /// packet; more pipes throw and leave the message queued. Text without '|' is sent as raw
        /// hex bytes.
        /// </summary>
        private void sendPendingOutboundSms(Device device, ElraTraProcessedData processed, TMClientReceivedData conn)
        {
            OutboundSMS pendingSMS = DbHelper.getFirstOutboundSMS(device.IMEI);

            if (pendingSMS != null)
            {
                var text = pendingSMS.MessageText;
                byte[] bytes = null;

                if (text.Contains("|"))
                {
                    string[] parts = text.Split('|');
                    if (parts.Length == 2)
                    {
                        bytes = processed.CreateResponse(parts[0], parts[1]);
                    } else
                    {
                        throw new Exception("Invalid outbound command.");
                    }
                }
                else
                {
                    bytes = Helper.HexToBytes(text);
                }

                conn.Client.Send(bytes);
                
                logger.Info("Message Sent: " + text);
                // The message is marked with status 4 and a UTC send time only after Send returns,
                // so a send that throws leaves it pending for a later frame.
                DbHelper.updateOutboundSMS(pendingSMS.Msg_ID, 4, DateTime.UtcNow);
            }
        }
    }
}
