/*
 * Shows a project's branch tree beside a grid of the selected branch's recipes, and lets the user
 * add, rename and delete branches and add, edit and delete recipes. The branches live in
 * _branches, one in-memory tree whose nodes are also the Tag of every TreeViewItem. Each branch
 * change mutates that tree, saves the whole tree through BranchStorage.SaveBranches and rebuilds
 * the view with PopulateBranchTree. Selecting an item reloads the grid. The root node, whose Name
 * equals the project name, gathers recipes from all branch folders; any other node reads
 * Projects/<Project>/<Branch>/<Branch>_recipes.json. Recipe dialogs go through
 * AddEditRecipeWindow, and the selected branch's grid is reloaded after each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.Json;
using ClosedXML.Excel;
using System.Windows.Media;
using ProjectDatabase.Helpers;
using ProjectDatabase.Models;
using Microsoft.VisualBasic;

namespace ProjectDatabase
{
    public partial class RecipeListWindow : Window
    {
        /// <summary>
        /// The project's Name builds every folder path used here and identifies the root branch in
        /// LoadRecipesForBranch.
        /// </summary>
        private readonly Project _currentProject;
        /// <summary>
        /// Used here only to hand on to BranchTreeWindow when switching views.
        /// </summary>
        private readonly MainWindow _mainWindow;

        /// <summary>
        /// Recomputed on every access, e.g. a project named "Alpha" gives
        /// &lt;base&gt;\Projects\Alpha.
        /// </summary>
        private string ProjectPath => Path.Combine(AppContext.BaseDirectory, "Projects", _currentProject.Name);
        /// <summary>
        /// The roots of the branch tree, starting empty so PopulateBranchTree has a list to read
        /// even if the first load throws.
        /// </summary>
        private List<BranchNode> _branches = new();

        public RecipeListWindow(Project project, MainWindow mainWindow)
        {
            InitializeComponent();
            _currentProject = project;
            _mainWindow = mainWindow;

            // The tree must exist before anything can be selected; selecting the first item raises
            // SelectedItemChanged, which fills the grid.
            LoadBranches();

            if (BranchTreeView.Items.Count > 0)
                ((TreeViewItem)BranchTreeView.Items[0]).IsSelected = true; // Только корневую ветку выделяем

            // Registered on the tree with handledEventsToo set to true, so a right click on any
            // item reaches the handler even if an inner element already marked the event handled.
            BranchTreeView.AddHandler(TreeViewItem.PreviewMouseRightButtonDownEvent,
                          new MouseButtonEventHandler(TreeViewItem_RightClick), true);
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element, such as the header text, to its
        /// TreeViewItem. Selecting it lets every context-menu handler, all of which read
        /// SelectedItem, act on the clicked branch. A click outside any item changes nothing.
        /// </summary>
        private void TreeViewItem_RightClick(object sender, MouseButtonEventArgs e)
        {
            // Найти TreeViewItem, который был под мышью
            DependencyObject original = e.OriginalSource as DependencyObject;
            while (original != null && !(original is TreeViewItem))
                original = VisualTreeHelper.GetParent(original);

            if (original is TreeViewItem item)
            {
                item.IsSelected = true;  // Правый клик выделяет элемент дерева
                e.Handled = true;        // Предотвращаем дальнейшую обработку событий
            }
        }

        // ----------- Дабл-клик по рецептуре открывает редактирование ------------
        private void RecipeGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking a header or an empty area leaves SelectedItem null, which leads to
            // the message below.
            if (RecipeGrid.SelectedItem is RecipeData selectedRecipe)
            {
                // The third argument is false here, with an existing recipe, and true in
                // AddRecipe_Click, where a freshly built recipe is passed.
                var editWindow = new AddEditRecipeWindow(_currentProject, selectedRecipe, false);
                // ShowDialog returns true only when the dialog sets DialogResult to true; a
                // cancelled dialog leaves the grid as it was.
                if (editWindow.ShowDialog() == true)
                {
                    // После закрытия окна обновляем таблицу только для выбранной ветви
                    if (BranchTreeView.SelectedItem is TreeViewItem item && item.Tag is BranchNode branchTag)
                        LoadRecipesForBranch(branchTag);
                }
            }
            else
            {
                MessageBox.Show("Выделенная строка не определена или имеет неверный тип.");
            }
        }

        /// <summary>
        /// Rebuilds every item from _branches. The new items start unselected, so the old selection
        /// does not carry over.
        /// </summary>
        private void PopulateBranchTree()
        {
            BranchTreeView.Items.Clear();
            foreach (var root in _branches)
            {
                var item = CreateBranchItemRecursive(root);
                BranchTreeView.Items.Add(item);
            }
        }

        /// <summary>
        /// A depth-first copy of the subtree. Header shows the name, and Tag keeps the node itself
        /// for the handlers.
        /// </summary>
        private TreeViewItem CreateBranchItemRecursive(BranchNode node)
        {
            var item = new TreeViewItem
            {
                Header = node.Name,
                Tag = node
            };

            foreach (var child in node.Children)
            {
                item.Items.Add(CreateBranchItemRecursive(child));
            }

            return item;
        }

        /// <summary>
        /// Paths come from the recipe's own ProjectName ("P" of "P/B") and BranchName, not from the
        /// selected tree item. The branch file is rewritten first, and the recipe folder is deleted
        /// only when a matching entry was found.
        /// </summary>
        private void DeleteRecipe_Click(object sender, RoutedEventArgs e)
        {
            if (RecipeGrid.SelectedItem is not RecipeData selectedRecipe)
            {
                MessageBox.Show("Пожалуйста, выберите рецептуру для удаления.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show($"Удалить рецептуру '{selectedRecipe.Name}'?", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // With ProjectName "Alpha/Main", BranchName "B1" and recipe "R", the branch file is
            // <base>\Projects\Alpha\B1\B1_recipes.json and the attachments folder is
            // <base>\Projects\Alpha\B1\R.
            try
            {
                // 📁 Путь к папке проекта
                var projectDir = Path.Combine(AppContext.BaseDirectory, "Projects", selectedRecipe.ProjectName.Split('/')[0], selectedRecipe.BranchName);

                // 📂 Путь к папке рецептуры
                var recipeFolder = Path.Combine(projectDir, selectedRecipe.Name);

                // 📄 Путь к файлу ветви
                var recipeFilePath = Path.Combine(projectDir, $"{selectedRecipe.BranchName}_recipes.json");

                // 🔍 Загружаем список текущих рецептур
                var allRecipes = ProjectRecipeStorage.LoadFromCustomPath(recipeFilePath);

                // 🎯 Ищем нужную рецептуру по имени
                var match = allRecipes.FirstOrDefault(r => r.Name == selectedRecipe.Name);

                // ✅ Если найдена — удаляем и сохраняем
                if (match != null)
                {
                    // Only the first recipe with that name is removed.
                    allRecipes.Remove(match);
                    // The list is saved before the folder is deleted, so if the deletion throws,
                    // the entry is already gone from the file and the catch reports the error.
                    ProjectRecipeStorage.SaveToCustomPath(recipeFilePath, allRecipes);

                    // 🧹 Удаляем вложения
                    if (Directory.Exists(recipeFolder))
                    {
                        // Recursive deletion also removes every file and subfolder inside the
                        // recipe folder.
                        Directory.Delete(recipeFolder, recursive: true);
                    }
                }

                // 🔄 Обновляем отображение выбранной в дереве ветви
                if (BranchTreeView.SelectedItem is TreeViewItem item && item.Tag is BranchNode node)
                    LoadRecipesForBranch(node);
            }
            catch (Exception ex)
            {
                // Any I/O or storage failure in the steps above ends here, and the rest of the
                // steps are skipped.
                MessageBox.Show($"Ошибка при удалении рецептуры:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RefreshBranches_Click(object sender, RoutedEventArgs e)
        {
            // Rereads and rebuilds only the tree; the grid keeps its rows until another item is
            // selected.
            LoadBranches();
        }

        private void BranchTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The Tag check also covers a null selection, such as the one left after Items.Clear
            // during a rebuild.
            if (BranchTreeView.SelectedItem is TreeViewItem item && item.Tag is BranchNode node)
            {
                LoadRecipesForBranch(node);
            }
        }

        private void LoadRecipesForBranch(BranchNode node)
        {
            // Если это корневая ветка проекта, тянем всё что есть в папках Projects/<ProjectName>/*
            if (node.Name == _currentProject.Name)
            {
                // The root is recognised only by its Name being equal to the project name; it
                // shows the recipes of every branch together.
                var allRecipes = ProjectRecipeStorage.LoadAllFromBranches(_currentProject.Name);
                RecipeGrid.ItemsSource = allRecipes;
                RecipeGrid.Items.Refresh();
            }
            else
            {
                // Every non-root branch sits directly under the project folder, whatever its
                // depth, e.g. project "Alpha" and node "B1" give
                // <base>\Projects\Alpha\B1\B1_recipes.json.
                var recipeFilePath = Path.Combine(
                    Path.Combine(AppContext.BaseDirectory, "Projects", _currentProject.Name, node.Name),
                    $"{node.Name}_recipes.json"
                );

                if (File.Exists(recipeFilePath))
                {
                    var recipes = ProjectRecipeStorage.LoadFromCustomPath(recipeFilePath);
                    RecipeGrid.ItemsSource = recipes;
                    RecipeGrid.Items.Refresh();
                }
                else
                {
                    // A missing file shows an empty grid instead of an error.
                    RecipeGrid.ItemsSource = new List<RecipeData>();
                    RecipeGrid.Items.Refresh();
                }
            }

            // Скрываем либо показываем колонку "Ветвь", в зависимости от выбранного узла
            if (this.RecipeGrid != null)
            {
                // The column is found by its header text, which must match the XAML, and only
                // among text columns.
                var branchColumn =
                    this.RecipeGrid.Columns
                        .OfType<DataGridTextColumn>()
                        .FirstOrDefault(c => c.Header?.ToString() == "Ветвь");
                // The column is shown only for the root, where rows from different branches are
                // mixed.
                if (branchColumn != null)
                {
                    // Если выбран корень (node.Name == _currentProject.Name), показываем колонку, иначе прячем.
                    branchColumn.Visibility = (node.Name == _currentProject.Name)
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Replaces the in-memory tree from storage and rebuilds the view; a file that can't be
        /// read is reported and the tree held so far stays.
        /// </summary>
        private void LoadBranches()
        {
            try
            {
                _branches = BranchStorage.LoadBranches(_currentProject.Name);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при загрузке ветвей:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            PopulateBranchTree();
        }

        /// <summary>
        /// Loads through LoadBranchesAndRebuildTree instead of LoadBranches. A null or empty result
        /// is reported and gives an empty tree; otherwise every node gets its Parent link before
        /// the view is built.
        /// </summary>
        private void LoadBranchesAndSetupParents()
        {
            var loadedBranches = BranchStorage.LoadBranchesAndRebuildTree(_currentProject.Name);
            if (loadedBranches == null || loadedBranches.Count == 0)
            {
                MessageBox.Show("Не удалось загрузить ветви проекта или список пуст.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                _branches = new List<BranchNode>();
                PopulateBranchTree();
                return;
            }

            _branches = loadedBranches;

            // Рекурсивно выставляем родителей
            foreach (var root in _branches)
            {
                // Roots get a null parent.
                SetParentLinks(root, null);
            }

            PopulateBranchTree();
        }

        /// <summary>
        /// Sets Parent for the whole subtree; the recursion goes as deep as the tree.
        /// </summary>
        private void SetParentLinks(BranchNode node, BranchNode parent)
        {
            node.Parent = parent;
            foreach (var child in node.Children)
            {
                SetParentLinks(child, node);
            }
        }

        /// <summary>
        /// The new window gets the same project and main window, and NavigationHelper handles
        /// replacing this one.
        /// </summary>
        private void SwitchToTreeView_Click(object sender, RoutedEventArgs e)
        {
            // Создаём новое окно с древом (без списка ветвей)
            var branchTreeWindow = new BranchTreeWindow(_currentProject, _mainWindow);

            // Плавно меняем текущее окно на новое
            NavigationHelper.SwitchWindow(this, branchTreeWindow);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Закрыть окно по нажатию клавиши Enter
            if (e.Key == Key.Enter)
            {
                // Closing raises OnClosed, which shows the main window again if it is hidden.
                Close();
            }
        }

        // После закрытия показываем главное окно, если оно скрыто
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The main window is shown only when it exists and is hidden.
            var main = Application.Current.MainWindow;
            if (main != null && !main.IsVisible)
            {
                main.Show();
            }
        }

        private void AddSubBranch_Click(object sender, RoutedEventArgs e)
        {
            if (BranchTreeView.SelectedItem is TreeViewItem item && item.Tag is BranchNode parentNode)
            {
                // InputBox returns an empty string on Cancel, which the whitespace check rejects,
                // so cancelling adds nothing.
                string name = Interaction.InputBox("Введите название подветви:", "Добавить ветвь", "");
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // Папка ветви названа её именем: имя должно годиться для папки и не повторяться
                    if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    {
                        MessageBox.Show("Название ветви содержит недопустимые символы.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // Searches every level of the tree, because all branch folders sit side by
                    // side in the project folder. The comparison is case-sensitive.
                    bool IsNameUsed(List<BranchNode> nodes) => nodes.Any(n => n.Name == name || IsNameUsed(n.Children));
                    if (IsNameUsed(_branches))
                    {
                        MessageBox.Show("Ветвь с таким именем уже существует!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // X and Y are the node's canvas position; the child starts 50 units right of
                    // and below its parent, e.g. a parent at (100, 40) gives (150, 90).
                    var newNode = new BranchNode
                    {
                        Name = name,
                        X = parentNode.X + 50,
                        Y = parentNode.Y + 50
                    };
                    // The node joins the in-memory tree first; the tree is saved only after the
                    // folder and the file exist.
                    parentNode.Children.Add(newNode);

                    // 1) Папка ветви создаётся прямо в Projects/<Project>/ на любой глубине дерева:
                    //    там её рецептуры сохраняются и читаются
                    string newDirPath = Path.Combine(ProjectPath, newNode.Name);

                    if (!Directory.Exists(newDirPath))
                    {
                        Directory.CreateDirectory(newDirPath);
                        // Console output for debugging only.
                        Console.WriteLine($"[DEBUG] Created branch folder: {newDirPath}");
                    }

                    // 2) Создать пустой файл рецептов внутри новой папки, чтобы _recipes.json всегда находился там же  
                    var newFilePath = Path.Combine(newDirPath, newNode.Name + "_recipes.json");
                    // An existing file is kept, so a folder left on disk under this name keeps the
                    // recipes already stored there.
                    if (!File.Exists(newFilePath))
                    {
                        // Создадим хотя бы пустой JSON, чтобы в будущем было куда писать
                        File.WriteAllText(newFilePath, "[]");
                        // Console output for debugging only.
                        Console.WriteLine($"[DEBUG] Created empty recipe file: {newFilePath}");
                    }

                    // 3) Сохраняем обновлённое дерево ветвей
                    BranchStorage.SaveBranches(_currentProject.Name, _branches);
                    // A rebuild is needed because the view holds copies of the tree structure, not
                    // live bindings.
                    PopulateBranchTree();
                }
            }
        }

        /// <summary>
        /// Rename and Delete are disabled for the root, the node with no ParentName. The node is the
        /// selected one, since a right click selects its item first. The items are looked up by
        /// header text, which must match the XAML menu.
        /// </summary>
        private void BranchTreeView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (BranchTreeView.ContextMenu is ContextMenu cm)
            {

                if (BranchTreeView.SelectedItem is TreeViewItem item && item.Tag is BranchNode node)
                {
                    var renameItem = cm.Items.OfType<MenuItem>().FirstOrDefault(i => (string)i.Header == "Переименовать ветвь");
                    var deleteItem = cm.Items.OfType<MenuItem>().FirstOrDefault(i => (string)i.Header == "Удалить ветвь");
                    bool isRootBranch = string.IsNullOrEmpty(node.ParentName);
                    if (renameItem != null) renameItem.IsEnabled = !isRootBranch;
                    if (deleteItem != null) deleteItem.IsEnabled = !isRootBranch;
                }

            }
        }

        private void RenameBranch_Click(object sender, RoutedEventArgs e)
        {
            if (BranchTreeView.SelectedItem is TreeViewItem item && item.Tag is BranchNode node)
            {
                // The current name is the default text; Cancel returns an empty string, and an
                // unchanged name skips the rename.
                string newName = Interaction.InputBox("Введите новое название:", "Переименовать ветвь", node.Name);
                if (!string.IsNullOrWhiteSpace(newName) && newName != node.Name)
                {
                    // Папка ветви, её файл рецептур и BranchName в нём переименовываются вместе с узлом
                    try
                    {
                        // The folder is renamed before the node. On failure the method returns
                        // before node.Name changes, so the saved tree keeps the old name.
                        BranchStorage.RenameBranchFolder(_currentProject.Name, node.Name, newName);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Ошибка при переименовании папки:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    node.Name = newName;
                    // The whole tree is saved, since the renamed node is shared with _branches.
                    BranchStorage.SaveBranches(_currentProject.Name, _branches);
                    PopulateBranchTree();
                }
            }
        }

        private void DeleteBranch_Click(object sender, RoutedEventArgs e)
        {
            if (BranchTreeView.SelectedItem is TreeViewItem item && item.Tag is BranchNode node)
            {
                // The root is refused here too, not only in the context menu.
                if (string.IsNullOrEmpty(node.ParentName))
                {
                    MessageBox.Show("Нельзя удалить корневую ветвь проекта.", "Запрещено", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (MessageBox.Show($"Удалить ветвь '{node.Name}' и все её файлы?", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // The node is removed by reference, together with its whole subtree. The tree
                    // is saved before the folders are deleted, so a failed deletion is only
                    // reported as a warning.
                    RemoveBranchRecursive(_branches, node);
                    BranchStorage.SaveBranches(_currentProject.Name, _branches);
                    PopulateBranchTree();

                    // 🔥 Удаляем папку ветви
                    try
                    {
                        // Folders of the branch and of its sub-branches, each directly under the
                        // project folder.
                        BranchStorage.DeleteBranchFolders(_currentProject.Name, node);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Ошибка при удалении папки ветви:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        private void AddRecipe_Click(object sender, RoutedEventArgs e)
        {
            // Checked again here because the handler reads fields of the project below.
            if (_currentProject == null)
            {
                MessageBox.Show("Ошибка: проект не загружен.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (BranchTreeView.SelectedItem is not TreeViewItem treeItem ||
                treeItem.Tag is not BranchNode selectedBranch)
            {
                MessageBox.Show("Пожалуйста, выберите ветвь перед добавлением рецептуры.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Rows 1 to 15 are the component lines, and a total row with index 0 is appended
                // last, giving 16 entries.
                var newRecipe = new RecipeData
                {
                    ProjectName = _currentProject.Name,
                    BranchName = selectedBranch.Name,
                    Components = Enumerable.Range(1, 15)
                                           .Select(i => new ComponentItem { Index = i })
                                           .ToList()
                };

                newRecipe.Components.Add(new ComponentItem
                {
                    Index = 0,
                    IsTotalRow = true
                });

                // Owner keeps the dialog above this window.
                var addEditWindow = new AddEditRecipeWindow(_currentProject, newRecipe, true)
                {
                    Owner = this
                };

                var result = addEditWindow.ShowDialog();
                if (result == true)
                {
                    // Reloads the branch captured before the dialog opened, not whatever is
                    // selected afterwards.
                    LoadRecipesForBranch(selectedBranch); // Обновляет список рецептур правильной ветви
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Произошла ошибка при создании рецептуры:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Depth-first search using List.Contains and Remove, which compare with Equals. It stops
        /// after the first removal and returns true, and returns false when the node is not found
        /// at any level.
        /// </summary>
        private bool RemoveBranchRecursive(List<BranchNode> list, BranchNode toRemove)
        {
            if (list.Contains(toRemove))
            {
                return list.Remove(toRemove);
            }

            foreach (var child in list)
            {
                if (RemoveBranchRecursive(child.Children, toRemove))
                    return true;
            }
            return false;
        }
    }
}
