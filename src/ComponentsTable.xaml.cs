/*
 * Editable grid of component rows whose last row is a read-only total. The constructor fills
 * fifteen numbered blank rows plus the total row, and SetComponents can replace them all with the
 * caller's rows. After a cell edit, a selection change or a load, UpdateTotals sums Phr, Mass and
 * Cost over the non-total rows into the total row and refreshes the grid. A single left click on
 * any editable cell selects its row and opens the cell for editing, and the editor's text is
 * preselected so typing replaces it.
 */
using ProjectDatabase.Models;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ProjectDatabase
{
    public partial class ComponentsTable : UserControl
    {
        public ObservableCollection<ComponentItem> Components { get; set; }

        /// <summary>
        /// Replaces every row, the total row included, with the given list, so totals are written
        /// only if that list carries an item with IsTotalRow set. A null list, or a Components
        /// collection set to null from outside, leaves the grid as it is.
        /// </summary>
        public void SetComponents(List<ComponentItem> components)
        {
            if (components == null || Components == null)
                return;

            Components.Clear();
            foreach (var c in components)
                Components.Add(c);

            // Обновляем DataGrid
            ComponentDataGrid.ItemsSource = null;
            ComponentDataGrid.ItemsSource = Components;

            UpdateTotals();
        }



        public ComponentsTable()
        {
            InitializeComponent();

            // Установка культуры интерфейса и форматирования
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("ru-RU");
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("ru-RU");
            // Blank rows get Index 1 to 15; the total row uses Index 0 and is added last so it
            // sits below them.
            Components = new ObservableCollection<ComponentItem>();
            for (int i = 1; i <= 15; i++)
                Components.Add(new ComponentItem { Index = i });
            // Строка итого в отдельной позиции
            Components.Add(new ComponentItem { Index = 0, IsTotalRow = true });
            ComponentDataGrid.ItemsSource = Components;
            UpdateTotals();
        }


        private void ComponentDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding fires before the edited value is written back to the item, so the
            // recount is queued on the Dispatcher to run after the commit; a direct call would
            // still sum the old value.
            Dispatcher.InvokeAsync(UpdateTotals);
        }
        private void ComponentDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection change also follows a row commit when the user moves to another row, so
            // the totals are recounted here too.
            UpdateTotals();
        }
        // Блокируем строку "Итого"
        private void ComponentDataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // A disabled row cannot be selected or edited, which keeps the computed totals from
            // being overwritten by hand.
            if (e.Row.Item is ComponentItem item && item.IsTotalRow)
                e.Row.IsEnabled = false;
        }
        // Выделяем весь текст при редактировании
        private void ComponentDataGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            if (e.EditingElement is TextBox tb)
                tb.SelectAll();
        }

        /// <summary>
        /// Turns one click into edit mode: the cell gets focus, its row becomes the selected item
        /// and current cell, then BeginEdit opens it. Cells already editing or read-only keep the
        /// grid's default click handling, and the event is not marked handled.
        /// </summary>
        private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridCell cell && !cell.IsEditing && !cell.IsReadOnly)
            {
                if (!cell.IsFocused)
                    cell.Focus();
                var dataGrid = FindParent<DataGrid>(cell);
                if (dataGrid != null)
                {
                    dataGrid.SelectedItem = cell.DataContext;
                    dataGrid.CurrentCell = new DataGridCellInfo(cell.DataContext, cell.Column);
                    dataGrid.BeginEdit();
                }
            }
        }

        // Поднимаемся по визуальному дереву до первого предка типа T
        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            // The search starts at the parent, so the cell itself is never returned; null comes
            // back when no ancestor of type T exists.
            var parent = System.Windows.Media.VisualTreeHelper.GetParent(child);
            while (parent != null && parent is not T)
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            return parent as T;
        }

        private void UpdateTotals()
        {
            // A null Phr, Mass or Cost counts as 0. Example: Phr values 10.456 and 20 give 30.456,
            // shown as 30.46; Mass is rounded to three places and Cost to one.
            double totalPhr = 0;
            double totalMass = 0;
            double totalCost = 0;
            foreach (var row in Components)
            {
                if (!row.IsTotalRow)
                {
                    totalPhr += row.Phr ?? 0;
                    totalMass += row.Mass ?? 0;
                    totalCost += row.Cost ?? 0;
                }
            }
            // When no row has IsTotalRow set, for example after SetComponents with plain rows, the
            // sums are computed but written nowhere.
            var totalRow = Components.FirstOrDefault(x => x.IsTotalRow);
            if (totalRow != null)
            {
                totalRow.Component = "Итого:";
                totalRow.Phr = Math.Round(totalPhr, 2);
                totalRow.Mass = Math.Round(totalMass, 3);
                totalRow.Cost = Math.Round(totalCost, 1);
            }
            // Refresh throws while a row edit is still open (another cell of the same row was
            // entered); the totals then show at the next call after that row is committed.
            var view = (System.ComponentModel.IEditableCollectionView)ComponentDataGrid.Items;
            if (!view.IsEditingItem && !view.IsAddingNew)
                ComponentDataGrid.Items.Refresh();
        }
    }
}
