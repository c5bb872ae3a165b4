namespace QuariVan
{
    using System;

    /// <summary>
    /// A Nemo position fix expressed in decimal degrees, ready to be written into
    /// an ACOO command.
    /// </summary>
    /// <remarks>
    /// The native coordinates are integer units of 10<sup>-5</sup> degree.
    /// </remarks>
    public class NemoCoordinate
    {
        /// <summary>WGS84 latitude, decimal degrees (-90..90).</summary>
        public double Latitude { get; }

        /// <summary>WGS84 longitude, decimal degrees (-180..180).</summary>
        public double Longitude { get; }

        /// <summary>
        /// Height above the ellipsoid, metres. 0 when the source cannot provide one.
        /// </summary>
        public int EllipsoidalElevationMeters { get; }

        /// <summary>Initializes a new instance of the <see cref="NemoCoordinate"/> class.</summary>
        public NemoCoordinate(double latitude, double longitude, int ellipsoidalElevationMeters)
        {
            // Degrees are stored unscaled and are not range-checked here. The native properties
            // scale on read: 24.309934 × 100000 = 2430993.4, which rounds to 2430993. Exact
            // midpoints round to even.
            Latitude = latitude;
            Longitude = longitude;
            EllipsoidalElevationMeters = ellipsoidalElevationMeters;
        }

        /// <summary>Latitude in the Nemo's 10<sup>-5</sup> degree integer scale.</summary>
        public long NativeLatitude => (long)Math.Round(Latitude * 100000);

        /// <summary>Longitude in the Nemo's 10<sup>-5</sup> degree integer scale.</summary>
        public long NativeLongitude => (long)Math.Round(Longitude * 100000);
    }
}
