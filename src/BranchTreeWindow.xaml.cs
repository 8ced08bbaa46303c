/*
 * Displays one project's branch tree twice: as draggable nodes on a zoomable, pannable canvas
 * joined by curves, and as a TreeView list. Selecting a list item highlights the matching node and
 * scrolls to it. The model is _branches, and each edit (add, rename, status, comment, move,
 * delete) changes it, saves it through BranchStorage, and rebuilds the canvas and/or the list.
 * Connector curves need measured control sizes, so they are drawn in a dispatcher pass after
 * layout; while nodes are dragged, a flag and a 16 ms timer batch the redraws. Double-clicks open
 * recipe windows, and zoom plus scroll offset are kept in scroll.json between sessions.
 */
using Microsoft.VisualBasic;
using ProjectDatabase.Helpers;
using ProjectDatabase.Models;
using ProjectDatabase.UserControls;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Canvas = System.Windows.Controls.Canvas;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MouseButton = System.Windows.Input.MouseButton;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using Path = System.IO.Path;
using Point = System.Windows.Point;

namespace ProjectDatabase
{
    public partial class BranchTreeWindow
    {
        /// <summary>
        /// Middle-button position in window coordinates; it is overwritten on every move, so each
        /// pan step uses only the distance since the previous event.
        /// </summary>
        private Point _lastMiddleClickPosition;
        /// <summary>
        /// True from middle-button press to release; ScrollViewer_MouseMove pans only while this is
        /// set and the button is still down.
        /// </summary>
        private bool _isPanning;
        /// <summary>
        /// Top-level branches, with nested branches held in each node's Children. Element 0 is
        /// treated as the root by the context menu, the canvas double-click and
        /// CollectRecipesRecursive.
        /// </summary>
        private List<BranchNode> _branches;
        private DispatcherTimer _lineUpdateTimer;
        /// <summary>
        /// Set by any node's PositionChanged and cleared by the timer tick, so several moves within
        /// one 16 ms interval cause a single redraw.
        /// </summary>
        private bool _pendingRedraw = false;
        private Project _project;
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// The control that currently has the gold glow, kept so the next HighlightBranch can
        /// remove it.
        /// </summary>
        private BranchNodeControl? _currentHighlighted;

        /// <summary>
        /// Project folder under the application directory; for a project named Alpha, scroll.json
        /// goes to &lt;base&gt;/Projects/Alpha/scroll.json.
        /// </summary>
        string ProjectPath => Path.Combine(AppContext.BaseDirectory, "Projects", _project.Name);

        public BranchTreeWindow(Project project, MainWindow mainWindow)
        {
            InitializeComponent();
            _project = project;
            _mainWindow = mainWindow;

            // Preview (tunneling) events reach the ScrollViewer before its child controls, so the
            // middle-button pan is seen even when the press lands on a node.
            BranchScrollViewer.PreviewMouseDown += ScrollViewer_MouseDown;
            BranchScrollViewer.PreviewMouseMove += ScrollViewer_MouseMove;
            BranchScrollViewer.PreviewMouseUp += ScrollViewer_MouseUp;

            // Таймер перерисовки линий во время перетаскивания (≈60 fps)
            _lineUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _lineUpdateTimer.Tick += LineUpdateTimer_Tick;
            // The timer runs for the whole lifetime of the window and is stopped in OnClosed.
            _lineUpdateTimer.Start();

            // Loads the tree, builds the canvas and the list before selection changes are handled.
            LoadAndRenderBranches();
            BranchList.SelectedItemChanged += BranchList_SelectedItemChanged;
        }

        /// <summary>
        /// Zoom applied by LoadAndRenderBranches; RestoreScrollPosition can replace it with the
        /// value saved in scroll.json once the window has loaded.
        /// </summary>
        private double _currentZoom = 1.0;

        /// <summary>
        /// List items carry their BranchNode in Tag (see CreateBranchItemRecursive). The node is
        /// highlighted first and then centred in the viewport.
        /// </summary>
        private void BranchList_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (BranchList.SelectedItem is TreeViewItem item && item.Tag is BranchNode branch)
            {
                HighlightBranch(branch);
                ZoomToBranch(branch);
            }
        }

