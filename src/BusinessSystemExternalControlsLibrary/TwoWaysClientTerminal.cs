namespace NoahInternetUpdatePlugin
{
    using System;
    using System.Collections;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Tcp;
    using System.Runtime.Serialization.Formatters;

    public class TwoWaysClientTerminal
    {
        // this object used to register and unregister the channel on time
        private TcpChannel m_Channel;

        /// <summary>
        /// Connect to the remote object and return it
        /// </summary>
        /// <typeparam name="T">Remote Object type</typeparam>
        /// <param name="serverName">the server name</param>
        /// <param name="tcpChannelName">the named tcp channel</param>
        /// <param name="port">the port</param>
        /// <param name="distributedObjectName">the distributed object name</param>
        /// <returns></returns>
        
        public T Connect<T>(string serverName, int port, string distributedObjectName, string tcpChannelName)
        {
            // Each Connect registers a new channel and overwrites the stored one, so Disconnect
            // can only unregister the most recent channel. Registering a second channel under a
            // name that is already registered throws.
            this.m_Channel  = this.CreateTcpChannel(tcpChannelName);
            ChannelServices.RegisterChannel(this.m_Channel, false);

            string Url = String.Format("tcp://{0}:{1}/{2}", serverName, port, distributedObjectName);

            // Returns a proxy without contacting the server. Connection failures only show up on
            // the first call through it.
            return (T)Activator.GetObject(typeof(T), Url);
        }


        /// <summary>
        /// Create the tcp channel
        /// </summary>
        /// <returns></returns>
        private TcpChannel CreateTcpChannel(string tcpChannelName)
        {            
            // first passed object is used to receive the responses
            BinaryServerFormatterSinkProvider ServerFormatterSink = new BinaryServerFormatterSinkProvider();
            ServerFormatterSink.TypeFilterLevel = TypeFilterLevel.Low;
            BinaryClientFormatterSinkProvider ClientFormatterSink = new BinaryClientFormatterSinkProvider();
            IDictionary properties = new Hashtable();
            properties["name"] = tcpChannelName;
            // Port 0 lets the system choose a free local port, which the server uses to send
            // responses back.
            properties["port"] = 0;
            return new TcpChannel(properties, ClientFormatterSink, ServerFormatterSink);
        }

        /// <summary>
        /// Disconnect the channel to release the connection
        /// </summary>
        public void Disconnect()
        {
            if (this.m_Channel != null)
            {
                // The field is not cleared afterwards. Call this once per Connect.
                ChannelServices.UnregisterChannel(this.m_Channel);
            }
        }  
    }
}
