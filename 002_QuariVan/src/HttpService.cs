/*
 * Hosted service that ties the injected web server to the host's lifetime. It starts the server
 * with the application configuration when the host starts and stops it when the host stops.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuariVan
{
    class HttpService : IHostedService
    {
        IConfiguration _conf;
        IWebServer _webServer;

        public HttpService(IConfiguration conf, IWebServer webServer)
        {
            _conf = conf;
            _webServer = webServer;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The configuration is handed over at start, not at construction.
            _webServer.Start(_conf);
            Console.WriteLine("HttpServer Start");
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _webServer.Stop();
            return Task.CompletedTask;
        }
    }
}
