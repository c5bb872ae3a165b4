using NLog;
using System.Linq;
using System.Net.Sockets;

namespace QuariVan
{
    /// <summary>
    /// Client from the Tramigo Connection. In addition to a regular TMClient, this client keeps the transmission mode,
    /// the last processed data and the incomplete data received so far.
    /// </summary>
    public class TramigoClient : TMClient, ITramigoClient
    {
        /// <summary>
        /// Holds partial data received so far, kept per connection.
        /// </summary>
        IncompleteDataManager _incompleteData;
        public TramigoClient(ITcpClientAdapter connection) : base(connection)
        {
            _incompleteData = new IncompleteDataManager();
        }

        /// <summary>
        /// Starts as false, so text mode is assumed until it is set to true.
        /// </summary>
        private bool _isBinaryMode = false;


        /// <summary>
        /// Flag indicating that the transmission is BINARY type, rather than ASCII SMS TEXT type.
        /// </summary>
        public bool IsBinaryMode
        {
            get { return _isBinaryMode; }
            set { _isBinaryMode = value; }
        }

        public TramigoProcessedData LastTramigoProcessedData { get; set; }

        public IncompleteDataManager IncompleteData { get { return _incompleteData; } }
    }

}
