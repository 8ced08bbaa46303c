/*
 * Edits one recipe of a project branch in a WPF dialog. One constructor fills the form from a
 * stored RecipeData, and the other starts a blank recipe with fifteen numbered component rows plus
 * a total row. ToggleEditMode switches the fields between read-only and editable, and the same
 * button then saves. Saving copies the photo and attached files into a folder named after the
 * recipe under Projects, replaces the recipe's entry in the branch JSON list, and closes with
 * DialogResult true. Deleting removes that entry and the folder. Stored paths are relative to the
 * application base directory.
 */
using Microsoft.Win32;
using ProjectDatabase.Helpers;
using ProjectDatabase.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ProjectDatabase
{
    public partial class AddEditRecipeWindow : Window
    {
        private readonly Project _currentProject;
        /// <summary>
        /// The recipe as opened or as created. Save and delete take its Name, ProjectName and
        /// BranchName to find the stored entry and folder, so later edits in the text boxes do not
        /// change which entry they target.
        /// </summary>
        private RecipeData _currentRecipe;
        /// <summary>
        /// Read by EditOrSave_Click: when true, the shared button saves, and when false it only
        /// unlocks the form.
        /// </summary>
        private bool _isEditMode;
        private bool _isExistingRecipe;

        /// <summary>
        /// Rows shown in FilesTable. Each FilePath may be absolute, for a file just picked, or
        /// resolved from a stored relative path. SaveRecipe_Click copies every row into the recipe
        /// folder.
        /// </summary>
        public ObservableCollection<FileItem> Files { get; set; }
            = new ObservableCollection<FileItem>();

        public AddEditRecipeWindow(Project project, RecipeData recipeToLoad, bool isEditMode)
        {
            InitializeComponent();
            _currentProject = project;
            _currentRecipe = recipeToLoad;
            _isExistingRecipe = true;

            RecipeNameBox.Text = recipeToLoad.Name;
            // Numbers are shown with fixed decimals, for example KR 1.5 as "1.50" in the current
            // culture. A null value shows as an empty box, which ParseNullableDouble turns back
            // into null on save.
            KRBox.Text = recipeToLoad.KR?.ToString("F2") ?? "";
            ModulusBox.Text = recipeToLoad.Modulus?.ToString("F2") ?? "";
            DensityBox.Text = recipeToLoad.Density?.ToString("F0") ?? "";
            CommentBox.Text = recipeToLoad.Comment;
            RoomTemperatureBox.Text = recipeToLoad.RoomTemperature.HasValue
                ? $"{recipeToLoad.RoomTemperature.Value:F0} °C"
                : "";

            if (!string.IsNullOrEmpty(recipeToLoad.PhotoPath))
            {
                var fullPath = Path.Combine(AppContext.BaseDirectory, recipeToLoad.PhotoPath);
                if (File.Exists(fullPath))
                {
                    BitmapImage bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(fullPath, UriKind.Absolute);
                    // OnLoad reads the whole image into memory and releases the file, so saving
                    // can later overwrite the same file in the recipe folder.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    SampleImage.Source = bitmap;
                }
            }

            Files = new ObservableCollection<FileItem>(
                (recipeToLoad.AttachedFiles ?? new List<AttachedFile>())
                .Select(f =>
                {
                    string joinedPath = Path.Combine(AppContext.BaseDirectory, f.FilePath);
                    // If the stored relative path does not exist under the base directory, the
                    // code falls back to UploadFiles/FileName. That path is relative, so later
                    // file operations resolve it against the current directory.
                    string resolvedPath = File.Exists(joinedPath)
                        ? joinedPath
                        : Path.Combine("UploadFiles", f.FileName);

                    return new FileItem
                    {
                        FileName = f.FileName,
                        FilePath = resolvedPath
                    };
                })
            );


            // Setting ItemsSource to null first makes the grid drop its old binding, because Files
            // was replaced by a new collection.
            FilesTable.ItemsSource = null;
            FilesTable.ItemsSource = Files;

            RecipeComponentsTable.SetComponents(recipeToLoad.Components ?? new List<ComponentItem>());
            // Applied after the fields are filled, so a view-only window opens read-only with its
            // loaded values.
            ToggleEditMode(isEditMode);
            DeleteButton.Visibility = Visibility.Visible;
        }
        private List<ComponentItem> _componentsToLoad;
        /// <summary>
        /// A pending mode: when it is set, Window_Loaded applies it once and clears it.
        /// </summary>
        private bool? _modeToApply;

        public AddEditRecipeWindow(Project project)
        {
            InitializeComponent();
            _currentProject = project;
            FilesTable.ItemsSource = Files;

            _currentRecipe = new RecipeData
            {
                ProjectName = project.Name,
                Components = Enumerable.Range(1, 15).Select(i => new ComponentItem
                {
                    Index = i
                }).ToList()
            };
            _currentRecipe.Components.Add(new ComponentItem { Index = 0, IsTotalRow = true });
            RecipeComponentsTable.SetComponents(_currentRecipe.Components);
            ToggleEditMode(enable: true);
            // A new recipe has nothing stored to delete yet.
            DeleteButton.Visibility = Visibility.Collapsed;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (_modeToApply != null)
            {
                ToggleEditMode(_modeToApply.Value);
                _modeToApply = null;
            }
        }
        /// <summary>
        /// Writes the list as indented JSON, overwriting the file. Any failure is caught and
        /// written to the console, so callers get no exception and no result.
        /// </summary>
        public static void SaveToCustomPath(string path, List<RecipeData> recipes)
        {
            try
            {
                string json = JsonSerializer.Serialize(recipes, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(path, json);
                Console.WriteLine($"[DEBUG] Saved {recipes.Count} recipes to {path}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to save recipes to {path}: {ex.Message}");
            }
        }
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Rejects the typed text unless it contains at least one digit, comma or dot. For
            // example "5" and "," pass, while "-" is blocked, so negative values cannot be typed.
            e.Handled = !Regex.IsMatch(e.Text, @"[\d,.]");
        }


        private void ToggleEditMode(bool enable)
        {
            _isEditMode = enable;

            RecipeNameBox.IsReadOnly = !enable;
            KRBox.IsReadOnly = !enable;
            DensityBox.IsReadOnly = !enable;
            ModulusBox.IsReadOnly = !enable;
            CommentBox.IsReadOnly = !enable;
            RoomTemperatureBox.IsReadOnly = !enable;
            // The room temperature box is also disabled, not only made read-only, and the
            // component table is disabled as a whole.
            RoomTemperatureBox.IsEnabled = enable;
            RecipeComponentsTable.IsEnabled = enable;

            ChoosePhotoButton.Visibility = enable ? Visibility.Visible : Visibility.Collapsed;
            ParseDataButton.Visibility = enable ? Visibility.Visible : Visibility.Collapsed;
            UploadFilesButton.Visibility = enable ? Visibility.Visible : Visibility.Collapsed;
            // The caption means Save in edit mode and Edit otherwise, matching the branch taken in
            // EditOrSave_Click.
            EditOrSaveButton.Content = enable ? "Сохранить" : "Редактировать";
        }

        private void EditOrSave_Click(object sender, RoutedEventArgs e)
        {
            if (_isEditMode)
                SaveRecipe_Click(sender, e);
            else
                ToggleEditMode(true);
        }

        private void SaveRecipe_Click(object sender, RoutedEventArgs e)
        {
            string name = RecipeNameBox.Text.Trim();
            string safeFolderName = GetSafeFolderName(name);

            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Пожалуйста, укажите название рецептуры.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Needs at least one named component among the first fifteen rows; empty rows are
            // allowed.
            if (!RecipeComponentsTable.Components.Take(15).Any(c => !string.IsNullOrWhiteSpace(c.Component)))
            {
                MessageBox.Show("Добавьте хотя бы один компонент в рецептуру.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                string basePath = AppContext.BaseDirectory;

                // The main project is the text before the first '/'. For example, ProjectName
                // "Alpha/v2" with no BranchName gives the folder Projects/Alpha/Alpha and the file
                // Alpha_recipes.json.
                string mainProjectName = (_currentRecipe.ProjectName ?? "").Split('/')[0];
                string branch = _currentRecipe.BranchName ?? mainProjectName;

                string projectFolder = Path.Combine(basePath, "Projects", mainProjectName, branch);
                string recipeFolder = Path.Combine(projectFolder, safeFolderName);
                string jsonPath = Path.Combine(projectFolder, $"{branch}_recipes.json");

                Directory.CreateDirectory(recipeFolder);

                var allRecipes = ProjectRecipeStorage.LoadFromCustomPath(jsonPath);

                // Matches on the name as opened, not the one typed now, so a rename replaces its
                // own entry. A new recipe has a null Name, so it is normally appended.
                var existingRecipe = allRecipes.FirstOrDefault(r =>
                    r.Name == _currentRecipe.Name && r.BranchName == _currentRecipe.BranchName);
                // The old photo path is kept when the image has no source URI.
                string photoPath = existingRecipe?.PhotoPath;

                if (SampleImage.Source is BitmapImage bitmap && bitmap.UriSource is Uri uri)
                {
                    string originalPhotoPath = uri.LocalPath;
                    string photoFileName = Path.GetFileName(originalPhotoPath);
                    string photoTargetPath = Path.Combine(recipeFolder, photoFileName);

                    // The photo is decoded fully into memory before the target stream truncates
                    // the file, so re-saving a photo that already sits in the recipe folder still
                    // works.
                    var imageRef = new BitmapImage();
                    imageRef.BeginInit();
                    imageRef.CacheOption = BitmapCacheOption.OnLoad;
                    imageRef.UriSource = new Uri(originalPhotoPath, UriKind.Absolute);
                    imageRef.EndInit();

                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(imageRef));

                    // The data is PNG-encoded, but the original file name and extension are kept.
                    using (var stream = new FileStream(photoTargetPath, FileMode.Create, FileAccess.Write))
                        encoder.Save(stream);

                    // Stored relative to the base directory with '/' separators. For example, a
                    // base of C:\App\ and C:\App\Projects\A\A\R\p.png give "Projects/A/A/R/p.png".
                    photoPath = GetRelativePath(photoTargetPath);
                }

                var attachedFiles = new List<AttachedFile>();
                foreach (var file in Files)
                {
                    string targetPath = Path.Combine(recipeFolder, Path.GetFileName(file.FilePath));
                    // Files already in the recipe folder are not copied onto themselves. The
                    // comparison uses full paths and ignores case.
                    if (!string.Equals(Path.GetFullPath(file.FilePath), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            File.Copy(file.FilePath, targetPath, true);
                        }
                        catch (IOException ioEx)
                        {
                            MessageBox.Show($"Не удалось сохранить файл {file.FileName}.{ioEx.Message}",
                                            "Ошибка доступа", MessageBoxButton.OK, MessageBoxImage.Warning);
                            // A file whose copy fails with an IOException is left out of the saved
                            // list. Any other exception goes to the outer catch and cancels the
                            // whole save.
                            continue;
                        }
                    }

                    attachedFiles.Add(new AttachedFile
                    {
                        FileName = file.FileName,
                        FilePath = GetRelativePath(targetPath)
                    });
                }

                var newRecipe = new RecipeData
                {
                    Name = name,
                    Comment = CommentBox.Text.Trim(),
                    KR = ParseNullableDouble(KRBox.Text),
                    Density = ParseNullableDouble(DensityBox.Text),
                    Modulus = ParseNullableDouble(ModulusBox.Text),
                    RoomTemperature = ParseNullableDouble(RoomTemperatureBox.Text.Replace("°C", "").Trim()),
                    Components = RecipeComponentsTable.Components.ToList(),
                    AttachedFiles = attachedFiles,
                    PhotoPath = photoPath,
                    ProjectName = mainProjectName,
                    BranchName = branch
                };

                if (existingRecipe != null)
                    allRecipes.Remove(existingRecipe);

                // Removing and then adding moves the edited recipe to the end of the stored list.
                allRecipes.Add(newRecipe);

                ProjectRecipeStorage.SaveToCustomPath(jsonPath, allRecipes);

                MessageBox.Show("Рецептура успешно сохранена!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                this.DialogResult = true;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при сохранении: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void DeleteRecipe_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("Вы точно хотите удалить эту рецептуру?", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                // The recipe as it was opened, not the name now typed: an unsaved rename must not
                // point the delete at another recipe.
                string title = _currentRecipe.Name;
                // The name is made folder-safe the same way as on save, so it finds the folder
                // that save created.
                string safeFolderName = GetSafeFolderName(title);

                string basePath = AppContext.BaseDirectory;
                string mainProjectName = _currentRecipe.ProjectName.Split('/')[0];

                string branch = _currentRecipe.BranchName ?? mainProjectName;
                string fullJsonPath = Path.Combine(basePath, "Projects", mainProjectName, branch, $"{branch}_recipes.json");
                string recipeFolder = Path.Combine(basePath, "Projects", mainProjectName, branch, safeFolderName);

                var recipes = ProjectRecipeStorage.LoadFromCustomPath(fullJsonPath);
                // The match is by name only, within the recipe's own branch file.
                var recipeToDelete = recipes.FirstOrDefault(r => r.Name == title);
                if (recipeToDelete != null)
                {
                    recipes.Remove(recipeToDelete);
                    // The JSON is rewritten only when a matching entry exists. The folder below is
                    // removed either way.
                    ProjectRecipeStorage.SaveToCustomPath(fullJsonPath, recipes);
                }

                if (Directory.Exists(recipeFolder))
                    Directory.Delete(recipeFolder, recursive: true);

                MessageBox.Show("Рецептура удалена.", "Готово", MessageBoxButton.OK, MessageBoxImage.Information);
                this.DialogResult = true;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при удалении: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ViewFile_Click(object sender, RoutedEventArgs e)
        {
            if (FilesTable.SelectedItem is FileItem item)
            {
                try
                {
                    // UseShellExecute opens the file with the program the system associates with
                    // its type, not as an executable.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = item.FilePath,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка при открытии файла: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        private void DownloadFile_Click(object sender, RoutedEventArgs e)
        {
            if (FilesTable.SelectedItem is FileItem item)
            {
                var saveFileDialog = new SaveFileDialog
                {
                    FileName = item.FileName
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    try
                    {
                        // Copies the attachment to the chosen location, overwriting any file
                        // already there.
                        File.Copy(item.FilePath, saveFileDialog.FileName, true);
                        MessageBox.Show("Файл успешно сохранён!", "Сохранено", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Ошибка при сохранении файла: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// A row of the files grid, holding the display name and the path the file is read from.
        /// </summary>
        public class FileItem
        {
            public string FileName { get; set; }
            public string FilePath { get; set; }
        }

        private void UploadPhoto_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Изображения (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
            };
            if (dialog.ShowDialog() == true)
                SampleImage.Source = new BitmapImage(new Uri(dialog.FileName));
        }

        private void UploadFiles_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Multiselect = true };
            if (dialog.ShowDialog() == true)
            {
                foreach (var file in dialog.FileNames)
                {
                    // New selections are added without checking for rows already present. If two
                    // rows share a file name, they copy to the same target, and the last copy
                    // wins.
                    Files.Add(new FileItem { FileName = Path.GetFileName(file), FilePath = file });
                }
                FilesTable.ItemsSource = null;
                FilesTable.ItemsSource = Files;
            }
        }

        private void ParseData_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ParseDataWindow();
            if (dlg.ShowDialog() == true)
            {
                // получили название + компоненты
                LoadParsedData(dlg.ParsedRecipeName,
                               dlg.ParsedComponents);
            }
        }
        public void LoadParsedData(string name, List<ComponentItem> comps)
        {
            RecipeNameBox.Text = name;

            // Replaces every row, including any total row, with the parsed list, so the table then
            // holds only what the parser returned.
            RecipeComponentsTable.Components.Clear();
            foreach (var c in comps)
                RecipeComponentsTable.Components.Add(c);

            // Calls the table's private UpdateTotals by reflection. If no such method is found, m
            // is null and totals are silently not recomputed.
            var m = RecipeComponentsTable.GetType()
                     .GetMethod("UpdateTotals",
                                System.Reflection.BindingFlags.NonPublic
                              | System.Reflection.BindingFlags.Instance);
            m?.Invoke(RecipeComponentsTable, null);
        }



        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        private string GetSafeFolderName(string name)
        {
            // Each character not allowed in file names becomes '_'. For example, "A/B" and "A:B"
            // both map to "A_B" and would share one folder.
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }

        /// <summary>
        /// Commas become dots before parsing with the invariant culture, so "1,5" gives 1.5. An
        /// empty box, or "1,234.5" (which becomes "1.234.5"), gives null.
        /// </summary>
        private double? ParseNullableDouble(string input) =>
            double.TryParse(input.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var result)
            ? result : null;

        private void SampleImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (SampleImage.Source is BitmapImage bitmap)
            {
                // Opens the current image in a modal full-size viewer. Nothing happens if no
                // bitmap is set.
                var viewer = new FullImageWindow(bitmap);
                viewer.ShowDialog();
            }
        }
        private string GetRelativePath(string fullPath)
        {
            return Path.GetRelativePath(AppContext.BaseDirectory, fullPath).Replace('\\', '/');
        }
    }
}
