/*
 * Modal dialog for editing one comment: the caller passes the starting text and, after ShowDialog
 * returns true, reads CommentText, which holds the trimmed box text; Cancel returns false and
 * leaves CommentText null.
 */
using System.Windows;
using System.Windows.Controls;

namespace ProjectDatabase
{
    public partial class CommentWindow : Window
    {
        public string CommentText { get; private set; }

        public CommentWindow(string initialComment = "")
        {
            InitializeComponent();
            CommentBox.Text = initialComment; // Вместо PlaceholderText
            CommentBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            CommentText = CommentBox.Text?.Trim();
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
