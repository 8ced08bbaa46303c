/*
 * Main window listing projects; clicking one opens a BranchTreeWindow or a RecipeListWindow for
 * it, depending on a persisted view mode. The list is read from projects.json and filtered against
 * the folders under Projects in the application directory, or rebuilt from those folders when the
 * file is missing. It is saved after edits and on close. ApplyProjectChanges renames a project's
 * folder, rewrites the project name inside its recipe files, swaps its cover image and saves.
 * Closing this window saves and then closes every other open window of the application.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ProjectDatabase.Helpers;


namespace ProjectDatabase
{
    public partial class MainWindow : Window
    {
        public List<Project> Projects { get; set; } = new List<Project>();
        private bool _useListView = false; // ✅ false = дерево, true = список отдельных строк
        /// <summary>
        /// A relative path, so projects.json resolves against the working directory, while project
        /// folders resolve against AppContext.BaseDirectory.
        /// </summary>
        private string saveFilePath = "projects.json";
        private const string ModeSaveFile = "viewmode.config";

        public MainWindow()
        {
            InitializeComponent();
            LoadProjects(); // ← загружаем список проектов

            // При закрытии главного окна — закрыть все остальные
            this.Closed += MainWindow_Closed;
            if (File.Exists(ModeSaveFile))
            {
                var val = File.ReadAllText(ModeSaveFile).Trim();
                // Any content other than "list" selects the tree view, and a missing file keeps
                // the tree default.
                _useListView = (val == "list");  // или "tree", если дефолт — дерево
            }
            UpdateModeButtons();
        }


        /// <summary>
        /// A null or blank newName keeps the current name and folder; a null tempCoverPath, or one
        /// whose file is gone, keeps the current cover. The outer catch turns any exception from
        /// the later steps into an error message box.
        /// </summary>
        public void ApplyProjectChanges(Project project, string newName, string tempCoverPath)
        {
            // The main list's brushes keep cover files open; released first so the folder can be
            // moved and the cover deleted.
            ReleaseAllImageBrushes();
            try
            {
                // === 0. Перевіряємо поточну назву ===============================
                if (string.IsNullOrWhiteSpace(project.Name))
                {
                    MessageBox.Show("Имя проекта отсутствует — отмена.");
                    return;
                }

                string oldName = project.Name;
                string baseDir = Path.Combine(AppContext.BaseDirectory, "Projects");
                string oldDir = Path.Combine(baseDir, oldName);
                // Without a new name newDir equals oldDir, so a new cover is still copied into the
                // project's current folder.
                string newDir = string.IsNullOrWhiteSpace(newName) ? oldDir
                                                                   : Path.Combine(baseDir, newName);

                // === 1. Переименовываем папку / меняем объект ===================
                if (!string.IsNullOrWhiteSpace(newName) && newName != oldName)
                {
                    // An existing target folder stops the rename before anything on disk or in the
                    // project has changed.
                    if (Directory.Exists(newDir))
                    {
                        MessageBox.Show("Проект с таким названием уже существует.", "Ошибка",
                                        MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // Moving the folder carries the cover file and every recipe file with it, so
                    // only paths and stored names need updating afterwards.
                    Directory.Move(oldDir, newDir);
                    project.Name = newName;
                    // Обложка переехала вместе с папкой
                    if (project.ImagePath != null &&
                        project.ImagePath.StartsWith(oldDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        project.ImagePath = Path.Combine(newDir, project.ImagePath.Substring(oldDir.Length + 1));

                    // Рецептуры хранят имя проекта: переписываем его во всех файлах ветвей
                    foreach (var file in Directory.GetFiles(newDir, "*_recipes.json", SearchOption.AllDirectories))
                    {
                        // Every *_recipes.json in the folder and its subfolders is loaded, each
                        // recipe's ProjectName is set to the new name, and the list is saved back
                        // to the same file.
                        var recipes = ProjectRecipeStorage.LoadFromCustomPath(file);
                        recipes.ForEach(r => r.ProjectName = newName);
                        ProjectRecipeStorage.SaveToCustomPath(file, recipes);
                    }
                }


                // Выбрана новая обложка — удаляем старую, с полной диагностикой
                bool coverPicked = !string.IsNullOrEmpty(tempCoverPath) && File.Exists(tempCoverPath);
                if (coverPicked && !string.IsNullOrWhiteSpace(project.ImagePath) &&
                    File.Exists(project.ImagePath))
                {
                    // The old cover is read in full and closed, then a garbage collection with
                    // finalizers and a 200 ms pause run before the delete; any exception from
                    // these steps shows its message instead of stopping the update.
                    try
                    {
                        // 1. На всякий случай просто пробуем открыть файл и закрыть его сразу.
                        // Это позволит выяснить, есть ли захват.
                        using (var test = new FileStream(project.ImagePath,
                                                         FileMode.Open,
                                                         FileAccess.Read,
                                                         FileShare.Read))
                        {
                            // просто считать файл целиком и дальше закрыть
                            byte[] dummy = new byte[test.Length];
                            test.Read(dummy, 0, dummy.Length);
                        }

                        // Принудительно цепляем GC + финализацию
                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                        // Дадим ОС время убрать кэш
                        System.Threading.Thread.Sleep(200);

                        // Теперь пытаемся удалить
                        File.Delete(project.ImagePath);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("cover.png всё ещё занят:\n" + ex.Message,
                                        "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                // === 2.1 Удаляем старую cover.png ===============================
                if (coverPicked && !string.IsNullOrWhiteSpace(project.ImagePath) &&
                    File.Exists(project.ImagePath))
                {
                    try { File.Delete(project.ImagePath); }
                    catch { /* если вдруг файл открыт — игнорируем */ }
                }

                // === 2.2 Если выбрана новая картинка (TempCoverPath) ============
                if (coverPicked)
                {
                    string ext = Path.GetExtension(tempCoverPath);
                    // The new cover takes the extension of the temp copy, so a .jpg pick is stored
                    // as cover.jpg in the project folder.
                    string destCover = Path.Combine(newDir, "cover" + ext);

                    File.Copy(tempCoverPath, destCover, overwrite: true);
                    project.ImagePath = destCover;
                }

                // === 3. Обновляем список и сохраняем projects.json ==============
                UpdateProjectsList();
                SaveProjects();
                UpdateProjectsList();   // обновить превью в нижней части окна

                MessageBox.Show("Изменения успешно применены.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при применении изменений:\n" + ex.Message,
                                "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Only rows with a generated container are visited, and in each only the first ImageBrush
        /// found has its ImageSource cleared; the forced collection then lets the dropped bitmaps
        /// be finalized.
        /// </summary>
        public void ReleaseAllImageBrushes()
        {
            foreach (var item in ProjectsList.Items)
            {
                var container = ProjectsList.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
                if (container != null)
                {
                    var imageBrush = FindVisualChild<ImageBrush>(container);
                    if (imageBrush != null)
                    {
                        imageBrush.ImageSource = null;
                    }
                }
            }

            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Depth-first over VisualTreeHelper children. A brush is not a visual, so the brush each
        /// element paints its background with is checked too. Null when nothing matches.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : class
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var background = child switch
                {
                    Border border => border.Background,
                    Panel panel => panel.Background,
                    Control control => control.Background,
                    _ => null
                };
                // An element is matched before its background brush, and both before its children
                // are searched.
                if (child is T found)
                    return found;
                if (background is T foundBrush)
                    return foundBrush;

                var result = FindVisualChild<T>(child);
                if (result != null)
                    return result;
            }
            return null;
        }

        private void LoadProjects()
        {
            string projectsFolder = Path.Combine(AppContext.BaseDirectory, "Projects");
            Projects = new List<Project>();

            if (File.Exists(saveFilePath))
            {
                var json = File.ReadAllText(saveFilePath);
                // A JSON literal null deserializes to null, which becomes an empty list.
                Projects = JsonSerializer.Deserialize<List<Project>>(json) ?? new List<Project>();

                // Отфильтровать только те, что существуют на диске
                Projects = Projects
                    .Where(p => Directory.Exists(Path.Combine(projectsFolder, p.Name)))
                    .ToList();
            }
            else
            {
                // Нет сохранённого файла — загружаем сканированием папок
                if (Directory.Exists(projectsFolder))
                {
                    foreach (var dir in Directory.GetDirectories(projectsFolder))
                    {
                        var name = Path.GetFileName(dir);
                        // Projects found by scanning get the relative Images/default.png path, not
                        // a cover from their own folder.
                        Projects.Add(new Project { Name = name, ImagePath = "Images/default.png" });
                    }
                }
            }
            ProjectsList.ItemsSource = Projects;
        }

        public void SaveProjects()
        {
            // The whole list is written indented and replaces the previous file.
            var json = JsonSerializer.Serialize(Projects, new JsonSerializerOptions { WriteIndented = true });
            // ← сохраняем
            File.WriteAllText(saveFilePath, json);
        }

        public void UpdateProjectsList()
        {
            // полностью перезадаём источник, чтобы WPF перерисовал
            ProjectsList.ItemsSource = null;
            ProjectsList.ItemsSource = Projects;
        }

        private void AddProject_Click(object sender, RoutedEventArgs e)
        {
            // The add window is modeless and gets this window so it can reach the project list.
            var window = new AddProjectWindow(this); // ← передаём ссылку
            window.Show();
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            SaveProjects();
            // Projects are saved before the other windows close; every window in
            // Application.Current.Windows except this one is closed.
            foreach (var win in Application.Current.Windows)
            {
                if (!ReferenceEquals(win, this))
                    ((Window)win).Close();
            }
        }
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Projects and mode buttons are reloaded from disk here, after the constructor did the
            // same, then an UpdateWindow is shown while UpdateManager runs for the application
            // directory.
            LoadProjects();
            UpdateModeButtons();

            var updateWin = new UpdateWindow();
            updateWin.Show();

            var mgr = new UpdateManager(AppContext.BaseDirectory);
            await mgr.RunUpdateInForeground(updateWin);
        }
        private void Project_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the Project bound to that list item.
            if (sender is Button btn && btn.DataContext is Project proj)
            {
                // Скрываем меню
                NavigationHelper.HideMainWindow();

                // The chosen window is opened modally, so this handler waits until it closes.
                if (_useListView)
                {
                    var win = new RecipeListWindow(proj, this);
                    win.ShowDialog();
                }
                else
                {
                    var win = new BranchTreeWindow(proj, this);
                    win.ShowDialog();
                }
            }
        }

        private void TreeViewButton_Click(object sender, RoutedEventArgs e)
        {
            _useListView = false; // дерево

            UpdateModeButtons();
            // ⬇ Сохраняем режим в файл
            File.WriteAllText(ModeSaveFile, _useListView ? "list" : "tree");
        }


        private void ListViewButton_Click(object sender, RoutedEventArgs e)
        {
            _useListView = true; // список

            UpdateModeButtons();
            // ⬇ Сохраняем режим в файл
            File.WriteAllText(ModeSaveFile, _useListView ? "list" : "tree");
        }

        private void UpdateModeButtons()
        {
            // Each button is null-checked, so a missing button is skipped; the active mode's
            // button is green and the other grey.
            if (TreeModeButton != null)
                TreeModeButton.Background = _useListView ? Brushes.LightGray : Brushes.LightGreen;

            if (ListModeButton != null)
                ListModeButton.Background = _useListView ? Brushes.LightGreen : Brushes.LightGray;
        }

    }
}
