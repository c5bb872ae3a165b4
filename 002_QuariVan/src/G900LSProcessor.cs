/*
 * Decodes one received tracker message into a dynamic property bag by picking a decoder from the
 * protocol number: 0x01 is login, 0x13 is status and 0x12 or 0x22 is GPS location. Each decoder
 * reads fixed byte offsets from the body and adds named properties to the same ExpandoObject. Any
 * other protocol number yields a result with an empty property bag. A decoder that finds its body
 * too short, or its timestamp invalid, stops early and keeps only the properties it had already
 * set.
 */
using System;
using System.Dynamic;
using NLog;

namespace QuariVan {
  public class G900LSProcessor : TMProcessor {
    private ILogger _logger;

    public G900LSProcessor(
      ILoggerFactory loggerFactory) {
      _logger = loggerFactory.getLogger(this);
    }

    public override ProcessedData Process(TMClientReceivedData data) {
      var receivedData = new G900LSReceivedData(data);
      var processedData = new G900LSProcessedData();
      // The decoders cast this to dynamic and add properties to it, so it must be a fresh
      // ExpandoObject before any of them runs.
      processedData.ContentObject = new ExpandoObject();
      switch (receivedData.ProtocolNumber) {
        case 0x01:
          processLoginPacket(receivedData, processedData);
          break;
        case 0x13:
          processStatusInformation(receivedData, processedData);
          break;
        case 0x12:
        case 0x22:
          processGpsLocationPacket(receivedData, processedData);
          break;
      }
      return processedData;
    }

    private void processLoginPacket(
      G900LSReceivedData receivedData,
      G900LSProcessedData processedData) {
      var body = Helper.BytesToHex(receivedData.Body);
      dynamic contentObject = processedData.ContentObject;
      contentObject.Body = body;

      // The body here is a hex string with two characters per byte, so 16 characters means 8
      // bytes; this is the shortest body from which Substring(1, 15) can be read.
      if (body.Length < 16) {
        return;
      }

      // This skips the first hex digit and keeps the next 15. For example, the digits
      // "0123456789012345" give "123456789012345".
      var terminalId = body.Substring(1, 15);
      contentObject.TerminalId = terminalId;
    }

    private void processStatusInformation(
      G900LSReceivedData receivedData, G900LSProcessedData processedData) {
      var body = receivedData.Body;
      dynamic contentObject = processedData.ContentObject;
      // Indexes up to 3 are always read below, so at least 5 bytes are required.
      if (body.Length < 5) {
        return;
      }
      var terminalInfo = body[1];
      contentObject.TerminalInformationContent = terminalInfo;
      // Flags come from single bits of the terminal byte: bit 7 is CutOffPower, bit 6 is
      // PositionFixed and bit 1 is AccOn.
      contentObject.CutOffPower = (terminalInfo & 0x80) > 0;
      contentObject.PositionFixed = (terminalInfo & 0x40) > 0;
      contentObject.AccOn = (terminalInfo & 0x02) > 0;
      var voltageLevel = body[2];
      contentObject.VoltageLevel = voltageLevel;
      var gsmSignalStrength = body[3];
      contentObject.GsmSignalStrength = gsmSignalStrength;
      if (body.Length >= 6) {
        // BitConverter reads bytes 4 and 5 in the host's byte order, with no reversal here.
        var langExtPortStatus = BitConverter.ToUInt16(body, 4);
        contentObject.LanguageExtendedPortStatus = langExtPortStatus;
      }
    }

