/*
 * Publishes JSON messages about devices to a RabbitMQ exchange and keeps the connection alive in
 * the background. Each public Publish method builds a JObject envelope with version, model and
 * deviceId. Only when a channel exists does it add the auth token, serialize the envelope and pass
 * the UTF-8 bytes to the private PublishMessage with a routing key. The constructor and a timer
 * call EnsureConnection, which under a non-blocking lock calls RebuildChannel to swap in a fresh
 * connection and channel. Publishers read the volatile channel field without locking, so a message
 * sent while the link is down is dropped, not queued.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using RabbitMQ.Client;
using Microsoft.Extensions.Configuration;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuariVan
{
	public class MQ : IMQ, IDisposable
	{
		private static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(10);

		/// <summary>
		/// Volatile because the timer thread replaces this field while publishing threads read it
		/// without a lock.
		/// </summary>
		private volatile IModel _mqChannel;

		private volatile IConnection _mqConnection;

		private IConfiguration _config;

		private string _exchangeName;

		private string _routingKey;

		private string _routingKeyObdDiagnostics;

		private string _routingKeyObdDtc;

		private string _routingKeyConnection;

		private string _queueName;

		private string _authToken;

		private bool _enabled;

		private readonly Timer _connectionTimer;

		private readonly object _reconnectLock = new object();

		private readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

		public MQ(IConfiguration config)
		{
			_config = config;
			_exchangeName = _config["mq_exchangename"];
			_queueName = _config["mq_queuename"];
			_authToken = _config["mq_authtoken"];
			_routingKey = _config["mq_routingkey"];
			// The three extra routing keys fall back to fixed names when unset, while the default
			// key has no fallback.
			_routingKeyObdDiagnostics = _config["mq_routingkey_obd_diagnostics"] ?? "obd_diagnostics";
			_routingKeyObdDtc = _config["mq_routingkey_obd_dtc"] ?? "obd_dtc";
			_routingKeyConnection = _config["mq_routingkey_connection"] ?? "fleet.connection";
			_enabled = _config.GetValue<bool>("mq_enabled");
			// With no exchange name or mq_enabled false, nothing connects and the timer is never
			// created, so publishes send nothing; a failed first connect is only logged, and the
			// timer retries every 10 seconds.
			if (!string.IsNullOrEmpty(_exchangeName) && _enabled)
			{
				EnsureConnection();
				_connectionTimer = new Timer((object _) => EnsureConnection(), null, ReconnectInterval, ReconnectInterval);
			}
		}

		public void PublishMessage(EF.Device device, EF.ObdDiagnostics obdDiagnostics)
		{
			JObject jObject = new JObject();
			JsonSerializerSettings serializerSettings = new JsonSerializerSettings
			{
				ReferenceLoopHandling = ReferenceLoopHandling.Serialize
			};
			JsonSerializer jsonSerializer = JsonSerializer.Create(serializerSettings);
			jObject["version"] = "1.2";
			jObject["model"] = "ObdDiagnostics";
			jObject["deviceId"] = device.ID;
			jObject["data"] = JObject.FromObject(obdDiagnostics, jsonSerializer);
			if (_mqChannel != null)
			{
				jObject["AUTHTOKEN"] = _authToken;
				string message = JsonConvert.SerializeObject(jObject, Newtonsoft.Json.Formatting.None, serializerSettings);
				byte[] messageBodyBytes = Encoding.UTF8.GetBytes(message);
				PublishMessage(messageBodyBytes, _routingKeyObdDiagnostics);
			}
		}

		public void PublishMessage(EF.Device device, EF.ObdDtc obdDtc)
		{
			JObject jObject = new JObject();
			JsonSerializerSettings serializerSettings = new JsonSerializerSettings
			{
				ReferenceLoopHandling = ReferenceLoopHandling.Serialize
			};
			JsonSerializer jsonSerializer = JsonSerializer.Create(serializerSettings);
			jObject["version"] = "1.2";
			jObject["model"] = "ObdDtc";
			jObject["deviceId"] = device.ID;
			jObject["data"] = JObject.FromObject(obdDtc, jsonSerializer);
			if (_mqChannel != null)
			{
				jObject["AUTHTOKEN"] = _authToken;
				string message = JsonConvert.SerializeObject(jObject, Newtonsoft.Json.Formatting.None, serializerSettings);
				byte[] messageBodyBytes = Encoding.UTF8.GetBytes(message);
				PublishMessage(messageBodyBytes, _routingKeyObdDtc);
			}
		}

		public void PublishMessage(EF.Device device, EF.LocationReport lr)
		{
			string latitude = "";
			// Coordinates default to empty strings and come from the main report when present,
			// otherwise from the trip report's end position.
			string longitude = "";
			if (lr.MainReportCore != null)
			{
				EF.MainReport mainReportCore = lr.MainReportCore;
				if (mainReportCore != null)
				{
					latitude = mainReportCore.Latitude;
					longitude = mainReportCore.Longitude;
				}
			}
			else if (lr.TripReportCore != null)
			{
				EF.TripReport tripReportCore = lr.TripReportCore;
				if (tripReportCore != null)
				{
					latitude = tripReportCore.End_Latitude;
					longitude = tripReportCore.End_Longitude;
				}
			}
			JObject jObject = new JObject();
			JsonSerializerSettings serializerSettings = new JsonSerializerSettings
			{
				ReferenceLoopHandling = ReferenceLoopHandling.Ignore
			};
			JsonSerializer jsonSerializer = JsonSerializer.Create(serializerSettings);
			jObject["version"] = "1.2";
			jObject["carId"] = "";
			jObject["deviceId"] = device.ID;
			jObject["IMEI"] = device.IMEI;
			jObject["timeStamp"] = lr.Generated_Utc;
			jObject["latitude"] = latitude;
			jObject["longitude"] = longitude;
			jObject["description"] = "";
			jObject["model"] = "LocationReport";
			jObject["data"] = JObject.FromObject(lr, jsonSerializer);
			if (_mqChannel != null)
			{
				jObject["AUTHTOKEN"] = _authToken;
				string message = JsonConvert.SerializeObject(jObject, Newtonsoft.Json.Formatting.None, serializerSettings);
				byte[] messageBodyBytes = Encoding.UTF8.GetBytes(message);
				PublishMessage(messageBodyBytes);
			}
		}

		public void PublishMessage(EF.Device device, EF.OutboundSMS command)
		{
			JObject jObject = new JObject();
			JsonSerializerSettings serializerSettings = new JsonSerializerSettings
			{
				ReferenceLoopHandling = ReferenceLoopHandling.Serialize
			};
			JsonSerializer jsonSerializer = JsonSerializer.Create(serializerSettings);
			jObject["version"] = "1.2";
			jObject["model"] = "OutboundCommand";
			jObject["deviceId"] = device.ID;
			jObject["outboundCommandId"] = command.Msg_ID;
			jObject["data"] = JObject.FromObject(command, jsonSerializer);
			if (_mqChannel != null)
			{
				jObject["AUTHTOKEN"] = _authToken;
				string message = JsonConvert.SerializeObject(jObject, Newtonsoft.Json.Formatting.None, serializerSettings);
				byte[] messageBodyBytes = Encoding.UTF8.GetBytes(message);
				PublishMessage(messageBodyBytes);
			}
		}

		public void PublishConnectionStatus(EF.Device device, string connectionEvent, object processedData = null)
		{
			JObject jObject = new JObject();
			JsonSerializerSettings serializerSettings = new JsonSerializerSettings
			{
				ReferenceLoopHandling = ReferenceLoopHandling.Ignore
			};
			JsonSerializer jsonSerializer = JsonSerializer.Create(serializerSettings);
			jObject["version"] = "1.2";
			jObject["model"] = "ConnectionStatus";
			jObject["deviceId"] = device.ID;
			JObject jObject2 = new JObject();
			jObject2["imei"] = device.IMEI;
			jObject2["event"] = connectionEvent;
			// The timestamp is the moment of publishing in UTC, not a time carried by the device,
			// formatted to whole seconds with a literal T and Z.
			jObject2["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
			if (processedData != null)
			{
				// processedData is added only when given, so consumers may find the key missing.
				jObject2["processedData"] = JToken.FromObject(processedData, jsonSerializer);
			}
			jObject["data"] = jObject2;
			if (_mqChannel != null)
			{
				jObject["AUTHTOKEN"] = _authToken;
				string message = JsonConvert.SerializeObject(jObject, Newtonsoft.Json.Formatting.None, serializerSettings);
				byte[] messageBodyBytes = Encoding.UTF8.GetBytes(message);
				PublishMessage(messageBodyBytes, _routingKeyConnection);
			}
		}

		private void PublishMessage(byte[] messageBodyBytes)
		{
			PublishMessage(messageBodyBytes, _routingKey);
		}

		private void PublishMessage(byte[] messageBodyBytes, string routingKey)
		{
			if (!_enabled || string.IsNullOrEmpty(_exchangeName))
			{
				return;
			}
			// The field is read once into a local so a concurrent swap cannot change the channel
			// between the open check and the publish; a missing or closed channel drops the
			// message without logging.
			IModel ch = _mqChannel;
			if (ch == null || !ch.IsOpen)
			{
				return;
			}
			try
			{
				IBasicProperties basicProperties = ch.CreateBasicProperties();
				basicProperties.ContentType = "text/plain";
				// Delivery mode 2 marks the message persistent, so a durable queue keeps it across
				// broker restarts.
				basicProperties.DeliveryMode = 2;
				ch.BasicPublish(_exchangeName, routingKey, basicProperties, messageBodyBytes);
			}
			catch (Exception ex)
			{
				// Failures are logged and swallowed so the publish step never throws to callers;
				// the next timer tick rebuilds the link if it has closed.
				_logger.Warn("MQ publish failed, dropping message (timer will reconnect): " + ex.Message);
			}
		}

		private void EnsureConnection()
		{
			if (!_enabled || string.IsNullOrEmpty(_exchangeName))
			{
				return;
			}
			IConnection conn = _mqConnection;
			IModel ch = _mqChannel;
			// Fast path without the lock for the common case where both the connection and the
			// channel are open.
			if (conn != null && conn.IsOpen && ch != null && ch.IsOpen)
			{
				return;
			}
			// TryEnter lets an overlapping timer tick or call return at once instead of waiting
			// behind a slow reconnect.
			if (!Monitor.TryEnter(_reconnectLock))
			{
				return;
			}
			try
			{
				// Checked again under the lock because another thread may have rebuilt the link
				// between the first check and taking the lock.
				if (_mqConnection != null && _mqConnection.IsOpen && _mqChannel != null && _mqChannel.IsOpen)
				{
					return;
				}
				RebuildChannel();
			}
			catch (Exception ex)
			{
				// Connection errors are logged here, so neither the constructor nor the timer
				// callback throws.
				_logger.Warn("MQ (re)connect failed, will retry in " + ReconnectInterval.TotalSeconds + "s: " + ex.Message);
			}
			finally
			{
				Monitor.Exit(_reconnectLock);
			}
		}

		/// <summary>
		/// Builds a new connection and channel and swaps them in only after both were
		/// created, then disposes the old ones. A failed attempt leaves the current state
		/// untouched; the timer simply tries again later.
		/// </summary>
		private void RebuildChannel()
		{
			IModel oldChannel = _mqChannel;
			IConnection oldConnection = _mqConnection;

			IConnection newConnection = GetMqConnection(_config);
			// If channel creation or the queue bind throws, the new connection is disposed
			// and the fields keep their old values.
			IModel newChannel;
			try
			{
				newChannel = CreateMqChannel(newConnection, _config);
			}
			catch
			{
				try { newConnection.Dispose(); } catch { }
				throw;
			}

			_mqConnection = newConnection;
			_mqChannel = newChannel;

			// Disposal comes after the swap; a publisher still holding the old channel may hit a
			// closed channel, and its catch logs and drops that message.
			try { oldChannel?.Dispose(); } catch { }
			try { oldConnection?.Dispose(); } catch { }
		}

		public void PublishEventProgress(int deviceId, int currentPacket, int totalPackets, string evt, string type, Dictionary<string, string> others)
		{
			JObject jObject = new JObject();
			JsonSerializerSettings serializerSettings = new JsonSerializerSettings
			{
				ReferenceLoopHandling = ReferenceLoopHandling.Serialize
			};
			JsonSerializer jsonSerializer = JsonSerializer.Create(serializerSettings);
			jObject["version"] = "1.2";
			jObject["model"] = "EventProgress";
			jObject["event"] = evt;
			jObject["type"] = type;
			jObject["deviceId"] = deviceId;
			jObject["currentPacket"] = currentPacket;
			jObject["totalPackets"] = totalPackets;
			// others becomes a JSON null when not given, and this message uses the default routing
			// key.
			jObject["others"] = ((others != null) ? JObject.FromObject(others, jsonSerializer) : null);
			if (_mqChannel != null)
			{
				jObject["AUTHTOKEN"] = _authToken;
				string message = JsonConvert.SerializeObject(jObject, Newtonsoft.Json.Formatting.None, serializerSettings);
				byte[] messageBodyBytes = Encoding.UTF8.GetBytes(message);
				PublishMessage(messageBodyBytes);
			}
		}

		private static IConnection GetMqConnection(IConfiguration config)
		{
			string user = config["mq_user"];
			string pass = config["mq_pass"];
			string vhost = config["mq_vhost"];
			string hostname = config["mq_hostname"];
			string port = config["mq_port"].ToString();
			// An unparsable or empty mq_ssl leaves sslEnabled false, so TLS stays off unless the
			// value parses as true.
			bool.TryParse(config["mq_ssl"].ToString(), out bool sslEnabled);
			ConnectionFactory connectionFactory = new ConnectionFactory();
			connectionFactory.UserName = user;
			connectionFactory.Password = pass;
			connectionFactory.VirtualHost = vhost;
			connectionFactory.HostName = hostname;
			connectionFactory.Port = Convert.ToInt32(port);
			connectionFactory.RequestedHeartbeat = TimeSpan.FromSeconds(30);
			// Automatic recovery lets the client itself reconnect a dropped link every 10 seconds,
			// alongside the timer's own rebuild.
			connectionFactory.AutomaticRecoveryEnabled = true;
			connectionFactory.TopologyRecoveryEnabled = true;
			connectionFactory.NetworkRecoveryInterval = TimeSpan.FromSeconds(10);
			if (sslEnabled)
			{
				// ServerName is set to the host name, which is the name the server certificate is
				// checked against.
				connectionFactory.Ssl = new SslOption
				{
					Enabled = true,
					ServerName = hostname
				};
			}
			return connectionFactory.CreateConnection();
		}

		/// <summary>
		/// Creates the publish channel and binds the configured queue to the exchange
		/// with the configured routing key.
		/// </summary>
		private static IModel CreateMqChannel(IConnection connection, IConfiguration config)
		{
			IModel model = connection.CreateModel();
			string exchangeName = config["mq_exchangename"];
			string routingKey = config["mq_routingkey"];
			string queueName = config["mq_queuename"];
			// Only a binding is made here; the queue and exchange are not declared, and a binding
			// error propagates to RebuildChannel, which then disposes the new connection.
			model.QueueBind(queueName, exchangeName, routingKey);
			return model;
		}

		public void Dispose()
		{
			// The timer is disposed first so no reconnect starts while the channel and connection
			// are torn down; each step is guarded so one failure does not skip the rest.
			try { _connectionTimer?.Dispose(); } catch { }
			try { _mqChannel?.Dispose(); } catch { }
			try { _mqConnection?.Dispose(); } catch { }
		}
	}
}
