/*
 * Turns download progress into a progress bar and text labels. Callers pass total and transferred
 * byte counts as strings to UpdateDialog. It sets the bar's range and value, stops the
 * indeterminate animation once real progress exists, and shows kilobyte counts with an average
 * rate. The rate is timed from _StartTime, which the visibility handler resets whenever the
 * control becomes visible.
 */
namespace NoahInternetUpdatePlugin
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using HIMSA.Noah.CommonUtil;

    public partial class CircularProgressBar : UserControl
    {
        static CircularProgressBar()
        {
            // The override applies to the Timeline type itself, so every animation in the process
            // defaults to 100 frames per second. It sits in the static constructor so it runs only
            // once.
            Timeline.DesiredFrameRateProperty.OverrideMetadata(
            typeof(Timeline),
            new FrameworkPropertyMetadata { DefaultValue = 100 });
        }

        public CircularProgressBar()
        {            
            InitializeComponent();

            SetStatus = Text.Get("InternetUpdatePlugInRes:Connecting");
        }

        public double SetProgress
        {
            set { progressDownload.Value = value; }
        }

        public double SetProgressMax
        {
            set { progressDownload.Maximum = value; }
        }

        public void ClearProgress()
        {
        }

        public string SetTransfereRate
        {
            set { lbTransfer.Content = value; }
        }


        public string SetStatus
        {
            set { lbStatus.Content = value; }
        }

        public string SetDown
        {
            set { lbDownloaded.Content = value; }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        public void SetDialogForCheckForNew()
        {            
            SetStatus = Text.Get("InternetUpdatePlugInRes:CheckingForNewUpdates");
            SetDown = string.Empty;
            SetTransfereRate = string.Empty;
            progressDownload.IsIndeterminate = true;
        }

        public void UpdateDialog(string tot, string transfer)
        {
            double dtot = 0;
            double dtransfer = 0;

            SetStatus = Text.Get("InternetUpdatePlugInRes:Downloading");

            // If a string fails to parse, the bar keeps its old Maximum or Value. The local value
            // stays 0, though, so an unparsable transfer count keeps the bar indeterminate below.
            if (double.TryParse(tot, out dtot))
            {
                SetProgressMax = dtot;
            }

            if (double.TryParse(transfer, out dtransfer))
            {
                SetProgress = dtransfer;
            }

            progressDownload.IsIndeterminate = true;

            // Figures appear only after some bytes have arrived and before the download completes.
            // For example, tot 2048000 and transfer 1024000 give 1000 KB of 2000 KB, while a
            // transfer equal to tot leaves the bar spinning.
            if (dtransfer > 0 && dtransfer != dtot)
            {
                progressDownload.IsIndeterminate = false;

                double totalKB = Math.Round(dtot / 1024, 0);
                double transferredKB = Math.Round(dtransfer / 1024, 0);

                SetDown = Text.Get("InternetUpdatePlugInRes:Downloaded") + " " + transferredKB  + Text.Get("InternetUpdatePlugInRes:KBOf")+ " " + totalKB + Text.Get("InternetUpdatePlugInRes:KB");
                SetTransfereRate = Text.Get("InternetUpdatePlugInRes:TransferRate") + " " + CalcTransferRate(transferredKB) + " " + Text.Get("InternetUpdatePlugInRes:KbSec");
            }
        }

        private string CalcTransferRate(double transferred)
        {
            // This is an average over the whole time since the control was last shown, using the
            // rounded KB count: 1000 KB after 10 seconds gives 100.
            TimeSpan ts = DateTime.Now - _StartTime;

            double seconds = ts.TotalSeconds;

            return Math.Round(transferred / seconds, 0).ToString();
        }

        private DateTime _StartTime;

        private void CircularProgress_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.Visibility == Visibility.Visible)
                _StartTime = DateTime.Now;
        }
    }
}
