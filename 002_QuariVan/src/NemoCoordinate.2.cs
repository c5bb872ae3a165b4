using System;

namespace QuariVan
{
    /// <summary>
    /// A coarse position used to give a Nemo converter a GPS aid (the ACOO command). Latitude and
    /// longitude are decimal degrees (north/east positive). Altitude is the ellipsoidal elevation in
    /// whole meters.
    /// </summary>
    public class NemoCoordinate
    {
        public double Latitude { get; }

        public double Longitude { get; }

        /// <summary>
        /// Whole meters only; callers with no elevation pass 0.
        /// </summary>
        public int EllipsoidalElevationMeters { get; }

        public NemoCoordinate(double latitude, double longitude, int ellipsoidalElevationMeters)
        {
            Latitude = latitude;
            Longitude = longitude;
            EllipsoidalElevationMeters = ellipsoidalElevationMeters;
        }

        /// <summary>
        /// Latitude as signed degrees x 100000, as required by the firmware.
        /// </summary>
        public long NativeLatitude => (long)Math.Round(Latitude * 100000d);

        /// <summary>
        /// Longitude as signed degrees x 100000, as required by the firmware.
        /// </summary>
        public long NativeLongitude => (long)Math.Round(Longitude * 100000d);
    }
}
