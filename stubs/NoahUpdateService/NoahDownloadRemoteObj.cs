// Stand-in for the Noah 4 Update service's remote object. A local update folder stands in for HIMSA's update
// web server: <update-folder>/<product>/<build>/setup.exe, product "Noah 4" for Noah itself, else a module's name.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Himsa.Noah.BusinessAPI;
using NoahSystemCS_SharedLib;
using RemotingTwoWay.App.Globals;

namespace NoahUpdateService
{
    public class NoahDownloadRemoteObj : MarshalByRefObject, IRemotingDistributableObject
    {
        private const string NoahProduct = "Noah 4";
        private readonly string _updateFolder;
        private static readonly BusinessAPI _businessAPI = new BusinessAPI();
        private HttpListener _httpListener;

        public NoahDownloadRemoteObj(string updateFolder)
        {
            _updateFolder = updateFolder;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void ReInitDownloadService()
        {
        }

        public bool IsWebServiceRunning()
        {
            return Directory.Exists(_updateFolder);
        }

        /// <summary>
        /// Records the newest build of Noah 4 and of each installed module that is newer than the installed one
        /// </summary>
        /// <returns>how many were found</returns>
        public int CheckForNewUpdates()
        {
            var found = 0;
            var noah = BusinessAPI.GetNoahProperties().ClientVersion;
            var build = NewestBuild(NoahProduct, new Version(noah.FileMajorPart, noah.FileMinorPart, noah.FileBuildPart));
            if (build != null)
            {
                SaveConfiguration("NewNoah", "ProductName", NoahProduct);
                SaveConfiguration("NewNoah", "BuildNumber", build);
                SaveConfiguration("NewNoah", "FileName", "setup.exe");
                SaveConfiguration("NewNoah", "RemoteUrl", new Uri(Path.GetFullPath(Path.Combine(_updateFolder, NoahProduct, build))).AbsoluteUri);
                found++;
            }
            // id;name;version of each installed module, as the plug-in records them
            var modules = (GetConfiguration("UseInternetUpdate", "NoahModules") ?? string.Empty).Split(';');
            for (var i = 0; i + 2 < modules.Length; i += 3)
            {
                build = NewestBuild(modules[i + 1], Version.Parse(modules[i + 2]));
                if (build != null)
                {
                    SaveConfiguration(modules[i + 1], "ProductName", modules[i + 1]);
                    SaveConfiguration(modules[i + 1], "BuildNumber", build);
                    SaveConfiguration(modules[i + 1], "NewVersion", "True");
                    found++;
                }
            }
            return found;
        }

        public void DownloadSpecifBuild(string build, ICallback callback)
        {
            Download(() => new Uri(Path.GetFullPath(Path.Combine(_updateFolder, NoahProduct, build, "setup.exe"))), string.Empty, build, callback);
        }

        public void DownloadSpecifBuild(string build, string program, ICallback callback)
        {
            Download(() => new Uri(Path.GetFullPath(Path.Combine(_updateFolder, program, build, "setup.exe"))), program, build, callback);
        }

        /// <summary>
        /// Downloads from a local distribution point: remoteUrl is http://server:8080/noah4/build
        /// </summary>
        public void DownloadSpecifBuild(string build, string remoteUrl, string program, ICallback callback)
        {
            Download(() => new Uri(remoteUrl + "/setup.exe"), program, build, callback);
        }

        public bool StartLocalHttpServer(string httpPath)
        {
            StopLocalHttpServer();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://+:8080/noah4/");
            listener.Start();
            _httpListener = listener;
            new Thread(() => Serve(listener, httpPath)) { IsBackground = true }.Start();
            return true;
        }

        public bool StopLocalHttpServer()
        {
            if (_httpListener != null)
            {
                _httpListener.Close();
                _httpListener = null;
            }
            return true;
        }

        private static void Serve(HttpListener listener, string httpPath)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                var file = Path.Combine(httpPath, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring("/noah4/".Length)));
                if (File.Exists(file))
                {
                    using (var source = File.OpenRead(file))
                    {
                        context.Response.ContentLength64 = source.Length;
                        source.CopyTo(context.Response.OutputStream);
                    }
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        private string NewestBuild(string product, Version installed)
        {
            var folder = Path.Combine(_updateFolder, product);
            if (!Directory.Exists(folder))
            {
                return null;
            }
            Version version;
            return Directory.GetDirectories(folder).Select(Path.GetFileName)
                            .Where(b => Version.TryParse(b, out version) && version > installed)
                            .OrderByDescending(Version.Parse).FirstOrDefault();
        }

        /// <summary>
        /// Copies setup.exe from source (a file or an http URI) into the download folder, reporting in the plug-in's protocol
        /// </summary>
        private void Download(Func<Uri> source, string program, string build, ICallback callback)
        {
            callback.Callback("Noah software update is connecting to Himsa update server");
            try
            {
                var target = Path.Combine(GetConfiguration("UseInternetUpdate", "DownloadFolder")
                                          ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HIMSA", "Noah", "Downloads", "Noah4"),
                                          program, build, "setup.exe");
                using (var response = WebRequest.Create(source()).GetResponse())
                using (var input = response.GetResponseStream())
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (var output = File.Create(target))
                    {
                        var buffer = new byte[65536];
                        long done = 0;
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            done += read;
                            callback.Callback(response.ContentLength + ":" + done);
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Console.Error.WriteLine(exp);
                callback.Callback("Result download failed");
                return;
            }
            callback.Callback("Result download finished Ok");
        }

        public static void SaveConfiguration(string scope, string property, string value)
        {
            var data = new Noah4ConfigurationDataByPropertyValue { Scope = scope + "_" + property, Property = property, Value = value };
            object command = new Noah4SystemCommand { Command = Noah4SystemCommandEnum.SetConfigByScopeData, Data = data };
            _businessAPI.HandleNoahDataWrapper(ref command);
            command = new Noah4SystemCommand { Command = Noah4SystemCommandEnum.SetConfigByScopeAndPropertyData, Data = data };
            _businessAPI.HandleNoahDataWrapper(ref command);
        }

        public static string GetConfiguration(string scope, string property)
        {
            object command = new Noah4SystemCommand
                             {
                                 Command = Noah4SystemCommandEnum.GetProperty,
                                 Data = new Noah4ConfigurationDataByPropertyValue { Scope = scope + "_" + property }
                             };
            _businessAPI.HandleNoahDataWrapper(ref command);
            return command == null ? null : ((Noah4ConfigurationDataByPropertyValue[])command)[0].Value;
        }
    }
}
