/*
 * Starts one ApiStandIn on a loopback port and shares it, as an xUnit class fixture, with every
 * test in the class until Dispose closes it. FreePort binds port 0 so the system picks a free
 * port, reads it and releases it.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Wrapper.Tests
{
    // Starts the stand-in for the maker's services (stubs/ApiStandIn) on a free loopback port
    public class StandInFixture : IDisposable
    {
        public Stubs.ApiStandIn StandIn { get; }
        public string Url { get; }

        public StandInFixture()
        {
            Url = "http://localhost:" + FreePort() + "/";
            StandIn = new Stubs.ApiStandIn(Url);
            StandIn.Start();
        }

        public static int FreePort()
        {
            TcpListener _probe = new TcpListener(IPAddress.Loopback, 0);
            _probe.Start();
            int _port = ((IPEndPoint)_probe.LocalEndpoint).Port;
            _probe.Stop();
            return _port;
        }

        public void Dispose()
        {
            StandIn.Stop();
        }
    }
}
