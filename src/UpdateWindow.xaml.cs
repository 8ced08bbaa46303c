/*
 * Shows a status line and a progress bar, which callers update through SetStatus and SetProgress.
 */
using System.Windows;

namespace ProjectDatabase
{
    /// <summary>
    /// Логика взаимодействия для UpdateWindow.xaml
    /// </summary>
    public partial class UpdateWindow : Window
    {
        public UpdateWindow()
        {
            InitializeComponent();
        }

        public void SetStatus(string message)
        {
            StatusText.Text = message;
        }

        public void SetProgress(double percent)
        {
            Progress.Value = percent;
        }
    }
}
