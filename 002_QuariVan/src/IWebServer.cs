/*
 * Contract for a web server that is started with an IConfiguration and stopped without arguments.
 */
using Microsoft.Extensions.Configuration;
namespace QuariVan
{
    public interface IWebServer
    {
        void Start(IConfiguration config);

        void Stop();
    }
}
