/*
 * Reads one of three side-by-side recipe tables from an Excel workbook with ClosedXML, taking the
 * name from the sheet "Заявка" and fifteen component rows from the sheet "Рецептура". Cells are
 * read as text and parsed into numbers, and blank or unparsable numbers end up as 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using ProjectDatabase.Models;

namespace ProjectDatabase.Helpers
{
    public static class ExcelRecipeParser
    {
        /// <summary>
        /// Парсит таблицу рецептуры с указанным номером из Excel-файла (листы "Рецептура" и "Заявка").
        /// Столбцы таблицы выбираются по её номеру.
        /// </summary>
        public static ParsedRecipeResult ParseFromFile(string filePath, int tableNumber)
        {
            var recipe = new ParsedRecipeResult
            {
                RecipeName = "",
                Components = new()
            };

            // FileShare.ReadWrite lets the workbook be read while another program has it open for
            // writing.
            using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var workbook = new XLWorkbook(stream);

            var recipeSheet = workbook.Worksheet("Рецептура");
            var requestSheet = workbook.Worksheet("Заявка");

            // Table 1 takes its name from F7, table 2 from F8 and table 3 from F9; this read
            // happens before the table number is checked below.
            int nameRow = 6 + tableNumber;
            recipe.RecipeName = requestSheet.Cell($"F{nameRow}").GetString();

            // Параметры столбцов зависят от номера таблицы
            string colComp = tableNumber switch { 1 => "E", 2 => "L", 3 => "S", _ => throw new ArgumentException("Недопустимый номер таблицы") };
            string colPhr = tableNumber switch { 1 => "F", 2 => "M", 3 => "T", _ => "" };
            string colMass = tableNumber switch { 1 => "G", 2 => "N", 3 => "U", _ => "" };
            string colCost = tableNumber switch { 1 => "I", 2 => "P", 3 => "W", _ => "" };

            // Rows 5 to 19 give exactly 15 components with Index 1 to 15 (row - 4), and empty rows
            // are kept with an empty name and zero values. Example: table 2 reads columns L, M, N
            // and P.
            for (int row = 5; row <= 19; row++)
            {
                string component = recipeSheet.Cell($"{colComp}{row}").GetString().Trim();

                double? phr = GetNullableDouble(recipeSheet.Cell($"{colPhr}{row}").GetString());
                double? mass = GetNullableDouble(recipeSheet.Cell($"{colMass}{row}").GetString());
                double? cost = GetNullableDouble(recipeSheet.Cell($"{colCost}{row}").GetString());

                // Missing numbers become 0 before rounding, so Phr keeps 2 decimals, Mass 3 and
                // Cost 1, and none of the three is ever null here.
                recipe.Components.Add(new ComponentItem
                {
                    Index = row - 4,
                    Component = component,
                    Phr = Math.Round(phr ?? 0, 2),
                    Mass = Math.Round(mass ?? 0, 3),
                    Cost = Math.Round(cost ?? 0, 1),
                });
            }

            return recipe;
        }

        private static double? GetNullableDouble(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Commas are turned into dots and the text is parsed with the invariant culture, so
            // "1,5" and "1.5" both give 1.5; text that still fails gives null.
            return double.TryParse(value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double result)
                ? result : null;
        }
    }

    /// <summary>
    /// Модель для результата парсинга одной рецептуры из Excel-файла.
    /// </summary>
    public class ParsedRecipeResult
    {
        public string RecipeName { get; set; }
        public List<ComponentItem> Components { get; set; }
    }
}