        /// <summary>
        /// Opens the recipe view for the selected list item, with the same root handling as
        /// OpenRecipeWindowForBranch.
        /// </summary>
        private void BranchList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (BranchList.SelectedItem is TreeViewItem item && item.Tag is BranchNode branch)
            {
                OpenRecipeWindowForBranch(branch); // Открываем окно рецептур
            }
        }

        /// <summary>
        /// Tunneling counterpart of the double-click handler; it opens the same recipe view for the
        /// selected item.
        /// </summary>
        private void BranchList_PreviewMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (BranchList.SelectedItem is TreeViewItem item && item.Tag is BranchNode branch)
            {
                OpenRecipeWindowForBranch(branch);
            }
        }

        // Скролл к центру ветви на холсте
        private void ZoomToBranch(BranchNode branch)
        {
            // Returns early when the branch has no control on the canvas, for example before the
            // canvas is rendered.
            var control = FindControlForBranch(branch);
            if (control == null) return;

            double zoom = ZoomTransform.ScaleX;

            // Координаты контрола с учётом зума
            double left = Canvas.GetLeft(control);
            double top = Canvas.GetTop(control);

            // Centre of the control in unscaled canvas units; RenderBranchRecursive always sets
            // Left and Top, so these are not NaN.
            double centerX = left + control.ActualWidth / 2;
            double centerY = top + control.ActualHeight / 2;

            // Масштабируем координаты центра
            double scrollX = centerX * zoom - BranchScrollViewer.ViewportWidth / 2;
            // Example: left 200 and width 100 give centreX 250; at zoom 2 that is 500, and with a
            // 400-wide viewport the offset is 500 - 200 = 300.
            double scrollY = centerY * zoom - BranchScrollViewer.ViewportHeight / 2;

            BranchScrollViewer.ScrollToHorizontalOffset(scrollX);
            BranchScrollViewer.ScrollToVerticalOffset(scrollY);
        }

        /// <summary>
        /// A middle press starts panning. The mouse is captured so moves keep arriving even when
        /// the pointer leaves the viewer. Marking the event handled keeps the press away from the
        /// nodes underneath.
        /// </summary>
        private void ScrollViewer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                _lastMiddleClickPosition = e.GetPosition(this);
                _isPanning = true;
                BranchScrollViewer.CaptureMouse();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ctrl+wheel changes zoom by a fixed 0.1 per wheel event, whatever the size of Delta.
        /// Without Ctrl the event is left unhandled, so the ScrollViewer scrolls as usual.
        /// </summary>
        private void Window_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            double zoom = this.ZoomTransform.ScaleX;

            if (Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))
            {
                if (e.Delta > 0)
                    zoom += 0.1;
                else if (e.Delta < 0)
                    zoom -= 0.1;

                _currentZoom = zoom;
                // Keeps the applied scale within 0.2–3.0; at 0.2 one more downward notch gives
                // 0.1, which is clamped back to 0.2.
                zoom = Math.Clamp(zoom, 0.2, 3.0);
                this.ZoomTransform.ScaleX = this.ZoomTransform.ScaleY = zoom;

                e.Handled = true;
            }
        }

        /// <summary>
        /// The offset moves opposite to the mouse, so the content follows the cursor: dragging 30
        /// px to the right lowers HorizontalOffset by 30.
        /// </summary>
        private void ScrollViewer_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isPanning && e.MiddleButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                Point currentPosition = e.GetPosition(this);
                Vector delta = currentPosition - _lastMiddleClickPosition;
                _lastMiddleClickPosition = currentPosition;

                // Рассчитываем новый offset
                double newOffsetX = BranchScrollViewer.HorizontalOffset - delta.X;
                double newOffsetY = BranchScrollViewer.VerticalOffset - delta.Y;

                BranchScrollViewer.ScrollToHorizontalOffset(newOffsetX);
                BranchScrollViewer.ScrollToVerticalOffset(newOffsetY);
            }
        }

        /// <summary>
        /// Ends the pan and releases the capture taken in ScrollViewer_MouseDown; other buttons
        /// pass through untouched.
        /// </summary>
        private void ScrollViewer_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle && _isPanning)
            {
                _isPanning = false;
                BranchScrollViewer.ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Redraws at most once per tick and only after a node has moved; on idle ticks nothing
        /// happens.
        /// </summary>
        private void LineUpdateTimer_Tick(object sender, EventArgs e)
        {
            if (_pendingRedraw)
            {
                _pendingRedraw = false;
                RedrawAllLines();
            }
        }

        private void LoadAndRenderBranches()
        {
            try
            {
                // The empty-tree check below relies on LoadBranches returning a list; if it throws
                // instead, the catch block handles it.
                _branches = BranchStorage.LoadBranches(_project.Name);
                this.ZoomTransform.ScaleX = this.ZoomTransform.ScaleY = _currentZoom;

                if (_branches.Count == 0)
                {
                    // The seeded root carries the project's name, which is how
                    // OpenRecipeWindowForBranch later recognises the root (name equal to project
                    // name).
                    _branches.Add(new BranchNode { Name = _project.Name, X = 100, Y = 100 });
                    BranchStorage.SaveBranches(_project.Name, _branches);
                }

                RenderBranches();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при загрузке ветвей:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                // If loading threw before anything was assigned, an empty list keeps later code
                // working; with an empty list Window_Closing writes nothing.
                _branches ??= new List<BranchNode>();
            }
            // Runs on both the success and the failure path, so the list always matches whatever
            // _branches holds.
            PopulateBranchList();
        }

        /// <summary>
        /// A new menu is built on every right-click and opened directly. Each handler captures this
        /// control and its Branch, so actions always apply to the node that was clicked.
        /// </summary>
        private void ShowContextMenu(BranchNodeControl control)
        {
            var menu = new ContextMenu();
            menu.Items.Clear();

            // === Рецептура ===
            var recipeItem = new MenuItem { Header = "📄 Добавить рецептуру" };
            // The recipe editor is modal; once it closes with OK, the branch's recipe view opens
            // (see AddRecipeToBranch).
            recipeItem.Click += (s, e) => AddRecipeToBranch(control.Branch);
            menu.Items.Add(recipeItem);

            // === Подветвь ===
            var subBranchItem = new MenuItem { Header = "➕ Добавить подветвь" };
            subBranchItem.Click += (s, e) => AddSubBranch(control);
            menu.Items.Add(subBranchItem);

            // === Переименовать ===
            var renameItem = new MenuItem { Header = "✏ Переименовать ветвь" };
            renameItem.Click += (s, e) => RenameBranch(control);
            menu.Items.Add(renameItem);

            // === Статус ===
            var statusMenu = new MenuItem { Header = "📋 Статус..." };
            statusMenu.Items.Add(CreateStatusItem("🎯 Активная", BranchNodeControl.BranchStatus.Active));
            statusMenu.Items.Add(CreateStatusItem("🔄 В процессе", BranchNodeControl.BranchStatus.InProgress));
            statusMenu.Items.Add(CreateStatusItem("✅ Выполнена", BranchNodeControl.BranchStatus.Completed));
            statusMenu.Items.Add(CreateStatusItem("❌ Отменена", BranchNodeControl.BranchStatus.Cancelled));
            statusMenu.Items.Add(CreateStatusItem("❗ Важная", BranchNodeControl.BranchStatus.Important));
            statusMenu.Items.Add(CreateStatusItem("📝 Поставить задачу", BranchNodeControl.BranchStatus.Assigned));
            statusMenu.Items.Add(CreateStatusItem("💀 Идея не имеет смысла", BranchNodeControl.BranchStatus.DeadIdea));

            menu.Items.Add(statusMenu);

            // === Комментарий ===
            var commentMenu = new MenuItem { Header = "💬 Комментарий..." };
            var editCommentItem = new MenuItem { Header = "✏ Изменить комментарий" };
            // The dialog is seeded with the current comment, or "" when none. Only a true dialog
            // result stores the text, refreshes the tooltip and saves; Cancel changes nothing.
            editCommentItem.Click += (s, e) =>
            {
                var currentComment = control.Branch.Comment ?? "";
                var window = new CommentWindow(currentComment);
                if (window.ShowDialog() == true)
                {
                    control.Branch.Comment = window.CommentText;
                    SetBranchTooltip(control);
                    BranchStorage.SaveBranches(_project.Name, _branches);
                }
            };

            var deleteCommentItem = new MenuItem { Header = "🗑 Удалить комментарий" };
            // Clearing sets null, which SetBranchTooltip treats as no comment and so removes the
            // tooltip.
            deleteCommentItem.Click += (s, e) =>
            {
                control.Branch.Comment = null;
                SetBranchTooltip(control);
                BranchStorage.SaveBranches(_project.Name, _branches);
            };

            commentMenu.Items.Add(editCommentItem);
            commentMenu.Items.Add(deleteCommentItem);

            menu.Items.Add(commentMenu);

            // === Удаление ===
            var deleteItem = new MenuItem { Header = "❌ Удалить ветвь" };
            deleteItem.Click += (s, e) => DeleteBranch(control);

            // Compared by reference, so only the first top-level branch is protected; any other
            // top-level branch can still be deleted.
            if (control.Branch == _branches[0])
                deleteItem.IsEnabled = false;

            menu.Items.Add(new Separator());
            menu.Items.Add(deleteItem);

            menu.IsOpen = true;

            // Local function so each status item's handler can capture both the chosen status and
            // the enclosing control; every choice updates the icon and saves at once.
            MenuItem CreateStatusItem(string title, BranchNodeControl.BranchStatus status)
            {
                var item = new MenuItem { Header = title };
                item.Click += (s, e) =>
                {
                    control.Branch.Status = status;
                    control.UpdateStatusIcon();
                    BranchStorage.SaveBranches(_project.Name, _branches);
                };
                return item;
            }
        }

        private void SetBranchTooltip(BranchNodeControl control)
        {
            // Whitespace-only comments count as empty and remove the tooltip. A zero initial delay
            // shows a real comment as soon as the pointer rests on the node.
            if (!string.IsNullOrWhiteSpace(control.Branch.Comment))
            {
                ToolTipService.SetToolTip(control, control.Branch.Comment);
                ToolTipService.SetInitialShowDelay(control, 0);
            }
            else
            {
                ToolTipService.SetToolTip(control, null);
            }
        }

        private void AddSubBranch(BranchNodeControl parentControl)
        {
            // InputBox returns an empty string on Cancel, which the whitespace check below treats
            // as abort.
            string newName = Interaction.InputBox(
                "Введите название новой подветви:",
                "Добавить ветвь",
                "Новая ветвь");

            // An empty or whitespace name ends the method before the tree or the disk are touched.
            if (string.IsNullOrWhiteSpace(newName)) return;

            // Проверка на уникальность имени
            if (IsBranchNameUsed(newName))
            {
                MessageBox.Show("Ветвь с таким именем уже существует!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The name becomes both a folder name and part of a file name, so characters that are
            // invalid in file names are rejected.
            if (newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                MessageBox.Show("Название ветви содержит недопустимые символы.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Создаём новую ветвь
            var newBranch = new BranchNode
            {
                Name = newName,
                X = parentControl.Branch.X + 160,
                Y = parentControl.Branch.Y + 100
            };

            // Attached in memory first; the tree is written to storage only after the folder and
            // file below have been created.
            parentControl.Branch.Children.Add(newBranch);

            // === Создаём структуру папок ===
            string projectPath = Path.Combine(AppContext.BaseDirectory, "Projects", _project.Name);
            string branchFolder = Path.Combine(projectPath, newName);

            // Создаём папку ветви
            Directory.CreateDirectory(branchFolder);

            // Создаём файл вида: ИмяВетви\ИмяВетви_recipes.json
            var recipesFile = Path.Combine(branchFolder, $"{newName}_recipes.json");
            // An existing recipes file for this name is kept; only a missing one is seeded with an
            // empty JSON array. For branch Test in project Alpha:
            // Projects/Alpha/Test/Test_recipes.json.
            if (!File.Exists(recipesFile))
            {
                File.WriteAllText(recipesFile, "[]"); // Пустой список рецептуры
            }

            // Сохраняем структуру ветвей
            BranchStorage.SaveBranches(_project.Name, _branches);

            // A full re-render is needed because the new node has no control or connector yet; the
            // list is rebuilt for the same reason.
            RenderBranches();
            PopulateBranchList();
        }

        private void RenameBranch(BranchNodeControl control)
        {
            string oldName = control.Branch.Name;
            string newName = Interaction.InputBox(
                "Новое название ветви:",
                "Переименовать",
                oldName);

            // Cancel (empty result) and an unchanged name both leave without touching the disk.
            if (string.IsNullOrWhiteSpace(newName) || newName == oldName) return;

            if (IsBranchNameUsed(newName))
            {
                MessageBox.Show("Ветвь с таким именем уже существует!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // === 1–3. Папка ветви, файл рецептур и BranchName в нём ===
            try
            {
                // The disk rename runs first; if it throws, the method returns before the UI or
                // the saved tree change, so they still match the old folder name.
                BranchStorage.RenameBranchFolder(_project.Name, oldName, newName);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при переименовании папки:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // === 4. Переименовываем UI и сохраняем ветви ===
            control.UpdateTitle(newName);
            BranchStorage.SaveBranches(_project.Name, _branches);
            PopulateBranchList();
        }

        /// <summary>
        /// Uses C# string equality, which is ordinal and case-sensitive, across every level of the
        /// tree.
        /// </summary>
        private bool IsBranchNameUsed(string name)
        {
            return FindBranchByNameRecursive(_branches, name) != null;
        }

        /// <summary>
        /// Depth-first, pre-order: a node is tested before its descendants, and the first match is
        /// returned.
        /// </summary>
        private BranchNode? FindBranchByNameRecursive(List<BranchNode> nodes, string name)
        {
            foreach (var node in nodes)
            {
                if (node.Name == name) return node;
                var result = FindBranchByNameRecursive(node.Children, name);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// Returns the node whose Children list contains the child (via List.Contains). Returns
        /// null for a top-level branch or for a node not in the tree.
        /// </summary>
        private BranchNode? FindParentOfBranch(List<BranchNode> list, BranchNode child)
        {
            foreach (var parent in list)
            {
                if (parent.Children.Contains(child)) return parent;
                var result = FindParentOfBranch(parent.Children, child);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// After confirmation, the node is removed from the model, saved and redrawn before any
        /// files are deleted. A disk error is only reported and does not put the node back.
        /// </summary>
        private void DeleteBranch(BranchNodeControl control)
        {
            var result = MessageBox.Show($"Вы точно хотите удалить ветвь '{control.Branch.Name}' и все вложенные данные?",
                          "Удаление ветви", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // Returns false when the node is not in the tree; then nothing is saved or
                // deleted.
                if (RemoveBranchRecursive(_branches, control.Branch))
                {
                    BranchStorage.SaveBranches(_project.Name, _branches);
                    RenderBranches();
                    PopulateBranchList();

                    // === ОЧИЩАЕМ ФАЙЛЫ ===
                    try
                    {
                        // Удаляем рецептуру и другие данные ветви
                        var projectPath = Path.Combine(AppContext.BaseDirectory, "Projects");
                        var projectName = _project.Name;

                        // Папки ветви и всех её подветвей, со всем содержимым
                        BranchStorage.DeleteBranchFolders(projectName, control.Branch);

                        // Удаляем корневую папку загрузки (если пустая)
                        var uploadFolder = Path.Combine(projectPath, projectName, "UploadFiles");
                        // The upload folder is removed only when it holds no files at any depth;
                        // empty subfolders alone do not keep it.
                        if (Directory.Exists(uploadFolder) && Directory.GetFiles(uploadFolder, "*", SearchOption.AllDirectories).Length == 0)
                        {
                            Directory.Delete(uploadFolder, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Ошибка при удалении данных ветви с диска:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }
        /// <summary>
        /// Removes the first occurrence it finds, either from the given list or from any nested
        /// Children list. The removed node's subtree goes with it, since it lives inside that node.
        /// </summary>
        private bool RemoveBranchRecursive(List<BranchNode> list, BranchNode toRemove)
        {
            if (list.Contains(toRemove))
            {
                list.Remove(toRemove);
                return true;
            }

            foreach (var branch in list)
            {
                if (RemoveBranchRecursive(branch.Children, toRemove))
                    return true;
            }
            return false;
        }

        private void AddRecipeToBranch(BranchNode branch)
        {
            // New recipe template: rows indexed 1 to 15, followed by a total row with Index 0
            // appended last, 16 rows in all.
            var recipeData = new RecipeData
            {
                ProjectName = _project.Name,
                BranchName = branch.Name,
                Components = Enumerable.Range(1, 15).Select(i => new ComponentItem { Index = i }).ToList()
            };

            recipeData.Components.Add(new ComponentItem { Index = 0, IsTotalRow = true });
            // The editor gets a temporary project named "Project/Branch" (e.g. Alpha/Test) with an
            // empty recipe list, so it works on this branch alone.
            var dummyProject = new Project { Name = _project.Name + "/" + branch.Name, Recipes = new List<RecipeData>() };

            var editWindow = new AddEditRecipeWindow(dummyProject, recipeData, isEditMode: true)
            {
                Owner = this
            };

            if (editWindow.ShowDialog() == true)
            {
                // Runs only after OK; the branch view then reloads the branch's recipes from
                // storage.
                OpenRecipeWindowForBranch(branch);
            }
        }


        private void RenderBranches()
        {
            // Clears controls and connectors together, so the canvas is rebuilt from _branches
            // alone.
            BranchCanvas.Children.Clear();
            foreach (var branch in _branches)
                RenderBranchRecursive(branch);

            // Fresh controls have ActualWidth 0 until layout runs, so the connectors come from
            // this deferred pass; the direct calls in RenderBranchRecursive return early on that
            // zero width.
            DrawAllLinesAfterLayout();
        }

        /// <summary>
        /// Adds one control per node in pre-order and wires it to the menu, the double-click
        /// handling and move tracking. An exception is caught per node, so siblings and their
        /// subtrees are still rendered.
        /// </summary>
        private void RenderBranchRecursive(BranchNode branch)
        {
            try
            {
                var control = new BranchNodeControl(branch);
                SetBranchTooltip(control);
                control.RightClick += (s, e) => ShowContextMenu(control);
                control.DoubleClick += (s, e) =>
                {
                    // The first top-level branch opens the combined view of all project recipes;
                    // any other node opens only its own branch.
                    if (control.Branch == _branches[0]) // Это корневая ветвь
                        OpenAllRecipesForProject();
                    else
                        OpenRecipeWindowForBranch(control.Branch);
                };
                

                // Saves the tree on every position change. Connector redraw is left to the timer,
                // so a stream of moves during a drag causes at most one redraw per tick.
                control.PositionChanged += (s, e) => {
                    _pendingRedraw = true;
                    BranchStorage.SaveBranches(_project.Name, _branches);
                };

                Canvas.SetLeft(control, branch.X);
                Canvas.SetTop(control, branch.Y);
                BranchCanvas.Children.Add(control);

                foreach (var child in branch.Children)
                {
                    RenderBranchRecursive(child);
                    DrawLineBetweenBranches(branch, child);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the tree again from storage instead of using _branches, so it reflects the last
        /// saved state. The combined list goes to a modal details window flagged as root.
        /// </summary>
        private void OpenAllRecipesForProject()
        {
            // 1. Загружаем структуру ветвей
            var branches = BranchStorage.LoadBranches(_project.Name);
            // Every branch of the reloaded tree is read, sub-branches at any depth included.
            List<RecipeData> allRecipes = new List<RecipeData>();
            // Pre-order flattening: root R with children A (child A1) and B yields R, A, A1, B.
            IEnumerable<BranchNode> WithChildren(BranchNode b) => b.Children.SelectMany(WithChildren).Prepend(b);

            // 2. Собираем рецептуры ветвей
            foreach (var branch in branches.SelectMany(WithChildren))
            {
                string branchName = branch.Name;
                // Every branch folder, the root's (named like the project) included, lies directly
                // in the project folder.
                string folderPath = Path.Combine(AppContext.BaseDirectory, "Projects", _project.Name, branchName);

                var recipesFile = Path.Combine(folderPath, $"{branchName}_recipes.json");
                // Branches without a recipes file add nothing and raise no error.
                if (File.Exists(recipesFile))
                {
                    var recipes = ProjectRecipeStorage.LoadFromCustomPath(recipesFile);
                    foreach (var r in recipes)
                    {
                        // Each loaded recipe is stamped with the real project name and its branch
                        // name, so entries in the combined list still show where they came from.
                        r.ProjectName = _project.Name;
                        r.BranchName = branchName;
                    }
                    allRecipes.AddRange(recipes);
                }
            }

            // 3. Открываем окно деталей проекта — без вызова LoadRecipesForProject
            var window = new ProjectDetailsWindow(new Project
            {
                Name = _project.Name,
                ImagePath = _project.ImagePath,
                Recipes = allRecipes
            }, _mainWindow, isRootBranch: true);

            window.ShowDialog();
        }

        /// <summary>
        /// Gathers the recipes of every branch below the first top-level branch. That branch
        /// contributes only its children and not its own file. Each recipe's ProjectName becomes
        /// "Project/Branch".
        /// </summary>
        private void CollectRecipesRecursive(BranchNode branch, List<RecipeData> collected)
        {
            // Пропускаем корневую ветвь (первый элемент в _branches)
            if (branch == _branches[0])
            {
                foreach (var child in branch.Children)
                {
                    CollectRecipesRecursive(child, collected);
                }
                return;
            }

            // Только для дочерних ветвей — загружаем рецептуру
            string baseFolder = Path.Combine(AppContext.BaseDirectory, "Projects", _project.Name);
            if (branch != _branches[0])
            {
                baseFolder = Path.Combine(baseFolder, branch.Name);
            }

            string recipesFile = Path.Combine(baseFolder, $"{branch.Name}_recipes.json");

            if (File.Exists(recipesFile))
            {
                var recipes = ProjectRecipeStorage.LoadFromCustomPath(recipesFile);
                foreach (var recipe in recipes)
                {
                    recipe.ProjectName = _project.Name + "/" + branch.Name;
                }
                collected.AddRange(recipes);
            }

            // Рекурсивно проходим по всем дочерним ветвям
            foreach (var child in branch.Children)
            {
                CollectRecipesRecursive(child, collected);
            }
        }

        /// <summary>
        /// Loads either all project recipes (root) or one branch's recipes. It hides this window,
        /// shows the details window modally, and shows this window again once that one closes.
        /// </summary>
        private void OpenRecipeWindowForBranch(BranchNode branch)
        {
            string projectName = _project.Name;
            string branchName = branch.Name;

            // 1. Проверяем, это корневая ветвь?
            bool isRoot = projectName == branchName;

            // 2. Загружаем рецептуру
            List<RecipeData> recipes;

            if (isRoot)
            {
                recipes = ProjectRecipeStorage.LoadRecipesForProject(projectName); // все файлы рецептур проекта
            }
            else
            {
                recipes = ProjectRecipeStorage.LoadRecipesForBranch(projectName, branchName); // только ветвь
            }

            // 3. Создаём структуру проекта для этой ветви
            var tempProject = new Project
            {
                Name = isRoot ? projectName : projectName + "/" + branchName,
                Recipes = recipes
            };

            // 4. Устанавливаем ProjectName для каждой записи
            foreach (var recipe in recipes)
            {
                recipe.ProjectName = tempProject.Name;
            }

            // 5. Скрываем текущее окно
            this.Hide();

            // 6. Открываем окно деталей
            var detailsWindow = new ProjectDetailsWindow(tempProject, _mainWindow, isRootBranch: false);
            // ShowDialog blocks, so the Show call below runs only after the details window has
            // closed.
            detailsWindow.ShowDialog();

            // 7. После закрытия показываем обратно
            this.Show();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The zoom is kept in the field, so a later load of this same instance uses it;
            // scroll.json is written separately in OnClosed.
            _currentZoom = this.ZoomTransform.ScaleX; // Сохраняем зум
            // Пустой список бывает только после ошибки загрузки: файл ветвей не перезаписывается
            if (_branches.Count > 0)
                BranchStorage.SaveBranches(_project.Name, _branches);
        }

        /// <summary>
        /// Posted at Loaded priority, which the dispatcher runs after pending layout. By then the
        /// new controls have ActualWidth and ActualHeight, which the connector geometry needs.
        /// </summary>
        private void DrawAllLinesAfterLayout()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var branch in _branches)
                    DrawLinesRecursive(branch);
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Draws each parent-to-child connector and then descends, covering the whole subtree.
        /// </summary>
        private void DrawLinesRecursive(BranchNode parent)
        {
            foreach (var child in parent.Children)
            {
                DrawLineBetweenBranches(parent, child);
                DrawLinesRecursive(child);
            }
        }

        private void SwitchToListView_Click(object sender, RoutedEventArgs e)
        {
            var listWindow = new RecipeListWindow(_project, _mainWindow);
            NavigationHelper.SwitchWindow(this, listWindow);
        }

        /// <summary>
        /// Draws a cubic curve from the middle of the parent's right edge to the middle of the
        /// child's left edge. Both control points sit at the horizontal midpoint, so the curve
        /// leaves and arrives horizontally.
        /// </summary>
        private void DrawLineBetweenBranches(BranchNode parent, BranchNode child)
        {
            try
            {
                var parentControl = FindControlForBranch(parent);
                var childControl = FindControlForBranch(child);
                if (parentControl == null || childControl == null) return;

                // Проверка: если ширина ещё не рассчитана (0), пропускаем
                if (parentControl.ActualWidth == 0 || childControl.ActualWidth == 0) return;

                // Начало линии — справа от родителя
                double x1 = Canvas.GetLeft(parentControl) + parentControl.ActualWidth;
                double y1 = Canvas.GetTop(parentControl) + parentControl.ActualHeight / 2;

                // Конец линии — слева от дочернего элемента
                double x2 = Canvas.GetLeft(childControl);
                double y2 = Canvas.GetTop(childControl) + childControl.ActualHeight / 2;

                // Создаём плавную кривую Безье
                double controlX1 = (x1 + x2) / 2;
                double controlY1 = y1;
                double controlX2 = (x1 + x2) / 2;
                // Example: parent at left 100, width 120, top 100, height 40, and child at
                // (260,200), height 40. Start (220,120), end (260,220), control points (240,120)
                // and (240,220).
                double controlY2 = y2;

                var figure = new System.Windows.Media.PathFigure
                {
                    StartPoint = new Point(x1, y1),
                    Segments =
                    {
                    new System.Windows.Media.BezierSegment
                    {
                        Point1 = new Point(controlX1, controlY1),
                        Point2 = new Point(controlX2, controlY2),
                        Point3 = new Point(x2, y2)
                    }
                    }
                };

                var geometry = new System.Windows.Media.PathGeometry();
                geometry.Figures.Add(figure);

                var path = new System.Windows.Shapes.Path
                {
                    Stroke = System.Windows.Media.Brushes.LightGray,
                    StrokeThickness = 2,
                    Data = geometry
                };

                // ZIndex -1 puts connectors behind every node control, whatever order they were
                // added to the canvas.
                Panel.SetZIndex(path, -1); // Под контролами

                BranchCanvas.Children.Add(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes every Line and Path shape from the canvas, leaving the node controls in place,
        /// then redraws all connectors after layout.
        /// </summary>
        private void RedrawAllLines()
        {
            // Удаляем только линии (Line или Path)
            for (int i = BranchCanvas.Children.Count - 1; i >= 0; i--)
            {
                if (BranchCanvas.Children[i] is Line || BranchCanvas.Children[i] is System.Windows.Shapes.Path)
                {
                    BranchCanvas.Children.RemoveAt(i);
                }
            }

            // Перерисовываем все линии
            DrawAllLinesAfterLayout();
        }

        /// <summary>
        /// Linear scan of the canvas children; returns null when no control for the node has been
        /// rendered.
        /// </summary>
        private BranchNodeControl? FindControlForBranch(BranchNode branch)
        {
            foreach (var child in BranchCanvas.Children)
            {
                if (child is BranchNodeControl ctl && ctl.Branch == branch)
                    return ctl;
            }
            return null;
        }

        /// <summary>
        /// At most one node glows at a time: the previous glow is cleared first. If the requested
        /// node has no control, nothing is left highlighted.
        /// </summary>
        private void HighlightBranch(BranchNode branch)
        {
            // Сброс предыдущей подсветки
            if (_currentHighlighted != null)
            {
                _currentHighlighted.Effect = null;
                _currentHighlighted = null;
            }

            // Поиск нужного контрола на холсте
            var control = FindControlForBranch(branch);
            if (control == null) return;

            // Создание эффекта подсветки
            control.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Gold,
                BlurRadius = 20,
                ShadowDepth = 0,
                Opacity = 0.8
            };

            _currentHighlighted = control;
        }

        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Escape closes the window; the base handler runs first.
            if (e.Key == System.Windows.Input.Key.Escape)
                Close();
        }

        /// <summary>
        /// Shows the hint overlay and collapses it again after 4 s; the await lets the window stay
        /// responsive in the meantime.
        /// </summary>
        private async void ShowEscapeHint()
        {
            HintOverlay.Visibility = Visibility.Visible;

            await Task.Delay(4000);
            HintOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// ContentRendered fires once the window's content has first been drawn, so the hint
        /// appears with the finished view.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            ShowEscapeHint();
        }

        /// <summary>
        /// Stops the redraw timer and saves the camera. If the application's main window is hidden,
        /// it is shown again.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _lineUpdateTimer.Stop();
            // Сохраняем позицию камеры при закрытии
            SaveScrollPosition();

            var mainWin = System.Windows.Application.Current.MainWindow;
            if (mainWin != null && !mainWin.IsVisible)
            {
                mainWin.Show();
            }
        }
        /// <summary>
        /// Rebuilds the whole TreeView from _branches, so earlier expansion and selection are lost
        /// after every call.
        /// </summary>
        private void PopulateBranchList()
        {
            BranchList.Items.Clear();

            foreach (var branch in _branches)
            {
                var item = CreateBranchItemRecursive(branch);
                BranchList.Items.Add(item);
            }
        }

        /// <summary>
        /// Tag keeps the BranchNode itself; the selection and double-click handlers read it to
        /// reach the model.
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
        /// Collapses the overlay at the end of the fade-out.
        /// </summary>
        private void HintFadeOut_Completed(object sender, EventArgs e)
        {
            HintOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Restores the saved camera first, then centres the canvas when both offsets are zero.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            RestoreScrollPosition();

            // Центрируем, если не было сохранённой позиции
            Dispatcher.InvokeAsync(() =>
            {
                if (BranchScrollViewer.HorizontalOffset == 0 && BranchScrollViewer.VerticalOffset == 0)
                {
                    // Example: canvas 4000 wide at zoom 1 with an 800-wide viewport gives (4000 -
                    // 800) / 2 = 1600. An unset canvas Width is NaN, and the guards below then
                    // skip the scroll.
                    double translateX = (BranchCanvas.Width * ZoomTransform.ScaleX - BranchScrollViewer.ViewportWidth) / 2;
                    double translateY = (BranchCanvas.Height * ZoomTransform.ScaleY - BranchScrollViewer.ViewportHeight) / 2;

                    if (!double.IsNaN(translateX) && !double.IsInfinity(translateX))
                        BranchScrollViewer.ScrollToHorizontalOffset(translateX);
                    if (!double.IsNaN(translateY) && !double.IsInfinity(translateY))
                        BranchScrollViewer.ScrollToVerticalOffset(translateY);
                }
            }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Offsets are stored divided by zoom, in unscaled canvas units: offset 600 at zoom 1.5 is
        /// saved as 400 and restored as 400 × 1.5 = 600.
        /// </summary>
        class ScrollState
        {
            public double OffsetX { get; set; }
            public double OffsetY { get; set; }
            public double Zoom { get; set; }
        }

        void SaveScrollPosition()
        {
            // Skips saving when there is no project or the named elements are not available.
            if (_project == null || BranchScrollViewer == null || ZoomTransform == null)
                return;

            var state = new ScrollState
            {
                OffsetX = this.BranchScrollViewer.HorizontalOffset / this.ZoomTransform.ScaleX,
                OffsetY = this.BranchScrollViewer.VerticalOffset / this.ZoomTransform.ScaleY,
                Zoom = this.ZoomTransform.ScaleX
            };

            string scrollFile = Path.Combine(ProjectPath, "scroll.json");
            File.WriteAllText(scrollFile, JsonSerializer.Serialize(state));
        }

        /// <summary>
        /// Zoom is applied at once; the offsets are applied at ApplicationIdle, after layout has
        /// updated the scroll extent for that zoom. A missing file leaves the current view
        /// unchanged, and read or parse errors are shown in a message box.
        /// </summary>
        void RestoreScrollPosition()
        {
            if (BranchScrollViewer == null || ZoomTransform == null)
                return;

            try
            {
                string scrollFile = Path.Combine(ProjectPath, "scroll.json");
                if (!File.Exists(scrollFile)) return;

                string json = File.ReadAllText(scrollFile);
                var state = JsonSerializer.Deserialize<ScrollState>(json);

                if (state != null)
                {
                    ZoomTransform.ScaleX = state.Zoom;
                    ZoomTransform.ScaleY = state.Zoom;

                    Dispatcher.InvokeAsync(() =>
                    {
                        BranchScrollViewer.ScrollToHorizontalOffset(state.OffsetX * state.Zoom);
                        BranchScrollViewer.ScrollToVerticalOffset(state.OffsetY * state.Zoom);
                    }, DispatcherPriority.ApplicationIdle);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при восстановлении позиции камеры: " + ex.Message);
            }
        }
    }
}
