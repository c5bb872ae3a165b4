namespace QuariVan;

/// <summary>
/// Processed data container for Blackrock protocol, storing parsed GPS and status information.
/// </summary>
public class BlackRockProcessedData
{
    /// <summary>
    /// Nullable fields stay null when the packet type never sets them. The alarm flags are only
    /// ever set to true, and IsOldPosition is set only by heartbeats, so for these null rather than
    /// false means not raised.
    /// </summary>
    public byte ProtocolNumber { get; set; }

    /// <summary>Serial number (the 2 bytes before CRC and stop bytes, used for ACK).</summary>
    public ushort SerialNumber { get; set; }

    /// <summary>IMEI of the device (only populated on login packets).</summary>
    public string IMEI { get; set; }

    /// <summary>Timestamp (UTC) from the device.</summary>
    public DateTime? Timestamp { get; set; }

    /// <summary>Raw GPS-valid bit from the packet (1=valid, 0=invalid).</summary>
    public byte GpsStatus { get; set; }

    /// <summary>Number of visible satellites.</summary>
    public byte SatelliteCount { get; set; }

    /// <summary>Latitude in decimal degrees.</summary>
    public double? Latitude { get; set; }

    /// <summary>Longitude in decimal degrees.</summary>
    public double? Longitude { get; set; }

    /// <summary>Speed.</summary>
    public byte Speed { get; set; }

    /// <summary>Azimuth / direction.</summary>
    public ushort Azimuth { get; set; }

    /// <summary>Altitude.</summary>
    public ushort? Altitude { get; set; }

    /// <summary>True when the GPS position flag (0x1000) in the course word is set.</summary>
    public bool? HasGpsPosition { get; set; }

    /// <summary>GSM signal strength (0–5).</summary>
    public byte GsmSignal { get; set; }

    /// <summary>Voltage level (0–6), null when not reported (i.e. GPS packets).</summary>
    public byte? VoltageLevel { get; set; }

    /// <summary>True when ACC (ignition) is on.</summary>
    public bool? IsIgnitionOn { get; set; }

    /// <summary>True when an harsh-acceleration alarm is active.</summary>
    public bool? IsHarshAcc { get; set; }

    /// <summary>True when an harsh-deceleration / braking alarm is active.</summary>
    public bool? IsHarshDec { get; set; }

    /// <summary>True when an harsh-cornering / turning alarm is active.</summary>
    public bool? IsHarshCornering { get; set; }

    /// <summary>True when overspeed alarm is active.</summary>
    public bool? IsOverspeed { get; set; }

    /// <summary>True when the position data is not current.</summary>
    public bool? IsOldPosition { get; set; }

    /// <summary>True when the device is externally powered (charging).</summary>
    public bool? IsPowerConnected { get; set; }

    /// <summary>True when an external power-cut alarm is active.</summary>
    public bool? IsPowerCut { get; set; }

    /// <summary>True when a vibration alarm is active.</summary>
    public bool? IsVibrationAlarm { get; set; }

    /// <summary>True when a panic / SOS button alarm is active.</summary>
    public bool? IsSos { get; set; }

    /// <summary>True when the device-unplugged alarm is active.</summary>
    public bool? IsUnplugged { get; set; }

    /// <summary>True when the housing-open / disassembly alarm is active.</summary>
    public bool? IsDisassembled { get; set; }

    /// <summary>Data reporting mode.</summary>
    public byte? DataReportingMode { get; set; }

    public override string ToString()
    {
        // Codes without an entry in the maps print as "Unknown" instead of throwing.
        string gpsStatusLabel = BlackRockConstants.GPS_STATUS_MAP.TryGetValue(GpsStatus, out string? statusVal) ? statusVal : "Unknown";
        string gsmSignalLabel = BlackRockConstants.GSM_SIGNAL_MAP.TryGetValue(GsmSignal, out string? gsmVal) ? gsmVal : "Unknown";

        // A null VoltageLevel is labelled "Unknown", the same as a level missing from the map.
        var voltageLevelLabel = VoltageLevel != null && BlackRockConstants.VOLTAGE_LEVEL_MAP.TryGetValue((byte)VoltageLevel, out string? voltVal) ? voltVal : "Unknown";

        // Only position and basic status fields are printed. The alarm flags, power state and data
        // reporting mode are left out. The timestamp has no zone marker even though it is built as
        // UTC, and a null timestamp prints as empty.
        return $"Imei: {IMEI}, Timestamp: {Timestamp?.ToString("yyyy-MM-dd HH:mm:ss")}, " +
               $"GpsStatus: {GpsStatus} ({gpsStatusLabel}), SatelliteCount: {SatelliteCount}, " +
               $"Latitude: {Latitude}, Longitude: {Longitude}, Speed: {Speed}, Azimuth: {Azimuth}, " +
               $"Altitude: {Altitude}, GsmSignal: {GsmSignal} ({gsmSignalLabel}), " +
               $"VoltageLevel: {VoltageLevel} ({voltageLevelLabel}), IsIgnitionOn: {IsIgnitionOn}";
    }
}
