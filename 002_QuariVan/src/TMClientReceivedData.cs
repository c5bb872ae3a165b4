using System.Linq;
using System.Text;

using NLog;

namespace QuariVan
{
    /// <summary>
    /// Received data for TMClient
    /// </summary>
    public class TMClientReceivedData
    {
        protected byte[] _data;
        protected ITMClient _client;

        protected byte[] _revertedData;

        /// <summary>
        /// Data as bytes array
        /// </summary>
        public byte[] Data { get { return _data; } }
        /// <summary>
        /// TMClient object
        /// </summary>
        public ITMClient Client { get { return _client; } }



        public TMClientReceivedData(ITMClient client, byte[] data)
        {
            _client = client;
            // The array is kept, not copied, so later changes to it show through Data.
            _data = data;
        }

        public TMClientReceivedData(TMClientReceivedData tmClientReceivedData)
        {
            _client = tmClientReceivedData.Client;
            // Shares the source's array, so both objects read the same bytes.
            _data = tmClientReceivedData.Data;
        }

        /// <summary>
        /// Gets hex string value from bytes array of Data
        /// </summary>
        public string DataString
        {
            get
            {
                string str = Helper.BytesToHex(_data);
                return str;
            }
        }

        /// <summary>
        /// Gets the string based on ASCII conversion
        /// </summary>
        public string ToASCII()
        {
            // Bytes above 0x7F come out as '?'.
            return System.Text.Encoding.ASCII.GetString(_data);
        }

        protected static ILogger logger = LogManager.GetCurrentClassLogger();
    }
}
