/*
 * Passes values straight through write-only properties to the named progress bar and labels.
 * Unlike CircularProgressBar, it computes nothing, has no indeterminate mode and sets no initial
 * status, so callers supply every number and text it shows.
 */
namespace NoahInternetUpdatePlugin
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;

    public partial class ProgressDialog : UserControl
    {
        public ProgressDialog()
        {
            InitializeComponent();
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
    }
}
