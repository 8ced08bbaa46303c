/*
 * Lets the user name a new project and pick a cover image, and previews the cover once it is
 * picked. Saving creates the project folder under Projects, copies the cover there and writes the
 * first branch through BranchStorage. It then adds the project to the main window's list, saves
 * that list and refreshes it. The image path chosen in SelectImage_Click is read later by
 * SaveProject_Click.
 */
using Microsoft.Win32;
using ProjectDatabase.Helpers;
using ProjectDatabase.Models;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ProjectDatabase
{
    public partial class AddProjectWindow : Window
    {
        /// <summary>
        /// The owner window whose Projects, SaveProjects and UpdateProjectsList are used once the
        /// project is on disk.
        /// </summary>
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Stays null until an image is picked, and then the project gets the default cover path.
        /// </summary>
        private string _selectedImagePath;

        public AddProjectWindow(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
        }

        private void SelectImage_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = "Изображения (*.jpg;*.png)|*.jpg;*.png";
            dlg.Title = "Выберите изображение проекта";
            if (dlg.ShowDialog() == true)
            {
                _selectedImagePath = dlg.FileName;

                // OnLoad читает файл целиком, дескриптор не остаётся открытым
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(_selectedImagePath, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();

                ProjectImage.Source = bmp;
            }
        }

        /// <summary>
        /// Creates Projects/&lt;name&gt; with the cover copied in as cover plus its extension and a
        /// branches.json holding the root branch, then adds the project to the main window's list.
        /// </summary>
        private void SaveProject_Click(object sender, RoutedEventArgs e)
        {
            // Trimming makes " A " and "A" the same folder name, and turns a name of only spaces
            // into an empty one.
            var name = ProjectNameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Название проекта не может быть пустым.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string projectDir = Path.Combine(AppContext.BaseDirectory, "Projects", name);
            // Duplicates are found by folder alone, so any folder already under Projects blocks
            // that name.
            if (Directory.Exists(projectDir))
            {
                MessageBox.Show("Проект с таким названием уже существует.", "Ошибка",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                Directory.CreateDirectory(projectDir);

                // Without a cover the path stays relative; a picked C:\pics\x.PNG becomes <app
                // folder>/Projects/<name>/cover.PNG, an absolute path.
                string imagePath = "Images/default.png";
                if (!string.IsNullOrEmpty(_selectedImagePath))
                {
                    imagePath = Path.Combine(projectDir, "cover" + Path.GetExtension(_selectedImagePath));
                    // Copy does not overwrite, which is safe here because the folder was created
                    // just above.
                    File.Copy(_selectedImagePath, imagePath);
                }

                // Корневая ветвь с именем проекта, как её создаёт дерево ветвей
                BranchStorage.SaveBranches(name, new List<BranchNode> { new BranchNode { Name = name, X = 100, Y = 100 } });

                // The window closes only after every step succeeds; on an exception it stays open,
                // and the folder made above stays on disk.
                _mainWindow.Projects.Add(new Project { Name = name, ImagePath = imagePath });
                _mainWindow.SaveProjects();
                _mainWindow.UpdateProjectsList();
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при создании проекта:\n" + ex.Message,
                                "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
