// Stand-in for the Noah 4 console: the host's part only, it shows the plug-in in a window.
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using NoahInternetUpdatePlugin;

namespace NoahConsole
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var plugin = new NoahInternetUpdate();
            plugin.Initialize();
            var window = new Window { Title = plugin.Caption, Content = plugin };
            var icon = plugin.CaptionIcon;
            if (icon != null)
            {
                window.Icon = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            new Application().Run(window);
        }
    }
}
