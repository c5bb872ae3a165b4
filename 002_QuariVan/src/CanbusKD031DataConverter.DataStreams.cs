/*
 * Turns the bytes of one KD031 data stream into a readable reading. ComputeDataStream copies the
 * stream's DataStreamLength bytes out of the frame at offset and keeps them as hex. It reads the
 * same span as a number through GetValue, then looks the stream's id up in DATA_STREAMS for
 * description, unit, factor and offset. The reading is the raw number times the factor plus the
 * offset, rounded to three places, and the returned text is what the stream adds to the report
 * details. The stream object is dynamic, so its property names and types are only checked when the
 * code runs.
 */
using System;
using System.Collections.Generic;

namespace QuariVan
{
    public partial class CanbusKD031DataConverter
    {
        /// <summary>
        /// The KD031 data streams by id: description, unit, and the factor and offset that turn the
        /// raw value into the unit. Factors follow the J1939 parameter an id is named after; the
        /// voltage takes the 0.1 V step of the OBD voltage; other ids are kept as they come.
        /// </summary>
        private static readonly Dictionary<int, (string Description, string Unit, double Factor, double Offset)> DATA_STREAMS = new()
        {
            { CanbusConstants.KD031_DATA_ID_HF_ENGINE_SPEED, ("Engine Speed", "rpm", 0.125, 0) },
            { CanbusConstants.KD031_DATA_ID_HF_WHEEL_BASED_VEHICLE_SPEED, ("Wheel Based Vehicle Speed", "km/h", 1.0 / 256, 0) },
            { CanbusConstants.KD031_DATA_ID_HF_TOTAL_VEHICLE_DISTANCE, ("Total Vehicle Distance", "km", 0.125, 0) },
            { CanbusConstants.KD031_DATA_ID_HF_HIGH_RESOLUTION_TOTAL_VEHICLE_DISTANCE, ("High Resolution Total Vehicle Distance", "km", 0.005, 0) },
            { CanbusConstants.KD031_DATA_ID_HF_ENGINE_COOLANT_TEMPERATURE, ("Engine Coolant Temperature", "Degree Celcius", 1, -40) },
            { CanbusConstants.KD031_DATA_ID_HF_ENGINE_TOTAL_FUEL_USED_DIESEL, ("Engine Total Fuel Used (Diesel)", "L", 0.5, 0) },
            { CanbusConstants.KD031_DATA_ID_HF_FUEL_LEVEL_1, ("Fuel Level 1", "%", 0.4, 0) },
            { CanbusConstants.KD031_DATA_ID_HF_ACCUMULATED_MILEAGE, ("Accumulated Mileage", "km", 1, 0) },
            { CanbusConstants.KD031_DATA_ID_HF_CUMULATIVE_FUEL_CONSUMPTION, ("Cumulative Fuel Consumption", "L", 1, 0) },
            { CanbusConstants.JIMI_DATA_ID_MALFUNCTION_INDICATOR_LAMP, ("Malfunction Indicator Lamp", "", 1, 0) },
            { CanbusConstants.JIMI_DATA_ID_ENGINE_TORQUE_MODE, ("Engine Torque Mode", "", 1, 0) },
            { CanbusConstants.JIMI_DATA_ID_ENGINE_PERCENT_LOAD_AT_CURRENT_SPEED, ("Engine Percent Load At Current Speed", "%", 1, 0) },
            { CanbusConstants.JIMI_DATA_ID_ENGINE_TURBOCHARGER_BOOST, ("Engine Turbocharger Boost Pressure", "kPa", 2, 0) },
            { CanbusConstants.JIMI_DATA_ID_ACCELERATOR_PEDAL_POSITION_1, ("Accelerator Pedal Position 1", "%", 0.4, 0) },
            { CanbusConstants.JIMI_DATA_ID_ENGINE_THROTTLE_VALVE_1_POSITION_1, ("Engine Throttle Valve 1 Position 1", "%", 0.4, 0) },
            { CanbusConstants.JIMI_DATA_ID_ENGINE_INTAKE_AIR_MASS_FLOW_RATE, ("Engine Intake Air Mass Flow Rate", "kg/h", 0.05, 0) },
            { CanbusConstants.JIMI_DATA_ID_BAROMETRIC_PRESSURE, ("Barometric Pressure", "kPa", 0.5, 0) },
            { CanbusConstants.JIMI_DATA_ID_PTO_GOVERNOR_STATE, ("PTO Governor State", "", 1, 0) },
            { CanbusConstants.JIMI_DATA_ID_TIME_SINCE_ENGINE_START, ("Time Since Engine Start", "s", 1, 0) },
            { CanbusConstants.JIMI_DATA_ID_INTAKE_MANIFOLD_TEMPERATURE, ("Intake Manifold Temperature", "Degree Celcius", 1, -40) },
            { CanbusConstants.JIMI_DATA_ID_ACTUAL_ENGINE_PERCENT_TORQUE, ("Actual Engine Percent Torque", "%", 1, -125) },
            { CanbusConstants.JIMI_DATA_ID_ENGINE_TOTAL_HOURS_OPERATION, ("Engine Total Hours Of Operation", "h", 0.05, 0) },
            { CanbusConstants.JIMI_DATA_ID_VOLTAGE, ("Voltage", "V", 0.1, 0) },
            { CanbusConstants.JIMI_DATA_ID_ENGINE_RUNNING_TIME, ("Engine Running Time", "s", 1, 0) },
            { CanbusConstants.JIMI_DATA_ID_STIRRING_WHEEL_ANGLE, ("Steering Wheel Angle", "rad", 1.0 / 1024, -31.374) },
            { CanbusConstants.JIMI_DATA_ID_YAW_RATE, ("Yaw Rate", "", 1, 0) },
            { CanbusConstants.JIMI_DATA_ID_LATERAL_ACCELERATION, ("Lateral Acceleration", "", 1, 0) },
            { CanbusConstants.JIMI_DATA_ID_LONGITUDINAL_ACCELERATION, ("Longitudinal Acceleration", "", 1, 0) },
            { CanbusConstants.JIMI_DATA_ID_TOTAL_FUEL_USED_GASEUOS, ("Total Fuel Used (Gaseous)", "kg", 0.5, 0) },
            { CanbusConstants.JIMI_DATA_ID_HYBRID_BATTERY_PACK_REMAINING_CHARGE, ("Hybrid Battery Pack Remaining Charge", "%", 1, 0) },
            { CanbusConstants.JIMI_DATA_ID_ENGINE_FUEL_RATE, ("Engine Fuel Rate", "", 1, 0) },
            { CanbusConstants.JIMI_DATA_ID_ENGINE_INSTANTANEUOS_FUEL_ECONOMY, ("Engine Instantaneous Fuel Economy", "", 1, 0) },
            { CanbusConstants.JIMI_DATA_ID_ENGINE_AVERAGE_FUEL_ECONOMY, ("Engine Average Fuel Economy", "", 1, 0) },
            { CanbusConstants.JIMI_DATA_ID_SEAT_BELT_SWITCH, ("Seat Belt Switch", "", 1, 0) },
            { CanbusConstants.JIMI_DATA_ID_HIGH_RESOLUTION_ENGINE_TOTAL_FUEL_USED, ("High Resolution Engine Total Fuel Used", "L", 0.001, 0) }
        };

