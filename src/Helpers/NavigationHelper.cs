using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace ProjectDatabase.Helpers
{
    public static class NavigationHelper
    {
        /// <summary>
        /// Переходит с текущего окна на другое, закрывая текущее.
        /// </summary>
        public static void SwitchWindow(Window current, Window next)
        {
            
            // The next window is shown before closing so the application never has zero open
            // windows in between.
            next.Show();
            // Unhooks the handler so closing this window does not hide the main window as well.
            current.Closing -= MainWindowRestoreSuppression;
            current.Close();
            
        }

        /// <summary>
        /// Скрывает главное окно (без закрытия всего приложения).
        /// </summary>
        public static void HideMainWindow()
        {
            if (Application.Current.MainWindow != null)
            {
                Application.Current.MainWindow.Hide();
            }
        }

        /// <summary>
        /// Обработчик закрытия окна: скрывает главное окно.
        /// </summary>
        public static void MainWindowRestoreSuppression(object sender, CancelEventArgs e)
        {
            if (Application.Current.MainWindow != null)
            {
                Application.Current.MainWindow.Hide();
            }
        }
    }
}
