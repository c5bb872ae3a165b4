/*
 * There is one PublishMessage overload for each kind of record, and each ties the record to the
 * device it came from. Connection events carry optional processed data. Progress events go by
 * device id and carry packet counts, an event name, a type and extra key-value pairs.
 */
using System.Collections.Generic;

namespace QuariVan
{
    /// <summary>
    /// Publishes gateway events (reports, sent commands, OBD data, connection status, progress).
    /// </summary>
    public interface IMQ
    {
        void PublishMessage(EF.Device device, EF.LocationReport lr);
        void PublishMessage(EF.Device device, EF.OutboundSMS command);
        void PublishMessage(EF.Device device, EF.ObdDiagnostics obdDiagnostics);
        void PublishMessage(EF.Device device, EF.ObdDtc obdDtc);
        void PublishConnectionStatus(EF.Device device, string connectionEvent, object processedData = null);
        void PublishEventProgress(int deviceId, int currentPacket, int totalPackets, string evt, string type, Dictionary<string, string> others);
    }
}