    private void processGpsLocationPacket(
      G900LSReceivedData receivedData,
      G900LSProcessedData processedData) {
      var body = receivedData.Body;
      dynamic contentObject = processedData.ContentObject;

      if (body.Length < 26) {
        return;
      }

      var dateTimeBytes = new byte[6];
      Buffer.BlockCopy(body, 0, dateTimeBytes, 0, 6);
      contentObject.HexDateTime = Helper.BytesToHex(dateTimeBytes);
      var year = dateTimeBytes[0];
      var month = dateTimeBytes[1];
      var day = dateTimeBytes[2];
      var hours = dateTimeBytes[3];
      var minutes = dateTimeBytes[4];
      var seconds = dateTimeBytes[5];
      // DateTime's constructor throws on out-of-range parts, so each field is checked first. The
      // year byte is an offset from 2000, and DaysInMonth handles leap years. A bad timestamp
      // leaves only HexDateTime set.
      if (month < 1 || month > 12 ||
          day < 1 || day > DateTime.DaysInMonth(2000 + year, month) ||
          hours > 23 || minutes > 59 || seconds > 59) {
        return;
      }
      var dateTime = new DateTime(2000 + year, month, day, hours, minutes, seconds);
      contentObject.LocalDateTime = dateTime;

      var numberOfSatellites = body[6];
      contentObject.NumberOfSatellites = numberOfSatellites;

      var latitudeBytes = new byte[4];
      Buffer.BlockCopy(body, 7, latitudeBytes, 0, 4);
      // The wire order is big-endian, and it is reversed for BitConverter on a little-endian host.
      // The raw value is divided by 1,800,000, so a raw value of 81,000,000 becomes 45.0 degrees.
      Array.Reverse(latitudeBytes);
      var latitude = Math.Round(BitConverter.ToInt32(latitudeBytes) / 1800000.0, 6);
      contentObject.Latitude = latitude;

      var longitudeBytes = new byte[4];
      Buffer.BlockCopy(body, 11, longitudeBytes, 0, 4);
      Array.Reverse(longitudeBytes);
      var longitude = Math.Round(BitConverter.ToInt32(longitudeBytes) / 1800000.0, 6);
      contentObject.Longitude = longitude;

      var speed = body[15];
      contentObject.Speed = speed;

      var courseAndStatusBytes = new byte[2];
      Buffer.BlockCopy(body, 16, courseAndStatusBytes, 0, 2);
      contentObject.HexCourseAndStatus = Helper.BytesToHex(courseAndStatusBytes);
      var realTimeGps = (courseAndStatusBytes[0] & 0x20) > 0;
      var gpsHasPositioned = ((courseAndStatusBytes[0] & 0x10) > 0);
      var eastLongitude = ((courseAndStatusBytes[0] & 0x08) > 0);
      var northLatitude = ((courseAndStatusBytes[0] & 0x04) > 0);
      contentObject.RealTimeGps = realTimeGps;
      contentObject.GpsHasPositioned = gpsHasPositioned;
      contentObject.EastLongitude = eastLongitude;
      contentObject.NorthLatitude = northLatitude;

      if (eastLongitude) {
        contentObject.Longitude *= -1;
      }
      // South latitudes become negative when the north bit is clear.
      if (northLatitude == false) {
        contentObject.Latitude *= -1;
      }

      // Only the low two bits of the first byte belong to the course, so the status bits are
      // cleared before the big-endian read. For example, 0x15 0x4C becomes 0x01 0x4C, which is a
      // course of 332.
      courseAndStatusBytes[0] &= 0x03;
      Array.Reverse(courseAndStatusBytes);
      int course = BitConverter.ToInt16(courseAndStatusBytes);
      contentObject.Course = course;

      var mccBytes = new byte[2];
      Buffer.BlockCopy(body, 18, mccBytes, 0, 2);
      contentObject.HexMcc = Helper.BytesToHex(mccBytes);

      var mnc = body[20];
      contentObject.Mnc = mnc;

      var lacBytes = new byte[2];
      Buffer.BlockCopy(body, 21, lacBytes, 0, 2);
      contentObject.HexLac = Helper.BytesToHex(lacBytes);

      var cellIdBytes = new byte[3];
      Buffer.BlockCopy(body, 23, cellIdBytes, 0, 3);
      contentObject.HexCellIdBytes = Helper.BytesToHex(cellIdBytes);

      // A byte at index 26 exists only in longer bodies, and any nonzero value there means AccOn.
      if (body.Length >= 32) {
        contentObject.AccOn = (body[26] > 0);
      }
    }
  }
}
