// Stand-in for the Noah 4 Update service: publishes its remote object on the IPC channel that the plug-in calls.
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Threading;

namespace NoahUpdateService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: NoahUpdateService.exe <update-folder>");
                Environment.Exit(2);
            }
            var serverProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
            var channel = new IpcChannel(new Hashtable { { "portName", "IPChannelInternetUpdate" } }, new BinaryClientFormatterSinkProvider(), serverProvider);
            ChannelServices.RegisterChannel(channel, false);
            RemotingServices.Marshal(new NoahDownloadRemoteObj(args[0]), "NoahDownloadRemoteObj");
            Console.WriteLine("Noah 4 Update service stand-in ready: ipc://IPChannelInternetUpdate/NoahDownloadRemoteObj, updates from " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
