/*
 * Builds small workbooks with ClosedXML in a temporary folder and checks ExcelService against
 * them. The first test reads sheet names, header columns and data rows under different row limits
 * and blank-row settings, plus a missing file. The second writes output rows, then checks the
 * hidden sheet of catalogue values and the list validation on that column's cells.
 */
using ClosedXML.Excel;
using RALSALIA.Exceptions;
using RALSALIA.Models;
using RALSALIA.Services;

namespace RALSALIA.Tests
{
    public class ExcelServiceTests
    {
        [Fact]
        public void Source_file_gives_sheets_columns_and_the_configured_rows()
        {
            using var folder = new TempFolder();
            var path = folder.PathOf("origen.xlsx");
            using (var workbook = new XLWorkbook())
            {
                var sheet = workbook.Worksheets.Add("Datos");
                var other = workbook.Worksheets.Add("Otra");
                other.Cell("B1").Value = "Codigo";
                other.Cell("D1").Value = "Nombre";
                other.Cell("B2").Value = 7;
                other.Cell("D2").Value = "Eva";
                // A title above the headers makes row 2 the header row for this sheet.
                sheet.Cell("A1").Value = "Reporte";
                sheet.Cell("A2").Value = "Codigo";
                // A header of only spaces is skipped, so LoadColumns returns just Codigo and
                // Nombre.
                sheet.Cell("B2").Value = "  ";
                sheet.Cell("C2").Value = "Nombre";
                sheet.Cell("A3").Value = 1;
                sheet.Cell("C3").Value = "Ana";
                // Row 4 is left empty and row 6 lies past the limit set below, so both cases can
                // be told apart.
                sheet.Cell("A5").Value = 3;
                sheet.Cell("C5").Value = "Luis";
                sheet.Cell("C6").Value = "Eva";
                workbook.SaveAs(path);
            }
            var service = new ExcelService();

            var info = service.LoadExcelFile(path);
            Assert.Equal(new[] { "Datos", "Otra" }, info.SheetNames);
            // The first sheet is selected by default.
            Assert.Equal("Datos", info.SelectedSheet);
            Assert.Equal(new[] { "Codigo", "Nombre" }, service.LoadColumns(path, "Datos", 2));

            info.HeaderRow = 2;
            info.FirstDataRow = 3;
            info.LastDataRow = 5;
            info.IgnoreRowsWithoutData = true;
            var rows = service.ReadExcelData(info);
            // With the last row set to 5 and empty rows ignored, row 4 is dropped and row 6 is
            // never read.
            Assert.Equal(new[] { "Ana", "Luis" }, rows.Select(r => r["Nombre"].ToString()));
            // The numeric cell comes back as the text "3".
            Assert.Equal("3", rows[1]["Codigo"].ToString());

            info.LastDataRow = null;
            info.IgnoreRowsWithoutData = false;
            // A null last row reads up to the last used row, 6, and the empty row 4 is kept, with
            // "" as its Nombre.
            Assert.Equal(new[] { "Ana", "", "Luis", "Eva" }, service.ReadExcelData(info).Select(r => r["Nombre"].ToString()));

            // Headers that start after column A, with a gap between them, read their own columns.
            var otherRow = Assert.Single(service.ReadExcelData(new ExcelFileInfo { FilePath = path, SelectedSheet = "Otra" }));
            // Default settings apply here: headers in row 1, data from row 2.
            Assert.Equal(("7", "Eva"), (otherRow["Codigo"].ToString(), otherRow["Nombre"].ToString()));

            var missing = Assert.Throws<FileAccessException>(() => service.LoadExcelFile(folder.PathOf("no_existe.xlsx")));
            // A missing file raises FileAccessException marked as a read failure.
            Assert.Equal(FileAccessType.Read, missing.AccessType);
        }

        [Fact]
        public void WriteExcelFile_writes_rows_and_a_list_validation_on_catalogue_cells()
        {
            using var folder = new TempFolder();
            var path = folder.PathOf("salida.xlsx");
            var rows = new List<Dictionary<string, string>>
            {
                new() { ["Codigo"] = "001", ["Estado"] = "A" },
                new() { ["Codigo"] = "002" }
            };
            // The list contains a duplicate and a blank entry, and both are dropped on the
            // validation sheet.
            var lists = new Dictionary<string, List<string>> { ["Estado"] = new() { "A: Activo", "I: Inactivo", "A: Activo", " " } };

            new ExcelService().WriteExcelFile(path, new List<string> { "Codigo", "Estado" }, rows, lists);

            using var workbook = new XLWorkbook(path);
            var data = workbook.Worksheet("Datos Procesados");
            Assert.Equal(("Codigo", "Estado"), (data.Cell("A1").GetString(), data.Cell("B1").GetString()));
            // The second row has no Estado key, so its cell is written empty.
            Assert.Equal(("001", "A", "002", ""), (data.Cell("A2").GetString(), data.Cell("B2").GetString(), data.Cell("A3").GetString(), data.Cell("B3").GetString()));

            var validationSheet = workbook.Worksheet("_Validaciones");
            Assert.Equal(XLWorksheetVisibility.Hidden, validationSheet.Visibility);
            // The hidden sheet holds the column name in its first cell, then each distinct
            // non-blank value.
            Assert.Equal(new[] { "Estado", "A: Activo", "I: Inactivo" }, validationSheet.Column(1).CellsUsed().Select(c => c.GetString()));

            // The list validation covers exactly the written data rows of the catalogue column,
            // including a cell left empty. It does not cover the row below them or the Codigo
            // column, which has no list.
            Assert.True(data.Cell("B2").HasDataValidation);
            Assert.True(data.Cell("B3").HasDataValidation);
            Assert.Equal(XLAllowedValues.List, data.Cell("B3").GetDataValidation().AllowedValues);
            Assert.False(data.Cell("B4").HasDataValidation);
            Assert.False(data.Cell("A2").HasDataValidation);
        }
    }
}
