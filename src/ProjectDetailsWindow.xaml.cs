/*
 * Shows a project's or branch's recipes in a searchable table and opens dialogs to edit or add
 * them. When Project.Recipes is empty, the constructor fills it from JSON storage: all
 * sub-branches for a root view, or the single file from BuildRecipePath otherwise. It keeps the
 * full list in _allRecipes. UpdateRecipeList rebuilds the RecipeView rows from that list on each
 * search or filter change, and UpdateColumnVisibility matches the columns to the checkboxes. After
 * an edit or add dialog returns true, the recipes are reloaded from storage and the rows are
 * rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ProjectDatabase.Models;

namespace ProjectDatabase
{
    public partial class ProjectDetailsWindow : Window
    {
        private readonly Project _project;
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Full unfiltered list that the rows are built from; it stays null until the constructor
        /// sets it, so handlers that fire earlier do nothing.
        /// </summary>
        private List<RecipeData>? _allRecipes;
        private readonly bool _isRootBranch;

        /// <summary>
        /// isRootBranch true means this view gathers the recipes of all sub-branches and shows the
        /// "Ветвь" column.
        /// </summary>
        public ProjectDetailsWindow(Project project, MainWindow mainWindow, bool isRootBranch)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            _project = project;
            _isRootBranch = isRootBranch;

            // Storage is read only when the project has no recipes yet; a project that already
            // holds recipes keeps them.
            if (_project.Recipes == null || _project.Recipes.Count == 0)
            {
                if (_isRootBranch)
                {
                    // Корневая ветка, рецептуры всех подветок.
                    _project.Recipes = Helpers.ProjectRecipeStorage.LoadAllFromBranches(_project.Name);
                }
                else
                {
                    // Обычная ветка.
                    var filePath = BuildRecipePath(_project.Name);
                    // A branch without a recipe file starts with an empty list instead of failing
                    // to load.
                    if (System.IO.File.Exists(filePath))
                        _project.Recipes = Helpers.ProjectRecipeStorage.LoadFromCustomPath(filePath);
                    else
                        _project.Recipes = new List<RecipeData>();
                }
            }

            _allRecipes = _project.Recipes ?? new List<RecipeData>();
            UpdateProjectDetails();
        }

        /// <summary>
        /// A name like "A/B" maps to Projects/A/B/B_recipes.json under the app folder, and "A" maps
        /// to the root branch's Projects/A/A/A_recipes.json. Any other number of segments yields an
        /// empty string.
        /// </summary>
        private string BuildRecipePath(string projectOrBranchName)
        {
            var parts = projectOrBranchName.Split('/');

            if (parts.Length == 2)
            {
                // Вложенная ветка: корневая + названия ответвлений.
                return System.IO.Path.Combine(
                    AppContext.BaseDirectory,
                    "Projects",
                    parts[0],
                    parts[1],
                    parts[1] + "_recipes.json"
                );
            }
            else if (parts.Length == 1)
            {
                // Корневая ветка.
                return System.IO.Path.Combine(
                    AppContext.BaseDirectory,
                    "Projects",
                    parts[0],
                    parts[0],
                    parts[0] + "_recipes.json"
                );
            }

            return string.Empty;
        }


        private void UpdateProjectDetails()
        {
            ProjectName.Text = _project.Name;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs after load so the rows and column visibility reflect the current checkbox
            // states and search text.
            UpdateRecipeList();
            UpdateColumnVisibility();
        }

        private void UpdateRecipeList()
        {
            if (_allRecipes == null) return;

            // The lower-cased query is compared with lower-cased names, so the search ignores
            // case; the placeholder "Поиск..." lower-cases to "поиск..." and means no filter.
            string query = SearchBox.Text.Trim().ToLower();
            if (query == "поиск...") query = "";

            var filtered = _allRecipes
                .Where(r => string.IsNullOrEmpty(query) || r.Name.ToLower().Contains(query))
                .Select((r, index) => new RecipeView
                {
                    Number = index + 1,
                    Recipe = r,
                    RecipeTitle = r.Name,
                    KR = CheckboxKR.IsChecked == true ? r.KR?.ToString("F2") ?? "" : null,
                    Modulus = CheckboxModulus.IsChecked == true ? r.Modulus?.ToString("F2") ?? "" : null,
                    Density = CheckboxDensity.IsChecked == true ? r.Density?.ToString("F2") ?? "" : null,
                    BranchName = (_isRootBranch && r.ProjectName.Contains('/'))
                         ? r.ProjectName.Split('/')[1]
                         : null
                })
                .ToList();

            RecipeTable.ItemsSource = filtered;
        }

        private void UpdateColumnVisibility()
        {
            // Returns early while RecipeTable is not set yet.
            if (RecipeTable == null) return;
            foreach (var column in RecipeTable.Columns)
            {
                // Columns are matched by their header text, so renaming a header in the markup
                // stops its visibility toggle; columns of other types are left as they are.
                if (column is DataGridTextColumn textColumn)
                {
                    var header = textColumn.Header?.ToString();
                    if (header == "КР")
                        textColumn.Visibility = CheckboxKR.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
                    else if (header == "Модуль")
                        textColumn.Visibility = CheckboxModulus.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
                    else if (header == "Плотность")
                        textColumn.Visibility = CheckboxDensity.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
                    else if (header == "Ветвь") // Столбец для ветви
                        textColumn.Visibility = _isRootBranch ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        private void Search_Click(object sender, RoutedEventArgs e) => UpdateRecipeList();
        /// <summary>
        /// A checkbox change first rebuilds the rows, because the KR, modulus and density strings
        /// are computed only for checked boxes, and then toggles the columns.
        /// </summary>
        private void FilterChanged(object sender, RoutedEventArgs e)
        {
            UpdateRecipeList();
            UpdateColumnVisibility();
        }
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateRecipeList();

        private void RecipeTable_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (RecipeTable.SelectedItem is RecipeView selectedView)
            {
                // Исходная рецептура строки: имя может повторяться в разных ветвях
                var selectedItem = selectedView.Recipe;
                if (selectedItem == null) return;

                var editWindow = new AddEditRecipeWindow(_project, selectedItem, false) { Owner = this };
                // After a confirmed edit, the list is read again from storage rather than patched
                // in memory, using the same source this view's constructor uses.
                if (editWindow.ShowDialog() == true)
                {
                    if (_isRootBranch)
                        _project.Recipes = Helpers.ProjectRecipeStorage.LoadAllFromBranches(_project.Name);
                    else
                        _project.Recipes = Helpers.ProjectRecipeStorage.LoadFromCustomPath(BuildRecipePath(_project.Name));

                    _allRecipes = _project.Recipes ?? new List<RecipeData>();
                    UpdateRecipeList();
                }
            }
        }

        private void AddRecipeButton_Click(object sender, RoutedEventArgs e)
        {
            // A new recipe starts with 15 blank components numbered 1 to 15, followed by a total
            // row with Index 0, the same last-row total that ParseDataWindow appends. In the root
            // view it gets no BranchName; otherwise it gets the last segment of the name, so "A/B"
            // gives "B".
            var newRecipe = new RecipeData
            {
                ProjectName = _project.Name,
                BranchName = _isRootBranch ? null : _project.Name.Split('/').Last(),
                Components = Enumerable.Range(1, 15).Select(i => new ComponentItem { Index = i }).ToList()
            };
            newRecipe.Components.Add(new ComponentItem
            {
                Index = 0,
                IsTotalRow = true
            });

            var addWindow = new AddEditRecipeWindow(_project, newRecipe, isEditMode: true)
            {
                Owner = this
            };
            if (addWindow.ShowDialog() == true)
            {
                if (_isRootBranch)
                    _project.Recipes = Helpers.ProjectRecipeStorage.LoadAllFromBranches(_project.Name);
                else
                    _project.Recipes = Helpers.ProjectRecipeStorage.LoadFromCustomPath(BuildRecipePath(_project.Name));

                _allRecipes = _project.Recipes ?? new List<RecipeData>();
                UpdateRecipeList();
                // Unlike the edit path, adding also asks the main window to save its projects.
                _mainWindow.SaveProjects();
            }
        }

        private void EditProject_Click(object sender, RoutedEventArgs e)
        {
            // This window closes before the edit dialog opens, so it never shows the renamed
            // project. The main window applies the changes to its own entry of the project
            // ("P" of "P/B"), which the open views share.
            Close();

            // Looks up the top-level project by the part of the name before the first '/', and
            // falls back to this view's project when none matches.
            var project = _mainWindow.Projects.FirstOrDefault(p => p.Name == _project.Name.Split('/')[0]) ?? _project;
            var editWindow = new EditProjectWindow(project, _mainWindow);
            if (editWindow.ShowDialog() == true)
            {
                _mainWindow.ApplyProjectChanges(project, editWindow.NewProjectName, editWindow.TempCoverPath);
            }
            
        }
        /// <summary>
        /// SearchBox_GotFocus and SearchBox_LostFocus keep the "Поиск..." placeholder: it is
        /// cleared on focus and restored when the box is left blank or whitespace.
        /// </summary>
        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (SearchBox.Text == "Поиск...")
            {
                SearchBox.Text = "";
            }
        }

        private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(SearchBox.Text))
            {
                SearchBox.Text = "Поиск...";
            }
        }

        private void RecipeTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }

    /// <summary>
    /// Row bound to RecipeTable. Recipe keeps the source object, so a double-click edits exactly
    /// that recipe. A null KR, Modulus, Density or BranchName goes with a hidden column.
    /// </summary>
    public class RecipeView
    {
        public int Number { get; set; }
        public RecipeData Recipe { get; set; }
        public string RecipeTitle { get; set; }
        public string? KR { get; set; }
        public string? Modulus { get; set; }
        public string? Density { get; set; }
        public string? BranchName { get; set; }
    }
}
