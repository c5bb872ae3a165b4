
/*
 * Server variant whose client factory wraps the given TCP adapter in a TramigoClient; both
 * constructors only forward their arguments to the base.
 */
namespace QuariVan
{
    public class TramigoServer : TMServer
    {
        //Constructor
        public TramigoServer(string ip, int port) : base(ip, port) {
        }

        public TramigoServer(string ip, int port, TcpConnectionOptions options) : base(ip, port, options) {
        }

        protected override ITMClient initializeTmClient(ITcpClientAdapter tcpClient)
        {
            return new TramigoClient(tcpClient) ;
        }
    }
}
