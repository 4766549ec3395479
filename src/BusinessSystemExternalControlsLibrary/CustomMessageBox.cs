namespace BusinessSystemExternalControlsLibrary.Controls
{
    using System.Windows;

    /// <summary>
    /// Message box of the Noah business system controls, shown as the plain WPF message box
    /// </summary>
    public static class CustomMessageBox
    {
        public static MessageBoxResult Show(string text)
        {
            return MessageBox.Show(text);
        }

        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            return MessageBox.Show(text, caption, button, image);
        }
    }
}
