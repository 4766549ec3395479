// Stand-in for Noah 4's RemotingTwoWay.App.Globals: the Noah 4 Update service's remote object and its callback.
namespace RemotingTwoWay.App.Globals
{
    public interface ICallback
    {
        void Callback(string status);
    }

    public interface IRemotingDistributableObject
    {
        void ReInitDownloadService();

        bool IsWebServiceRunning();

        int CheckForNewUpdates();

        bool StartLocalHttpServer(string httpPath);

        bool StopLocalHttpServer();

        void DownloadSpecifBuild(string build, ICallback callback);

        void DownloadSpecifBuild(string build, string program, ICallback callback);

        void DownloadSpecifBuild(string build, string remoteUrl, string program, ICallback callback);
    }
}
