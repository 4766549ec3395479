/*
 * Tests TwoWaysClientTerminal against .NET Remoting over TCP. The first test publishes a Greeter
 * on a server channel bound to a free loopback port, then connects, calls through the proxy and
 * disconnects. It checks that the client channel is registered under the given name while
 * connected and is gone afterwards. The second test connects only to get the client's callback
 * channel and hands it to Receiver.AssertChannelTakesPlainValuesOnly, which UpdateServiceTests
 * also uses. Channels and published objects are registered for the whole process, so each test
 * undoes its registrations in finally blocks.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security;
using Xunit;

namespace NoahInternetUpdatePlugin.Tests
{
    /// <summary>
    /// Derives from MarshalByRefObject, so a client gets a transparent proxy and each Greet call
    /// goes through the channel, not a local copy.
    /// </summary>
    public class Greeter : MarshalByRefObject
    {
        public string Greet(string name)
        {
            return "Hello " + name;
        }
    }

    /// <summary>
    /// An object that a peer reaches over a client's callback channel
    /// </summary>
    public class Receiver : MarshalByRefObject
    {
        /// <summary>
        /// Holds the last value Take accepted; the test reads it on the published instance itself
        /// to see which remote calls actually ran.
        /// </summary>
        public object Received;

        public void Take(object value)
        {
            Received = value;
        }

        /// <summary>
        /// A peer hands the receiver, published on the channel, first a string, then an object reference
        /// </summary>
        public static void AssertChannelTakesPlainValuesOnly(IChannelReceiver channel)
        {
            var receiver = new Receiver();
            // A fresh URI on each call keeps this publication from clashing with any other object
            // published in the same app domain.
            var uri = "Receiver" + Guid.NewGuid().ToString("N");
            RemotingServices.Marshal(receiver, uri);
            try
            {
                // The proxy is built from the channel's own URL for the URI, so the arguments of
                // every Take call are serialized and read back by that channel rather than passed
                // in memory.
                var peer = (Receiver)Activator.GetObject(typeof(Receiver), channel.GetUrlsForUri(uri)[0]);
                peer.Take("plain");
                Assert.Equal("plain", receiver.Received);
                // A MarshalByRefObject argument travels as an object reference; the channel must
                // refuse it with SecurityException, and the next assert shows that Take never ran,
                // because Received is still "plain".
                Assert.Throws<SecurityException>(() => peer.Take(new Greeter()));
                Assert.Equal("plain", receiver.Received);
            }
            finally
            {
                // Unpublishes the receiver even after a failed assert, so it does not stay
                // reachable for later tests.
                RemotingServices.Disconnect(receiver);
            }
        }
    }

    public class TwoWaysClientTerminalTests
    {
        [Fact]
        public void ConnectsCallsAndDisconnects()
        {
            // Port 0 lets the OS choose a free loopback port; the probe is stopped at once so the
            // server channel can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // With null sink providers the TCP channel uses its default formatters, and bindTo
            // keeps it on loopback. Its name must differ from the client channel name, because two
            // channels cannot be registered under one name.
            var server = new TcpChannel(new Hashtable { { "name", "greeterServer" }, { "port", port }, { "bindTo", "127.0.0.1" } }, null, null);
            ChannelServices.RegisterChannel(server, false);
            var served = new Greeter();
            RemotingServices.Marshal(served, "Greeter");
            try
            {
                var terminal = new TwoWaysClientTerminal();
                // The arguments are host, port, the object URI published above, and the name under
                // which the terminal registers its client channel.
                var greeter = terminal.Connect<Greeter>("localhost", port, "Greeter", "greeterClient");

                Assert.NotNull(ChannelServices.GetChannel("greeterClient"));
                Assert.True(RemotingServices.IsTransparentProxy(greeter));
                Assert.Equal("Hello Noah", greeter.Greet("Noah"));

                terminal.Disconnect();
                // Disconnect must unregister the named channel, which frees that name for a later
                // registration in the same process.
                Assert.Null(ChannelServices.GetChannel("greeterClient"));
            }
            finally
            {
                // The served object is unpublished before the server channel is unregistered,
                // whatever the asserts did.
                RemotingServices.Disconnect(served);
                ChannelServices.UnregisterChannel(server);
            }
        }

        [Fact]
        public void CallbackChannelTakesNoObjectReferences()
        {
            var terminal = new TwoWaysClientTerminal();
            // Nothing listens on port 1. The test never calls through the proxy and relies on
            // Connect returning without reaching a server, because only the channel it registers
            // is needed.
            terminal.Connect<Greeter>("localhost", 1, "Greeter", "callbackClient");
            try
            {
                // The cast requires the channel registered as "callbackClient" to be a receiving
                // channel, which is what lets a peer call back into this client.
                Receiver.AssertChannelTakesPlainValuesOnly((IChannelReceiver)ChannelServices.GetChannel("callbackClient"));
            }
            finally
            {
                // Unregisters the callback channel so the name is free again even when the
                // assertion fails.
                terminal.Disconnect();
            }
        }
    }
}
