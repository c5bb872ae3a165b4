namespace QuariVan
{
    /// <summary>
    /// Typed views of the content fields the Jimi processors set; callers read them by name
    /// through the ProcessedData base.
    /// </summary>
    public class JimiProcessedData : ProcessedData
    {
        public byte Alarm => Get<byte>(nameof(Alarm));
        public DateTime LocalDateTime => Get<DateTime>(nameof(LocalDateTime));
        public bool GpsHasPositioned => Get<bool>(nameof(GpsHasPositioned));
        public double Latitude => Get<double>(nameof(Latitude));
        public double Longitude => Get<double>(nameof(Longitude));
        public byte Speed => Get<byte>(nameof(Speed));
        public int Course => Get<int>(nameof(Course));
        public byte VoltageLevel => Get<byte>(nameof(VoltageLevel));
        public bool AccOn => Get<bool>(nameof(AccOn));


        public JimiProcessedData()
        {

        }




    }
}
