using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Xunit;

namespace NoahInternetUpdatePlugin.Tests
{
    public class Greeter : MarshalByRefObject
    {
        public string Greet(string name)
        {
            return "Hello " + name;
        }
    }

    public class TwoWaysClientTerminalTests
    {
        [Fact]
        public void ConnectsCallsAndDisconnects()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new TcpChannel(new Hashtable { { "name", "greeterServer" }, { "port", port }, { "bindTo", "127.0.0.1" } }, null, null);
            ChannelServices.RegisterChannel(server, false);
            var served = new Greeter();
            RemotingServices.Marshal(served, "Greeter");
            try
            {
                var terminal = new TwoWaysClientTerminal();
                var greeter = terminal.Connect<Greeter>("localhost", port, "Greeter", "greeterClient");

                Assert.NotNull(ChannelServices.GetChannel("greeterClient"));
                Assert.True(RemotingServices.IsTransparentProxy(greeter));
                Assert.Equal("Hello Noah", greeter.Greet("Noah"));

                terminal.Disconnect();
                Assert.Null(ChannelServices.GetChannel("greeterClient"));
            }
            finally
            {
                RemotingServices.Disconnect(served);
                ChannelServices.UnregisterChannel(server);
            }
        }
    }
}
