/*
 * String fields named like the FW, DeviceID and Length groups of TKStarProcessor's payload
 * pattern.
 */
using QuariVan.EF;


namespace QuariVan
{
    public class TKStarProcessedData : ProcessedData
    {
        public string FW;
        public string DeviceId;
        public string Length;

        public TKStarProcessedData()
        {

        }
    }
}
