/*
 * Exercises the WCF server and client wrappers end to end. Each test instance starts a server on a
 * free loopback port, points a client at it, and closes the server when disposed. The tests cover
 * a successful call, how a server failure reaches InvokeRethrow and Invoke, retrying a Listen that
 * failed, and a client with no address or an unsupported scheme.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Cyvoto.CertManager;
using Cyvoto.ServiceModel;
using Xunit;

namespace Cyvoto.Tests
{
    /// <summary>
    /// The elevated helper's plumbing as ServerMode and Elevation use it, over net.tcp on the
    /// loopback address (Mono has no net.pipe) and without security.
    /// </summary>
    public class ElevationHostTests : IDisposable
    {
        readonly WCFServerSide _server = new WCFServerSide(typeof(IAdministrativeActions), typeof(AdministrativeActions), false);
        readonly WCFClientSide<IAdministrativeActions> _client = new WCFClientSide<IAdministrativeActions>(false);

        public ElevationHostTests()
        {
            // Port 0 asks the system for any free port; the listener is stopped at once so the
            // server can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var address = new Uri("net.tcp://127.0.0.1:" + port + "/ElevationHost");
            _server.Listen(address, address);
            _client.Address = address;
        }

        public void Dispose()
        {
            _server.Close();
        }

        [Fact]
        public void ACallReturnsTheServersResult()
        {
            UsersAndGroupsInterop.USER_INFO_1[] users = null;
            _client.InvokeRethrow(s => users = s.GetAllUsers(null));

            // Names come back as host name, a backslash, then the account, so this passes only on
            // a machine that has a root account.
            Assert.Contains(Dns.GetHostName() + "\\root", users.Select(u => u.name));
        }

        [Fact]
        public void AServerSideFailureIsAFaultForInvokeRethrowAndAMessageForInvoke()
        {
            // Mono's server sends a plain FaultException with a generic reason, Windows with the
            // decoded error; either way Invoke answers with the fault's message.
            var fault = Assert.Throws<FaultException>(() => _client.InvokeRethrow(s => s.GetFullName(null, "no-such-account")));

            // Invoke does not throw here; it returns the fault's message text instead.
            Assert.Equal(fault.Message, _client.Invoke(s => s.GetFullName(null, "no-such-account")));
        }

        [Fact]
        public void AListenThatCannotOpenThrowsAndALaterListenOpens()
        {
            // The port is held by another listener, so the first Listen cannot open.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = new Uri("net.tcp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/ElevationHost");
            var server = new WCFServerSide(typeof(IAdministrativeActions), typeof(AdministrativeActions), false);
            try
            {
                // ThrowsAny accepts any exception type, because the test pins down only that
                // Listen fails while the port is taken.
                Assert.ThrowsAny<Exception>(() => server.Listen(address, address));

                listener.Stop();
                server.Listen(address, address);
                var client = new WCFClientSide<IAdministrativeActions>(false) { Address = address };
                client.InvokeRethrow(s => s.GetAllUsers(null));
            }
            finally
            {
                // Stopping the listener a second time does nothing, so the port is released
                // whichever step failed.
                listener.Stop();
                server.Close();
            }
        }
    }

    public class WCFClientSideTests
    {
        [Fact]
        public void WithoutAnAddressOrWithAnUnsupportedSchemeNothingIsCalled()
        {
            var client = new WCFClientSide<IAdministrativeActions>(false);
            // The two entry points differ on a missing address: Invoke returns this text, while
            // InvokeRethrow throws ArgumentNullException.
            Assert.Equal("Address is empty", client.Invoke(s => s.GetAllUsers(null)));
            Assert.Throws<ArgumentNullException>(() => client.InvokeRethrow(s => s.GetAllUsers(null)));

            // An ftp address is refused with NotSupportedException.
            client.Address = new Uri("ftp://127.0.0.1/ElevationHost");
            Assert.Throws<NotSupportedException>(() => client.InvokeRethrow(s => s.GetAllUsers(null)));
        }
    }
}
