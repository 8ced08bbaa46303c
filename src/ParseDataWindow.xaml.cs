/*
 * Lets the user pick one of three tables, choose an .xlsx file and parse it with
 * ExcelRecipeParser, exposing the result through ParsedComponents and ParsedRecipeName. The caller
 * reads these after ShowDialog returns true. On a parse error a message is shown, the window stays
 * open and both properties keep their previous values.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows;
using ProjectDatabase.Helpers;
using ProjectDatabase.Models;

namespace ProjectDatabase
{
    public partial class ParseDataWindow : Window
    {
        public List<ComponentItem> ParsedComponents { get; private set; } = new();
        public string? ParsedRecipeName { get; private set; }

        public ParseDataWindow()
        {
            InitializeComponent();
        }

        private void ChooseFileButton_Click(object sender, RoutedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is chosen, which gives 0 and is rejected below;
            // indexes 0 to 2 map to tables 1 to 3.
            int tableNumber = TableSelector.SelectedIndex + 1; // 1, 2 или 3

            if (tableNumber < 1 || tableNumber > 3)
            {
                MessageBox.Show("Пожалуйста, выберите таблицу перед загрузкой файла.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Filter = "Excel файлы (*.xlsx)|*.xlsx",
                Title = "Выберите Excel-файл с рецептурой"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var result = ExcelRecipeParser.ParseFromFile(dialog.FileName, tableNumber);
                    // ParsedComponents is the parser's own list, so the total row added next goes
                    // into that same list after every parsed component.
                    ParsedComponents = result.Components;
                    ParsedRecipeName = result.RecipeName;

                    // Добавляем строку Итого
                    ParsedComponents.Add(new ComponentItem
                    {
                        IsTotalRow = true
                    });

                    MessageBox.Show("Данные успешно считаны!", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                    DialogResult = true;
                    Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка при чтении файла:\n" + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }


    }
}
