namespace BusinessSystemExternalControlsLibrary
{
    using System;
    using System.Windows.Threading;

    public static class DispatcherExtensions
    {
        /// <summary>
        /// Runs the action at once on the dispatcher's own thread, else through the dispatcher
        /// </summary>
        public static void InvokeIfRequired(this Dispatcher dispatcher, Action action)
        {
            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }
    }
}
