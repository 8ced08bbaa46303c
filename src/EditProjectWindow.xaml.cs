/*
 * Dialog for renaming a project and picking a new cover image. It shows the project's current name
 * and cover, copies a picked image into a fixed file in a temp folder and previews it from there.
 * Save hands back the trimmed name through NewProjectName with DialogResult true. The caller then
 * reads NewProjectName and TempCoverPath, which stays null if no image was picked; the window
 * itself changes neither the project nor any file outside that temp folder.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ProjectDatabase
{
    public partial class EditProjectWindow : Window
    {
        private Project _project;
        private MainWindow _mainWindow;
        public string NewProjectName { get; private set; }
        private string _selectedImageSourcePath;
        private string _tempCoverPath;
        public string TempCoverPath => _tempCoverPath;
        public EditProjectWindow(Project project, MainWindow mainWindow)
        {
            InitializeComponent();
            _project = project;
            _mainWindow = mainWindow;
            ProjectNameBox.Text = _project.Name;
            if (!string.IsNullOrWhiteSpace(_project.ImagePath))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole image during EndInit, so the cover file is not kept open,
                // and Freeze makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(_project.ImagePath, UriKind.RelativeOrAbsolute);
                bitmap.EndInit();
                bitmap.Freeze();

                ProjectImage.Source = bitmap;
            }

        }
        private void SelectImage_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = "Изображения (*.jpg;*.png)|*.jpg;*.png";
            dlg.Title = "Выберите изображение проекта";
            if (dlg.ShowDialog() == true)
            {
                // === ⬇ СВІЖЕ ФОТО В БУФЕР ========================
                string bufferDir = System.IO.Path.Combine(
                                    System.IO.Path.GetTempPath(),
                                    "ProjectDatabaseBuffer");
                System.IO.Directory.CreateDirectory(bufferDir);

                // Every pick overwrites the same name, cover-preview plus the picked extension;
                // picking C:\pics\a.jpg gives cover-preview.jpg in the buffer folder, and
                // TempCoverPath always points to the latest pick.
                _tempCoverPath = System.IO.Path.Combine(
                                    bufferDir,
                                    $"cover-preview{System.IO.Path.GetExtension(dlg.FileName)}");

                // The caller copies the cover from this buffer copy, not from the file the user
                // picked.
                System.IO.File.Copy(dlg.FileName, _tempCoverPath, overwrite: true);

                // === ⬇ ПОВНА ВЕРСІЯ З КЕШЕМ ======================
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(_tempCoverPath, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();                 // без тримання файл-хендла

                ProjectImage.Source = bmp;


                MessageBox.Show("Выбран файл: " + _tempCoverPath);
            }
        }


        private void SaveChanges_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace is trimmed first, so a name of spaces only counts as empty and the dialog
            // stays open.
            var newName = ProjectNameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(newName))
            {
                MessageBox.Show("Название проекта не может быть пустым.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }


            // NewProjectName is set only on this path, so it remains null when the dialog is
            // cancelled or closed.
            NewProjectName = newName;
            DialogResult = true;
            Close();
        }
    }
}