        /// <summary>
        /// Fills the stream's raw value (hex of its DataStreamLength bytes at offset), description,
        /// unit and converted value, and returns "description: value unit" for the report details.
        /// An id missing from the table keeps its bytes as UndefinedBytes, its raw number as the
        /// value, and returns "".
        /// </summary>
        public static string ComputeDataStream(byte[] bytes, int offset, dynamic dataStream)
        {
            int length = dataStream.DataStreamLength;
            byte[] B = new byte[length];
            // BlockCopy throws when offset plus length runs past the end of bytes, so the frame
            // must hold the whole stream.
            Buffer.BlockCopy(bytes, offset, B, 0, length);
            string hex = Helper.BytesToHex(B);
            dataStream.DataStreamValue = hex;
            // Cleared first so that only the unknown-id branch below leaves UndefinedBytes set,
            // even when the same object is filled again.
            dataStream.UndefinedBytes = null;

            // The number is read from the frame itself at the same offset and length, not from the
            // copy B.
            double value = GetValue(bytes, offset, length);
            // The cast binds the lookup to the table's int key; an id that isn't in the table
            // takes the branch below.
            if (!DATA_STREAMS.TryGetValue((int)dataStream.DataStreamID, out var stream))
            {
                dataStream.DataStreamDescription = "Undefined";
                dataStream.DataStreamUnit = "";
                // An unknown id keeps its raw number with no factor or offset applied, and its hex
                // is also put in UndefinedBytes.
                dataStream.DataStreamValueConverted = value;
                dataStream.UndefinedBytes = hex;
                return "";
            }

            // Example: Engine Speed raw 12000 gives 12000 × 0.125 = 1500 rpm; Engine Coolant
            // Temperature raw 90 gives 90 × 1 − 40 = 50; Steering Wheel Angle raw 32128 gives
            // 31.375 − 31.374 = 0.001 rad. Math.Round rounds halves to even at the third place.
            double converted = Math.Round(value * stream.Factor + stream.Offset, 3);
            dataStream.DataStreamDescription = stream.Description;
            dataStream.DataStreamUnit = stream.Unit;
            dataStream.DataStreamValueConverted = converted;
            // TrimEnd drops the space that an empty unit leaves, so Seat Belt Switch raw 1 reads
            // "Seat Belt Switch: 1". The number is formatted with the current culture, so its
            // decimal separator can vary.
            return $"{stream.Description}: {converted} {stream.Unit}".TrimEnd();
        }
    }
}
