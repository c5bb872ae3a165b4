namespace QuariVan
{
    /// <summary>
    /// The TF firmware file has the layout of the Tramigo .fw file: the same YModem packets are
    /// made for every device type.
    /// </summary>
    public class TramigoFwFileFactory : ITramigoFwFileFactory
    {
        public ITramigoFwFile Make(string path, EDeviceType deviceType)
        {
            return new TramigoFwFile(path);
        }
    }
}
