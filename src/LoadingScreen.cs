using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SolneNia
{
    public static class LoadingScreen
    {
        /// <summary>
        /// Shows a modal window with the text while the action runs on a worker thread, and returns when the action
        /// ends, throwing its exception if it threw. The UI thread keeps running meanwhile, so the action may call
        /// Dispatcher.Invoke.
        /// </summary>
        public static void Show(Window owner, string text, Action action)
        {
            Exception error = null;
            var window = new Window
            {
                Owner = owner,
                Content = new TextBlock { Text = text, Margin = new Thickness(24) },
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false
            };
            window.Loaded += (s, e) => Task.Run(action).ContinueWith(task =>
            {
                error = task.Exception?.InnerException;
                window.Dispatcher.BeginInvoke(new Action(window.Close));
            });
            window.ShowDialog();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
