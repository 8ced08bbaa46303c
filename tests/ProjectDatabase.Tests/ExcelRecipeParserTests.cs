/*
 * Checks ExcelRecipeParser against workbooks built in code and saved to temporary .xlsx files. One
 * workbook with a recipe sheet and a request sheet fixes the expected columns, the rows and the
 * handling of odd cell values. The other cases pass a table number the parser does not accept, or
 * a workbook that lacks these sheets.
 */
using ClosedXML.Excel;
using ProjectDatabase.Helpers;
using Xunit;

namespace ProjectDatabase.Tests
{
    public class ExcelRecipeParserTests
    {
        private static string SaveWorkbook(XLWorkbook workbook)
        {
            // A GUID name keeps parallel or repeated runs from sharing a file.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            workbook.SaveAs(path);
            return path;
        }

        private static string RecipeWorkbook()
        {
            using var workbook = new XLWorkbook();
            var recipeSheet = workbook.AddWorksheet("Рецептура");
            var requestSheet = workbook.AddWorksheet("Заявка");
            requestSheet.Cell("F7").Value = "Таблица 1";
            requestSheet.Cell("F8").Value = "KR-2";
            // Rows 5 to 19 give 15 components; column E gets filler text, and the assertions
            // expect values only from L, M, N and P.
            for (int row = 5; row <= 19; row++)
            {
                recipeSheet.Cell($"E{row}").Value = "чужой";
                recipeSheet.Cell($"L{row}").Value = $"Компонент {row}";
                recipeSheet.Cell($"M{row}").Value = row;
                recipeSheet.Cell($"N{row}").Value = row / 10.0;
                recipeSheet.Cell($"P{row}").Value = row * 2;
            }
            // A comma-decimal string, which the test expects read as 12.35; N6 is left empty and
            // is expected to give a mass of 0.
            recipeSheet.Cell("M5").Value = "12,346";
            recipeSheet.Cell("N6").Value = "";
            return SaveWorkbook(workbook);
        }

        [Fact]
        public void Table2_ReadsNameAndFifteenRowsFromItsColumns()
        {
            // For table 2, row 19 should come out as index 15 with phr 19, mass 1.9 and cost 38,
            // the name coming from F8.
            var result = ExcelRecipeParser.ParseFromFile(RecipeWorkbook(), 2);

            Assert.Equal("KR-2", result.RecipeName);
            Assert.Equal(Enumerable.Range(1, 15), result.Components.Select(c => c.Index));
            var last = result.Components[14];
            Assert.Equal(("Компонент 19", 19.0, 1.9, 38.0), (last.Component, last.Phr, last.Mass, last.Cost));
            Assert.Equal(12.35, result.Components[0].Phr);
            Assert.Equal(0, result.Components[1].Mass);
        }

        [Fact]
        public void UnknownTableNumber_Throws()
        {
            // 4 is expected to be out of range, while 2 is accepted.
            Assert.Throws<ArgumentException>(() => ExcelRecipeParser.ParseFromFile(RecipeWorkbook(), 4));
        }

        [Fact]
        public void WorkbookWithoutRecipeSheets_Throws()
        {
            using var workbook = new XLWorkbook();
            workbook.AddWorksheet("Лист1");
            string path = SaveWorkbook(workbook);

            // Only some exception is required, not a particular type.
            Assert.ThrowsAny<Exception>(() => ExcelRecipeParser.ParseFromFile(path, 1));
        }
    }
}
