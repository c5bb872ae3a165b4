/*
 * Runs a small HTTP service that reports recent version history and serves log data read through
 * ILogReaderService. Start binds an HttpListener to the configured URL and starts a dedicated
 * thread that repeatedly posts one asynchronous accept and waits for it. Each accepted request
 * lands in listenerCallback, which checks the optional shared secret and then routes on the exact
 * path to a handler. Handlers read query parameters, call the log reader and write either raw log
 * output or JSON, and disposing the writer ends the response. Stop flags the loop to end and stops
 * the listener, which also wakes the pending accept.
 */
using System;
using System.Net;
using System.IO;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System.Web;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace QuariVan
{
    /// <summary>
    /// Keeps the release history as one private Version per release, newest first in the file; only
    /// the entries listed in getTopVersionInfo are ever returned, so a new release needs both its
    /// field and a place in that list.
    /// </summary>
    public class VersionInfo
    {
        /// <summary>
        /// Newest release; every field here is built when VersionInfo is constructed, which happens
        /// on each call to WebServer.Start.
        /// </summary>
        private Version v1201 = new Version
        {
            version = "1.2.1",
            date = "2025-05-01",
            changelog = new List<string>
            {
                "Added parsing of trip reports for T2x legacy protocol with URL format",
                "Improvements to CAN bus report details by adding device metadata",
                "Added other CAN bus parameter mapping",
            },
        };
        private Version v1200 = new Version
        {
            version = "1.2.0",
            date = "2025-03-01",
            changelog = new List<string>
            {
                "Added initial CAN bus parsing for T25 devices",
                "Added timestamps to CAN bus reports",
                "Added validation and adjustments for advancing timestamp for T25 devices",
            },
        };
        private Version v115 = new Version
        {
            version = "1.1.5",
            date = "2024-12-01",
            changelog = new List<string>
            {
                "Fix saving extended report overwritten in certain report types for T2x devices",
                "Added filtering of location in trip report generation",
                "Ignore missing coordinates in T2x M2M protocol",
            },
        };
        private Version v114 = new Version
        {
            version = "1.1.4",
            date = "2024-10-01",
            changelog = new List<string>
            {
                "Added trip report sevice generation based on ignition on and off events",
                "Fixes to parsing T2x analog 1-wire with driver ID",
                "Updated sending of commands to T2x devices using console message format",
                "Improvements to filtering ignition period invalid values",
                "Improvements to parsing OBD power voltage",
                "Added parsing of odometer value in T2x M2M v2 protocol",
                "Added G900LS integration",
            },
        };
        
        private Version v113 = new Version
        {
            version = "1.1.3",
            date = "2024-05-01",
            changelog = new List<string>
            {
                "Fix saving IO message for TF device series",
                "Added filtering of 0,0 coordinates for TF device series",
                "Added filtering reports with advance timestamp for TF device series",
                "Added parsing for console message for TF device series",
                "Added protocol information for T2x and FCTv1 devices",
            },
        };

        private Version v112 = new Version
        {
            version = "1.1.2",
            date = "2024-03-01",
            changelog = new List<string>
            {
                "Added filtering of invalid ignition period values",
                "Fix direction parsing of TF device series",
                "Added location parsing on status reports for TF device series",
            },
        };

        private Version v111 = new Version
        {
            version = "1.1.1",
            date = "2024-01-01",
            changelog = new List<string>
            {
                "Improved movement detection for TF device series",
                "Improved speed detection for TF device series",
                "Improved trip report generated for TF device series",
                "Added queueing of commands for TF device series",
            },
        };

        private Version v1022 = new Version
        {
            version = "1.0.22",
            date = "2023-11-01",
            changelog = new List<string>
            {
                "Added processing of TF GSensor messages",
                "Added processing of TF Console and Log messages",
                "Added IO state changes for TF device series",
            },
        };

        
        private Version v1021 = new Version
        {
            version = "1.0.21",
            date = "2023-08-01",
            changelog = new List<string>
            {
                "Fix negative coordinate parsing for TF device series",
                "Added alternative trip time computation for M2Mv2 trip reports",
                "Added alternative trip time computation for M2Mv2 trip reports",
                "Improved idle time computation for T2x M2Mv2 protocol",
                "Improced ignition period detection for FCTv1 devices",
            },
        };
        
        private Version v1020 = new Version
        {
            version = "1.0.20",
            date = "2023-05-01",
            changelog = new List<string>
            {
                "Added support for parsing other reports for GL501M",
                "Added parsing of light sensor for GL501M",
                "Added support for TF device series",
                "Added safe handling for invalid console reports for T2x protocol",
            },
        };

        private Version v1019 = new Version
        {
            version = "1.0.19",
            date = "2023-02-01",
            changelog = new List<string>
            {
                "Added ignition on and off parsing for G500M",
                "Improved odometer parsin for T2x protocol",
                "Added harsh cornering parsing for T2x protocol",
            },
        };

        private Version v1018 = new Version
        {
            version = "1.0.18",
            date = "2023-01-01",
            changelog = new List<string>
            {
                "Added GPS jamming alert parsing for T2x protocols",
                "Added SSL support for message queue",
                "Added filtering of invalid timestamp for IQL devices",
            },
        };

        private Version v1017 = new Version
        {
            version = "1.0.17",
            date = "2022-12-01",
            changelog = new List<string>
            {
                "Updated header string for T2x SOS panic button report",
                "Improvement splitting M2M report with missing packets",
                "Updated IQL battery parsing to use battery percentage",
            },
        };
        
        private Version v1016 = new Version
        {
            version = "1.0.16",
            date = "2022-10-01",
            changelog = new List<string>
            {
                "Added harsh braking and harsh acceleration support for FCTv1",
                "Improve command sending to IQL OBD and VT devices by processing all available reports before sending pending commands",
                "Added parsing of T2x M2M v2 1001 trigger code",
            },
        };

        private Version v1015 = new Version
        {
            version = "1.0.15",
            date = "2022-09-01",
            changelog = new List<string>
            {
                "Improve parsing of version report for T2x M2M protocol",
                "Improve filtering of fuel theft reports for T2x devices due to inaccurate readings",
            },
        };
        
        private Version v1014 = new Version
        {
            version = "1.0.14",
            date = "2022-08-01",
            changelog = new List<string>
            {
                "Added HTTP endpoints for extracting and daily dump and device logs",
                "Added support for C32 device protocol",
            },
        };
        
        private Version v1012 = new Version
        {
            version = "1.0.12",
            date = "2022-07-01",
            changelog = new List<string>
            {
                "Fix parsing speed and direction for parked reports in T2x protocols",
                "Added generation of power cut reports for FCT device",
                "Added parsing of fuel theft reports for T2x M2Mv2 protocol",
                "Added parsing of input reports for T2x M2Mv2 protocol",
                "Updated detecting trigger codes for powercut for T2xM2Mv2 protocol",
                "Improvement to filtering invalid analog voltage for T2x after sleep",
            },
        };
        
        private Version v1011 = new Version
        {
            version = "1.0.11",
            date = "2022-06-01",
            changelog = new List<string>
            {
                "Save additional info to extended report for IQL OBD and VT devices",
                "Added temperature displayed in info reports for IQL OBD and VT devices",
                "Updated power cut parsing of T2x legacy protocol",
                "Updated display string of periodic speend for T2x protocol",
                "Fix parsing of T2x M2M protocol if no landmark ID is available",
            },
        };

        private Version v1010 = new Version
        {
            version = "1.0.10",
            date = "2022-05-01",
            changelog = new List<string>
            {
                "Update ignition on period detection for T2x devices",
                "Change unit of extenal power voltage on OBD from volts to millivolts",
                "Update responses to certain messages for OBD Premium device",
                "Update enabling of ext power voltage for IQL VT",
                "Added processing of temperature sensor from IQL OBD and VT devices",
            },
        };

        private Version v109 = new Version
        {
            version = "1.0.9",
            date = "2022-04-01",
            changelog = new List<string>
            {
                "Added new mode resolving outbound message using polling",
                "Outbound message polling service used with FCT and T2x devices",
                "Fixed parsing and ignoring invalid trip reports from T2x devices",
                "Fixed parsing and ignoring invalid trip reports from T2x devices",
                "Improvements to acknwoledging reports for IQL OBD and Vehicle Tracker",
                "Improvement detecting analog data and driver ID tag from T2x devices",
            },
        };
        
        private Version v108 = new Version
        {
            version = "1.0.8",
            date = "2022-03-01",
            changelog = new List<string>
            {
                "Improved parsing of diagnostic and OBD reports from OBD devices",
                "Improvements to trip report check service",
                "Updated regression tests for FCT devices",
            },
        };
        
        private Version v107 = new Version
        {
            version = "1.0.7",
            date = "2022-02-01",
            changelog = new List<string>
            {
                "Update detecting multiple data from T2x M2M device protocol",
                "Improved matching device IMEI based on device type",
                "Added version info parts of message on extended report",
                "Added broadcasting of FW OTA",
                "Support for driver info reports without detected driver ID",
                "Support for analog parsing on multiple analog report format on T2x legacy protocol",
                "Check for NUL bytes in T2x messages for escaping and compatibility with database engine",
                "Added response to other device heartbeat data",
                "Added support for G500M device type",
            },
        };

        private Version v106 = new Version
        {
            version = "1.0.6",
            date = "2022-01-10",
            changelog = new List<string>
            {
                "Added support for new device type (50B)",
                "Fix ignition parsing for new device type (50B)",
                "Ignore \"No Driver\" on driver status.",
            },
        };

        private Version v105 = new Version
        {
            version = "1.0.5",
            date = "2021-12-01",
            changelog = new List<string>
            {
                "Support for FCT devices",
                "Fix trip report landmark on machine 2 machine trip reports",
                "Fix detecting movement if device has no GPS after trip report",
                "Added hour meter count and engine hour parsing for IQL VT device",
                "Parse engine hours on ignition reports",
                "Fix Trip Report Generation service to avoid error if list device list is modified",
                "Leave landmark empty of T2x \"No Landmark\" to allow landmark services handle the blank landmark",
            },
        };

        private Version v104 = new Version
        {
            version = "1.0.4",
            date = "2021-09-03",
            changelog = new List<string>
            {
                "Add remote endpoint logging",
                "Optimize checking of pending outbound commands",
                "Added network abstraction for unit tests",
                "Add codename G501 protocol support",
                "Add http service for querying change logs",
            },
        };
        private Version v103 = new Version
        {
            version = "1.0.3",
            date = "2021-08-03",
            changelog = new List<string>
            {
                "Parsing of ignition duration",
                "Add unit and feature testing",
                "Fix date parsing on system status reports",
                "Add support to Redis cache driver",
                "Trip generation fixed to query multiple cache.",
            },
        };

        private Version v102 = new Version
        {
            version = "1.0.2",
            date = "2021-07-09",
            changelog = new List<string>
            {
                "Received timestamp is now always in UTC regardless of server timezone",
                "Recognize motion alerts from IQL AT and IQL VT",
                "Rewrite of FW OTA",
                "Adjust timestamp of reports without GPS to show time elapsed since last device GPS fix",
            },
        };

        private Version v101 = new Version
        {
            version = "1.0.1",
            date = "2021-06-05",
            changelog = new List<string>
            {
                "Cache last processed report sequence number",
                "Fixed sequence value M2Mv1 out of range",
                "Parsing of input reports now includes sensor type",
                "Add codename G0 protocol",
                "Added Spanish legacy parsing",
                "Logging of outbound commands sent",
            },
        };

        private Version v100 = new Version
        {
            version = "1.0.0",
            date = "2021-05-25",
            changelog = new List<string>
            {
                "Add parsing of additional reports for OBD Premium.",
                "Recognize FW report from IQL VT and IQL AT.",
                "Server generate trips use last trip location as next start location.",
                "Add codename G0 protocol",
                "Ack unrecognize IQL reports",
                "Recognize Pelvotra message format 0",
                "Add M2Mv1 protocol support",
            },
        };

        /// <summary>
        /// Serializes the seven newest releases, 1.2.1 down to 1.1.1, as a JSON array in list
        /// order, so the newest comes first; each item carries version, date and changelog keys
        /// taken from the Version field names.
        /// </summary>
        public string getTopVersionInfo()
        {
            return JsonConvert.SerializeObject(new List<Version> { v1201, v1200, v115, v114, v113, v112, v111 });
        }

        /// <summary>
        /// Plain holder whose public field names become the JSON keys, since Json.NET serializes
        /// public fields by default.
        /// </summary>
        internal class Version
        {
            public string version;
            public string date;
            public List<string> changelog;
        }
    }

    /// <summary>
    /// Creates a fresh HttpListener on each Start; Stop must not be called before Start, since it
    /// uses the listener Start assigns.
    /// </summary>
    public class WebServer : IWebServer
    {
        IConfiguration _config;
        ILogReaderService _logReaderService;
        /// <summary>
        /// Checked at the top of each loop pass; set by Stop and cleared again by Start.
        /// </summary>
        bool _shouldExit = false;
        HttpListener _listener;
        /// <summary>
        /// Created in Start and read only by the index handler.
        /// </summary>
        VersionInfo _versionInfo;

        public WebServer(ILogReaderService logReaderService)
        {
            _logReaderService = logReaderService;
        }

        public void Start(IConfiguration config)
        {
            _config = config;
            // Cleared so that a Start after Stop runs the loop again on the new listener.
            _shouldExit = false;
            _listener = new HttpListener();
            _versionInfo = new VersionInfo();
            startListener();
        }

        public void Stop()
        {
            _shouldExit = true;
            _listener.Stop();
        }

        void startListener()
        {
            // BindHttpUrl must be present, since the indexer result is dereferenced directly;
            // HttpListener accepts only prefixes that end with a slash.
            string bindToUrl = _config["BindHttpUrl"].ToString();
            _listener.Prefixes.Add(bindToUrl);
            // Throws if the prefix cannot be registered, before any thread is created.
            _listener.Start();
            // New threads are foreground by default, so this one keeps the process alive until the
            // loop exits.
            Thread thread = new Thread(() => startListenerLoop());
            thread.Start();
        }

        void startListenerLoop()
        {
            using (var manualResetEvent = new ManualResetEvent(_shouldExit))
            {
                // Stop sets _shouldExit before stopping the listener, which wakes the pending
                // accept, so the loop ends.
                while (!_shouldExit)
                {
                    // Only one accept is outstanding at a time; the next is posted only after
                    // WaitAny returns for this one.
                    IAsyncResult result = _listener.BeginGetContext(new AsyncCallback(listenerCallback), _listener);
                    // Wait until a connection is received.
                    WaitHandle.WaitAny(new WaitHandle[] { result.AsyncWaitHandle, manualResetEvent });
                }
            }
        }

        void listenerCallback(IAsyncResult result)
        {
            // After Stop, the outstanding accept still completes and calls back; returning here
            // skips EndGetContext on a listener that is no longer listening.
            if (!_listener.IsListening)
            {
                return;
            }

            // Each response must be closed, by disposing a writer over its stream or by an
            // explicit Close, before the client gets an answer.
            HttpListenerContext context = _listener.EndGetContext(result);
            // LocalPath leaves out the query string, so /log?date=x routes as /log; the switch
            // below matches exactly and case-sensitively, so /log/ or /Log fall through to the 404
            // handler.
            var url = context.Request.Url.LocalPath;

            //Security check
            if (!checkSecurity(context))
            {
                // A failed check gets a bare 401 with no body, and no handler runs.
                context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                context.Response.Close();
                return;
            }

            switch (url)
            {
                case "/":
                    {
                        handleIndex(context);
                        break;
                    }
                case "/log-sources":
                    {
                        handleLogSources(context);
                        break;
                    }
                case "/devlog":
                    {
                        handleDevLog(context);
                        break;
                    }
                case "/devlog/info":
                    {
                        handleDevLogInfo(context);
                        break;
                    }
                case "/log":
                    {
                        handleLog(context);
                        break;
                    }
                case "/log/info":
                    {
                        handleLogInfo(context);
                        break;
                    }
                default:
                    {
                        handleDefault(context);
                        break;
                    }
            }
        }

        /// <summary>
        /// Leaves status and content type at their defaults, so the JSON goes out with status 200;
        /// disposing the StreamWriter closes the output stream, which sends the response.
        /// </summary>
        void handleIndex(HttpListenerContext context)
        {
            using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
            {
                writer.Write(_versionInfo.getTopVersionInfo());
            }
        }

        /// <summary>
        /// Returns one device's log for a day: device_id selects the device and date picks the day,
        /// defaulting to the current moment when absent or empty.
        /// </summary>
        void handleDevLog(HttpListenerContext context)
        {
            var response = context.Response;
            // Status and content type are set before the body is written, because response headers
            // cannot change once output has started.
            response.StatusCode = (int)HttpStatusCode.OK;
            response.ContentType = "text/plain";
            // The log value goes out through a BinaryWriter, so its bytes follow that writer's
            // Write overload for whatever type GetLog returns.
            using (BinaryWriter writer = new BinaryWriter(context.Response.OutputStream))
            {
                Uri uri = context.Request.Url;
                // Convert.ToInt32 turns a missing device_id, which arrives as null, into 0, and
                // throws FormatException on non-numeric text; nothing in this class catches it.
                var deviceId = Convert.ToInt32(HttpUtility.ParseQueryString(uri.Query).Get("device_id"));
                var dateStr = HttpUtility.ParseQueryString(uri.Query).Get("date");
                // DateTime.Now is local time including the time of day, so the log reader receives
                // the current moment rather than midnight.
                DateTime date = DateTime.Now;
                if (!string.IsNullOrEmpty(dateStr))
                {
                    // DateTime.Parse follows the server's current culture, so a day-month string
                    // can read differently under another locale; text it cannot parse throws
                    // FormatException.
                    date = DateTime.Parse(dateStr);
                }

                // Arguments go device then date, the reverse order of the GetLog(date, index)
                // overload used by handleLog.
                var log = _logReaderService.GetLog(deviceId, date);
                writer.Write(log);
            }
        }

        /// <summary>
        /// Takes the same parameters and defaults as handleDevLog, but returns the log reader's
        /// info for that device and day as JSON, still labelled text/plain.
        /// </summary>
        void handleDevLogInfo(HttpListenerContext context)
        {
            var response = context.Response;
            response.StatusCode = (int)HttpStatusCode.OK;
            response.ContentType = "text/plain";
            using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
            {
                Uri uri = context.Request.Url;
                var deviceId = Convert.ToInt32(HttpUtility.ParseQueryString(uri.Query).Get("device_id"));
                var dateStr = HttpUtility.ParseQueryString(uri.Query).Get("date");
                DateTime date = DateTime.Now;
                if (!string.IsNullOrEmpty(dateStr))
                {
                    date = DateTime.Parse(dateStr);
                }

                var log = _logReaderService.GetLogInfo(deviceId, date);
                writer.Write(JsonConvert.SerializeObject(log));
            }
        }

        /// <summary>
        /// Lists the available log sources as JSON; it reads no query parameter other than the
        /// secret checked earlier.
        /// </summary>
        void handleLogSources(HttpListenerContext context)
        {
            var response = context.Response;
            response.StatusCode = (int)HttpStatusCode.OK;
            response.ContentType = "text/plain";
            using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
            {
                var sources = JsonConvert.SerializeObject(_logReaderService.LogSources());
                writer.Write(sources);
            }
        }

        /// <summary>
        /// Returns a log chosen by day and index rather than by device; the index is passed to
        /// GetLog unchanged, and a missing index becomes 0 through Convert.ToInt32.
        /// </summary>
        void handleLog(HttpListenerContext context)
        {
            var response = context.Response;
            response.StatusCode = (int)HttpStatusCode.OK;
            response.ContentType = "text/plain";
            using (BinaryWriter writer = new BinaryWriter(context.Response.OutputStream))
            {
                Uri uri = context.Request.Url;
                var dateStr = HttpUtility.ParseQueryString(uri.Query).Get("date");
                var index = Convert.ToInt32(HttpUtility.ParseQueryString(uri.Query).Get("index"));
                DateTime date = DateTime.Now;
                if (!string.IsNullOrEmpty(dateStr))
                {
                    date = DateTime.Parse(dateStr);
                }

                var log = _logReaderService.GetLog(date, index);

                writer.Write(log);
            }
        }

        /// <summary>
        /// JSON counterpart of handleLog, with the same date and index defaults and the same
        /// FormatException cases.
        /// </summary>
        void handleLogInfo(HttpListenerContext context)
        {
            var response = context.Response;
            response.StatusCode = (int)HttpStatusCode.OK;
            response.ContentType = "text/plain";
            using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
            {
                Uri uri = context.Request.Url;
                var dateStr = HttpUtility.ParseQueryString(uri.Query).Get("date");
                var index = Convert.ToInt32(HttpUtility.ParseQueryString(uri.Query).Get("index"));
                DateTime date = DateTime.Now;
                if (!string.IsNullOrEmpty(dateStr))
                {
                    date = DateTime.Parse(dateStr);
                }

                var info = _logReaderService.GetLogInfo(date, index);

                // The JSON keeps the shape of whatever GetLogInfo returns, serialized by Json.NET
                // with default settings.
                writer.Write(JsonConvert.SerializeObject(info));
            }
        }

        /// <summary>
        /// Answers any path not routed above with 404 and a plain Not Found body.
        /// </summary>
        void handleDefault(HttpListenerContext context)
        {
            var response = context.Response;
            response.StatusCode = (int)HttpStatusCode.NotFound;
            response.ContentType = "text/plain";
            using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
            {
                writer.Write("Not Found");
            }
        }

        /// <summary>
        /// Access control is off when ServiceHttpSecret is missing or empty, so every request
        /// passes; otherwise the request must carry a secret query parameter whose UTF-8 bytes
        /// equal those of the configured value.
        /// </summary>
        bool checkSecurity(HttpListenerContext context)
        {
            string secret = _config["ServiceHttpSecret"];
            if (string.IsNullOrEmpty(secret))
            {
                return true;
            }

            var remoteSecret = HttpUtility.ParseQueryString(context.Request.Url.Query).Get("secret");
            // A missing parameter gives null and fails; FixedTimeEquals returns false at once for
            // arrays of different length and otherwise compares every byte, so the time taken does
            // not depend on where the first difference lies.
            if (remoteSecret != null &&
                CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(remoteSecret)))
            {
                return true;
            }

            // A wrong or missing secret ends here, and listenerCallback answers 401.
            return false;
        }
    }
}
