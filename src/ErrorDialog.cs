using System;
using System.Windows;

namespace SolneNia
{
    public static class ErrorDialog
    {
        public static void Show(Window owner, Exception exception)
        {
            MessageBox.Show(owner, exception.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
