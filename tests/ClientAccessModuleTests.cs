/*
 * Tests the client access module through IKOAS_CamCom against one PcasServer that serves
 * "Printing" and "Scanning" on loopback. Each test connects through Connected with an explicit
 * "host:port", calls the module, and checks what the server sent back. The server and its session
 * counter are static, so every test shares them, and session numbers depend on which tests ran
 * before.
 */
using System;
using System.Net;
using System.Net.Sockets;
using LannoNex.PCAS.CAM;
using LannoNex.PCAS.ServerInterface;
using LannoNex.PCAS.Stubs;
using Xunit;

namespace LannoNex.Tests
{
    public class ClientAccessModuleTests
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which LocalEndpoint reports once the listener
        /// has started.
        /// </summary>
        private static readonly int ourPort = ((IPEndPoint) PcasServer.Start(0, new[] { "Printing", "Scanning" }).LocalEndpoint).Port;
        private readonly IKOAS_CamCom myCam = new ClientAccessModuleComWrapper();

        private IKOAS_CamCom Connected()
        {
            // Starts true so that the check below proves Connect cleared it for a named server.
            bool automatic = true;
            Assert.True(myCam.Connect("Tests", "1.0", null, IntPtr.Zero, true, true, "127.0.0.1:" + ourPort, ref automatic));
            Assert.False(automatic);
            return myCam;
        }

        [Fact]
        public void ConnectReportsTheServer()
        {
            Assert.Equal("127.0.0.1", Connected().GetServerAddress());
            Assert.Equal(ourPort, myCam.GetServerPort());
        }

        [Fact]
        public void ListsTheServices()
        {
            string[] services;
            Assert.True(Connected().GetArrayOfServiceInformationStrings(out services));
            Assert.Equal(new[] { "Printing", "Scanning" }, services);
        }

        [Fact]
        public void OpensASessionOnEachServiceAndRunsACommandOnIt()
        {
            string[] sessions;
            Assert.True(Connected().OpenServicesByStringArrays(new[] { "Printing", "Scanning" }, out sessions));
            // Session numbers rise across all connections, so the first one is read, not assumed;
            // for example, a first of 5 gives "5 Printing" and "6 Scanning".
            uint first = uint.Parse(sessions[0].Split(' ')[0]);
            Assert.Equal(new[] { first + " Printing", first + 1 + " Scanning" }, sessions);

            object result;
            // The server answers with "service: command id with parameter".
            Assert.True(myCam.DoServiceCommand(first + 1, 7, "hello", out result));
            Assert.Equal("Scanning: command 7 with hello", result);
        }

        [Fact]
        public void CallsAfterDisposeFail()
        {
            string[] services;
            Connected().Dispose();
            Assert.False(myCam.GetArrayOfServiceInformationStrings(out services));
            Assert.Null(services);
        }

        [Fact]
        public void AMissingServerAnUnknownServiceAndAnUnknownSessionAreRefused()
        {
            // Starting and then stopping a listener leaves a port that nothing listens on, so the
            // TCP connect in Connect fails.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            closed.Stop();
            bool automatic = true;
            Assert.False(new ClientAccessModuleComWrapper().Connect("Tests", "1.0", null, IntPtr.Zero, false, true, "127.0.0.1:" + ((IPEndPoint) closed.LocalEndpoint).Port, ref automatic));

            string[] sessions;
            // The server refuses the whole request when any named service is not one of its own.
            Assert.False(Connected().OpenServicesByStringArrays(new[] { "Faxing" }, out sessions));
            object result;
            // The server refuses a session number that was never opened on this connection.
            Assert.False(myCam.DoServiceCommand(uint.MaxValue, 7, "hello", out result));
            Assert.Null(result);
        }
    }
}
