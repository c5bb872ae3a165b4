/*
 * Declares starting a web server from an IConfiguration and stopping it.
 */
using Microsoft.Extensions.Configuration;

namespace QuariVan {
    public interface IWebServer {
        void Start(IConfiguration config);
        void Stop();
    }
}
