using ClosedXML.Excel;
using ProjectDatabase.Helpers;
using Xunit;

namespace ProjectDatabase.Tests
{
    public class ExcelRecipeParserTests
    {
        private static string SaveWorkbook(XLWorkbook workbook)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            workbook.SaveAs(path);
            return path;
        }

        private static string RecipeWorkbook()
        {
            using var workbook = new XLWorkbook();
            var rus = workbook.AddWorksheet("Рецептура");
            var eng = workbook.AddWorksheet("Заявка");
            eng.Cell("F7").Value = "Таблица 1";
            eng.Cell("F8").Value = "KR-2";
            for (int row = 5; row <= 19; row++)
            {
                rus.Cell($"E{row}").Value = "чужой";
                rus.Cell($"L{row}").Value = $"Компонент {row}";
                rus.Cell($"M{row}").Value = row;
                rus.Cell($"N{row}").Value = row / 10.0;
                rus.Cell($"P{row}").Value = row * 2;
            }
            rus.Cell("M5").Value = "12,346";
            rus.Cell("N6").Value = "";
            return SaveWorkbook(workbook);
        }

        [Fact]
        public void Table2_ReadsNameAndFifteenRowsFromItsColumns()
        {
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
            Assert.Throws<ArgumentException>(() => ExcelRecipeParser.ParseFromFile(RecipeWorkbook(), 4));
        }

        [Fact]
        public void WorkbookWithoutRecipeSheets_Throws()
        {
            using var workbook = new XLWorkbook();
            workbook.AddWorksheet("Лист1");
            string path = SaveWorkbook(workbook);

            Assert.ThrowsAny<Exception>(() => ExcelRecipeParser.ParseFromFile(path, 1));
        }
    }
}
