/*
 * Starts one gateway with every service family enabled, then checks that each family's TCP port
 * accepts a connection and the HTTP URL answers.
 */
using System.Net.Sockets;
using Xunit;

namespace QuariVan.Tests;

public class StartTests
{
    static readonly string[] Everything =
    {
        "Http", "Tramigo", "ObdCTK", "ObdQLK", "ObdTKS", "ElraTraG0", "G501", "G500M", "C32", "FCTTM", "Jimi", "G900LS", "BlackRock", "Nemo"
    };

    [Fact]
    public void Start_WithEveryServiceEnabled_ListensOnEveryPortAndHttp()
    {
        // Start waits until each ListenPort<X> and BindHttpUrl accepts a connection.
        using var gateway = Gateway.Start(Everything);
        // "Http" has no TCP port, so it is skipped here and checked through HttpUrl below.
        foreach (var family in Everything.Skip(1))
        {
            using var client = new TcpClient("127.0.0.1", gateway.Port(family));
            Assert.True(client.Connected, family);
        }
        using var http = new HttpClient();
        Assert.NotNull(http.GetAsync(gateway.HttpUrl).Result);
    }
}
