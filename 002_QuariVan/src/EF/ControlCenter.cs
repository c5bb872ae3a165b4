using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    /// <summary>
    /// Stores per-device control configuration including speed threshold, immobilizer and ignition settings.
    /// </summary>
    [Table("control_center")]
    public class ControlCenter
    {
        public const string IGNITION_SOURCE_INPUT1 = "input1";
        public const string IGNITION_SOURCE_SHOCKSENSOR = "shock_sensor";

        [Key]
        public int id { get; set; }
        public DateTime? created_at { get; set; }
        public DateTime? updated_at { get; set; }
        public int device_id { get; set; }

        /// <summary>
        /// Immobilizer configuration JSON
        /// </summary>
        public string immobilizer { get; set; }

        /// <summary>
        /// Speed threshold configuration JSON
        /// {"value": float | "off", ...}
        /// </summary>
        public string speed { get; set; }

        /// <summary>
        /// Other control settings JSON
        /// </summary>
        public string others { get; set; }

        /// <summary>
        /// Ignition detection configuration JSON
        /// {"source": "input1" | "shock_sensor"}
        /// </summary>
        public string ignition { get; set; }

        /// <summary>
        /// Parse the speed JSON and return the configuration object
        /// </summary>
        public JObject ParseSpeed()
        {
            // Empty or null speed means no configuration; malformed JSON throws from JObject.Parse
            // instead of returning null.
            if (!string.IsNullOrEmpty(speed))
            {
                return JObject.Parse(speed);
            }
            return null;
        }

        /// <summary>
        /// Check if speed threshold is set (not "off")
        /// </summary>
        public bool IsSpeedEnabled()
        {
            var speedConfig = ParseSpeed();
            // Any present value other than the literal "off" counts as enabled, including a
            // non-numeric string, for which GetSpeedValue still returns null.
            return speedConfig != null
                && speedConfig["value"] != null
                && speedConfig["value"].ToString() != "off";
        }

        /// <summary>
        /// Get the speed threshold value
        /// </summary>
        /// <returns>Speed threshold, or null if not set or not numeric</returns>
        public double? GetSpeedValue()
        {
            var speedConfig = ParseSpeed();
            if (speedConfig != null && speedConfig["value"] != null)
            {
                double value;
                // TryParse follows the current culture, so a value such as "80.5" read under a
                // comma-decimal culture may parse differently or fail.
                if (double.TryParse(speedConfig["value"].ToString(), out value))
                {
                    return value;
                }
            }
            return null;
        }

        /// <summary>
        /// Get the configured ignition source. Defaults to "input1" if not set.
        /// </summary>
        public string GetIgnitionSource()
        {
            // Without an ignition JSON, a "source" field or a non-empty source, the result is
            // IGNITION_SOURCE_INPUT1; an unknown non-empty string is returned as is.
            string source = IGNITION_SOURCE_INPUT1;
            JObject ignitionConfig = null;
            if (!string.IsNullOrEmpty(ignition))
            {
                ignitionConfig = JObject.Parse(ignition);
            }
            if (ignitionConfig != null && ignitionConfig["source"] != null)
            {
                var configured = ignitionConfig["source"].ToString();
                if (!string.IsNullOrEmpty(configured))
                {
                    source = configured;
                }
            }
            return source;
        }
    }
}
