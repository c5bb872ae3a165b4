/*
 * Adds Tramigo state to a TMClient: a binary-mode flag, the last processed result, and an
 * IncompleteDataManager created with the client and kept for its lifetime.
 */
namespace QuariVan
{
    public class TramigoClient : TMClient, ITramigoClient
    {
        private IncompleteDataManager _incompleteData;
        private bool _isBinaryMode;

        public TramigoClient(ITcpClientAdapter connection) : base(connection)
        {
            _incompleteData = new IncompleteDataManager();
        }

        public bool IsBinaryMode
        {
            get { return _isBinaryMode; }
            set { _isBinaryMode = value; }
        }
        public TramigoProcessedData LastTramigoProcessedData { get; set; }
        public IncompleteDataManager IncompleteData { get { return _incompleteData; } }
    }
}
