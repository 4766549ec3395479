/*
 * Reaches a download service in another process over .NET Remoting IPC and relays its status
 * messages to local subscribers. Most public operations first call SetUpRemoting if no proxy is
 * held, then call the matching method on the remote object, and close the channel in a finally
 * block, so each call builds and tears down its own channel. ReInitDownloadService is the
 * exception: it leaves the connection open for the next call to reuse. Download calls hand the
 * service a CCallback object by reference; the service's messages come back through it and are
 * passed on to MessageFromService, with null or empty messages dropped at each step.
 * InternetUpdatable is a serializable record of a program name, a build string and two flags.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting;
using RemotingTwoWay.App.Globals;

namespace NoahInternetUpdatePlugin
{
    /// <summary>
    /// Serializable so instances can be copied by value across the remoting boundary; Selected
    /// reads and writes the _Update field.
    /// </summary>
    [Serializable]
    public class InternetUpdatable
    {
        String _PrgName;
        String _BuildNo;
        Boolean _Update;
        Boolean _IsDownloaded;

        public String PrgName { get { return _PrgName; } set { _PrgName = value; } }
        public String Build { get { return _BuildNo; } set { _BuildNo = value; } }
        public Boolean Selected { get { return _Update; } set { _Update = value; } }
        public Boolean IsDownloaded { get { return _IsDownloaded; } set { _IsDownloaded = value; } } 
    }

    [Serializable]
    public class RemotingClient
    {
        public delegate void MessageDelegate(String status);
        public event MessageDelegate MessageFromService;
        /// <summary>
        /// Proxy to the remote service; null means no channel is set up, and each public method
        /// checks it to decide whether to connect first.
        /// </summary>
        private IRemotingDistributableObject _ServerObj = null;
        private Boolean _IsRemoted = false;
        /// <summary>
        /// Kept so CloseRemoting can unregister the same channel that SetUpRemoting registered.
        /// </summary>
        IpcChannel ipcCh = null;
        
        public RemotingClient()
        {
        }

        /// <summary>
        /// Unlike ReInitServer, this does not close the channel afterwards, so later calls find
        /// _ServerObj set and reuse the connection.
        /// </summary>
        public void ReInitDownloadService()
        {
            if (_ServerObj == null)
            {
                SetUpRemoting();

            }
            if (_ServerObj != null)
            {
                _ServerObj.ReInitDownloadService();
            }
        }

        public bool IsRemotingEnabled
        {
            get { return _IsRemoted; }
        }

        /// <summary>
        /// Clears the proxy and flag even when no channel was registered, so the next call always
        /// starts from a fresh setup.
        /// </summary>
        public void CloseRemoting()
        {
            try
            {
                if (ipcCh != null)
                {
                    ChannelServices.UnregisterChannel(ipcCh);
                }

                _ServerObj = null;
                _IsRemoted = false;
                
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public void SetUpRemoting()
        {
            try
            {
                BinaryServerFormatterSinkProvider serverProv = //Provides the message dispatch logic
                    new BinaryServerFormatterSinkProvider();
                // Low limits which types the server sink will deserialize from incoming calls,
                // such as the service calling back into CCallback.
                serverProv.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;

                BinaryClientFormatterSinkProvider clientProv =
                    new BinaryClientFormatterSinkProvider();

                // Creating the IDictionary to set the port on the channel instance.
                Hashtable ipcProps = new Hashtable();
                ipcProps["name"] = "ipc";
                // A new Guid on each setup means repeated setup and close cycles never register
                // the same port name twice.
                ipcProps["portName"] = Guid.NewGuid().ToString(); // a port of its own, to receive the callbacks
                // Passing the server provider lets this client channel also accept incoming calls,
                // which is how CCallback receives messages.
                ipcCh = new IpcChannel(ipcProps, null, serverProv);

                // Register the channel.
                ChannelServices.RegisterChannel(ipcCh, false);

                string url = "ipc://IPChannelInternetUpdate/NoahDownloadRemoteObj";

                // GetObject only builds a proxy and does not contact the service, so a service
                // that is not running shows up as an exception on the first remote call.
                _ServerObj = (IRemotingDistributableObject)Activator.GetObject(
                                          typeof(IRemotingDistributableObject), url);

                _IsRemoted = true;
            }
            catch (System.Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// If the remote call throws, the finally block still closes the channel and the exception
        /// propagates; false is returned only when no proxy was obtained.
        /// </summary>
        public bool IsWebServiceRunning()
        {
            try
            {
                if (_ServerObj == null)
                {
                    SetUpRemoting();

                }
                if (_ServerObj != null)
                {
                    return _ServerObj.IsWebServiceRunning();
                }
            }
            finally
            {
                CloseRemoting();
            }
            return false;
        }

        /// <summary>
        /// Returns 0 when no proxy is available; otherwise it returns whatever count the service
        /// reports.
        /// </summary>
        public int CheckForNewUpdates()
        {
            int retVal = 0;
            try
            {
                if (_ServerObj == null)
                {
                    SetUpRemoting();

                }
                if (_ServerObj != null)
                {
                    retVal = _ServerObj.CheckForNewUpdates();
                }
            }
            finally
            {
                CloseRemoting();
            }
            return retVal;
        }

        public bool StartLocalHttpServer(String httpPath)
        {
            bool retVal = false;
            try
            {
                if (_ServerObj == null)
                {
                    SetUpRemoting();

                }
                if (_ServerObj != null)
                {
                    retVal = _ServerObj.StartLocalHttpServer(httpPath);
                }
            }
            finally
            {
                CloseRemoting();
            }
            return retVal;

        }
        public bool StopLocalHttpServer()
        {
            bool retVal = false;
            try
            {
                if (_ServerObj == null)
                {
                    SetUpRemoting();
                }
                if (_ServerObj != null)
                {
                    retVal = _ServerObj.StopLocalHttpServer();
                }
            }
            finally
            {
                CloseRemoting();
            }
            return retVal;
        }
       

        public void DownloadSpecifBuild(String build)
        {
            try
            {
                if (_ServerObj == null)
                {
                    SetUpRemoting();

                }

                if (_ServerObj != null)
                {
                    // The handler is attached before the remote call so that any status messages
                    // sent during the download reach this class's MessageFromService.
                    CCallback cCallback = new CCallback();
                    cCallback.MessageFromService +=new CCallback.MessageDelegate(cCallback_MessageFromService);
                    _ServerObj.DownloadSpecifBuild(build,cCallback);
                }
            }
            finally
            {
                CloseRemoting();
            }

        }

        public void DownloadSpecifBuild(String build,String program)
        {
            try
            {
                if (_ServerObj == null)
                {
                    SetUpRemoting();
                }

                if (_ServerObj != null)
                {
                    CCallback cCallback = new CCallback();
                    cCallback.MessageFromService += new CCallback.MessageDelegate(cCallback_MessageFromService);
                    _ServerObj.DownloadSpecifBuild(build, program,cCallback);
                }
            }
            finally
            {
                CloseRemoting();
            }

        }

        public void DownloadSpecifBuild(String build, String program, String remoteUrl)
        {
            try
            {
                if (_ServerObj == null)
                {
                    SetUpRemoting();

                }

                if (_ServerObj != null)
                {

                    CCallback cCallback = new CCallback();
                    cCallback.MessageFromService += new CCallback.MessageDelegate(cCallback_MessageFromService);
                    // remoteUrl is passed second and program third, the reverse of this method's
                    // own parameter order.
                    _ServerObj.DownloadSpecifBuild(build, remoteUrl, program,cCallback);
                }
            }
            finally
            {
                CloseRemoting();
            }

        }

        /// <summary>
        /// Same remote call as ReInitDownloadService, but it closes the channel afterwards.
        /// </summary>
        public void ReInitServer()
        {
            try
            {
                if (_ServerObj == null)
                {
                    SetUpRemoting();

                }

                if (_ServerObj != null)
                {

                    _ServerObj.ReInitDownloadService();
                }
            }
            finally
            {
                CloseRemoting();
            }

        }


        /// <summary>
        /// Public handler for CCallback messages; it repeats the empty check so that callers
        /// invoking it directly get the same filtering.
        /// </summary>
        public void cCallback_MessageFromService(string message)
        {
            if (String.IsNullOrEmpty(message))
            {
                return;
            }

            if (MessageFromService != null)
            {
                MessageFromService(message);
            }
       }
    }

    /// <summary>
    /// MarshalByRefObject makes the service receive a proxy instead of a copy, so its calls to
    /// Callback run in this process over the client's IPC channel.
    /// </summary>
    public class CCallback: MarshalByRefObject, ICallback
    {
        public delegate void MessageDelegate(String status);
        public event MessageDelegate MessageFromService;

        /// <summary>
        /// A null lease gives the object an unlimited remoting lifetime, so the service's proxy
        /// does not expire during a long download.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }

        public void Callback(String status)
        {
            if (String.IsNullOrEmpty(status))
            {
                return;
            }

            if (MessageFromService != null)
            {              
                MessageFromService(status);
            }
        }
    }
}
