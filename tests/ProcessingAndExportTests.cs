/*
 * Exercises DataProcessingService on real .xlsx files built in a TempFolder. It covers matching
 * source headers to rules, processing a source sheet into a validated output workbook, and the CSV
 * and fixed-width text exports. The export tests read a "Datos Procesados" sheet, the sheet name
 * ProcessData writes, so they work on files shaped like its output.
 */
using System.Text;
using ClosedXML.Excel;
using RALSALIA.Models;
using RALSALIA.Services;

namespace RALSALIA.Tests
{
    public class ProcessingAndExportTests
    {
        [Fact]
        public void AutoMapColumns_matches_ignoring_case_and_spaces()
        {
            var rules = new List<ValidationRule>
            {
                new() { ColumnName = "CodigoCliente" },
                new() { ColumnName = "Nombre" },
                new() { ColumnName = "Email" }
            };

            // Headers are compared to rule names without spaces or case, so "Codigo Cliente" maps
            // to CodigoCliente and "NOMBRE" maps to Nombre. "Otro" matches nothing. One mapping
            // comes back per rule, in rule order, and the unmatched Email rule still gets a
            // mapping with an empty SourceColumn.
            var mappings = new DataProcessingService().AutoMapColumns(new List<string> { "Codigo Cliente", "NOMBRE", "Otro" }, rules);

            Assert.Equal(new[] { "CodigoCliente", "Nombre", "Email" }, mappings.Select(m => m.DestinationColumn));
            Assert.Equal(new[] { "Codigo Cliente", "NOMBRE", "" }, mappings.Select(m => m.SourceColumn));
            // The mapping holds the rule object itself rather than a copy, so a change to the rule
            // shows through the mapping.
            Assert.Same(rules[2], mappings[2].ValidationRule);
        }

        [Fact]
        public void ProcessData_writes_the_output_and_counts_rows_with_errors()
        {
            using var folder = new TempFolder();
            // Data row 1 is valid. Data row 2 has an empty required Codigo and an Estado outside
            // the allowed list, so it gives one error row with two errors.
            var source = folder.Workbook("origen.xlsx", "Datos",
                new object?[] { "Codigo", "Estado" },
                new object?[] { 1, "a" },
                new object?[] { null, "X" });
            var mappings = new List<ColumnMapping>
            {
                new() { DestinationColumn = "Codigo", SourceColumn = "Codigo", ValidationRule = new ValidationRule { ColumnName = "Codigo", DataType = DataType.Numeric, MaxLength = 3, IsRequired = true } },
                new() { DestinationColumn = "Estado", SourceColumn = "Estado", ValidationRule = new ValidationRule { ColumnName = "Estado", AllowedValues = { "A: Activo", "I: Inactivo" } } }
            };
            var output = folder.PathOf("salida.xlsx");

            var result = new DataProcessingService().ProcessData(new ExcelFileInfo { FilePath = source, SelectedSheet = "Datos" }, mappings, output);

            Assert.True(result.Success);
            // The row with errors is still counted as processed, so ProcessedRows is 2. ErrorRows
            // counts rows and Errors counts individual errors, which gives 1 against 2.
            Assert.Equal((2, 2, 1), (result.TotalRows, result.ProcessedRows, result.ErrorRows));
            Assert.Equal(2, result.Errors.Count);
            Assert.Equal(output, result.OutputFilePath);
            using var workbook = new XLWorkbook(output);
            var data = workbook.Worksheet("Datos Procesados");
            // The value 1 is zero-padded to MaxLength 3 as "001". The value "a" matches code A
            // without regard to case and is written as the whole entry "A: Activo".
            Assert.Equal(("001", "A: Activo"), (data.Cell("A2").GetString(), data.Cell("B2").GetString()));
            // Allowed values go to a "_Validaciones" sheet. Column 1 holds the column name as its
            // header, followed by each allowed entry.
            Assert.Equal(new[] { "Estado", "A: Activo", "I: Inactivo" }, workbook.Worksheet("_Validaciones").Column(1).CellsUsed().Select(c => c.GetString()));
        }

        /// <summary>
        /// Builds a header row plus one row per number from 1 to rows. Row 1 has a name with
        /// non-ASCII letters, so the tests can check that text survives export.
        /// </summary>
        private static string ConsolidatedWorkbook(TempFolder folder, int rows)
        {
            var content = new List<object?[]> { new object?[] { "Codigo", "Nombre" } };
            for (int i = 1; i <= rows; i++)
                content.Add(new object?[] { i, i == 1 ? "Ñandú" : $"N{i}" });
            return folder.Workbook("consolidado.xlsx", "Datos Procesados", content.ToArray());
        }

        [Fact]
        public void ExportToCsv_uses_the_separator_the_order_and_the_trial_limit()
        {
            using var folder = new TempFolder();
            var input = ConsolidatedWorkbook(folder, 25);
            var output = folder.PathOf("datos.csv");
            var service = new DataProcessingService();

            // The header and field order follow the requested list. "Falta" is not in the sheet,
            // yet it still gets a header and empty fields. With a limit of 20, the trailer line is
            // added after the data.
            Assert.True(service.ExportToCsv(input, output, ";", new List<string> { "Nombre", "Codigo", "Falta" }, 20, "RALSALIA demo - 20 filas exportadas"));

            var lines = File.ReadAllLines(output);
            // 25 rows capped at 20 give 1 header + 20 data lines + 1 trailer = 22 lines.
            Assert.Equal(22, lines.Length);
            Assert.Equal(new[] { "Nombre;Codigo;Falta", "Ñandú;1;", "N2;2;" }, lines.Take(3));
            Assert.Equal("N20;20;", lines[20]);
            Assert.Equal("RALSALIA demo - 20 filas exportadas", lines[21]);

            // Without a limit or trailer, all 25 rows are written after the header, which makes 26
            // lines.
            Assert.True(service.ExportToCsv(input, output, ",", new List<string> { "Codigo" }));
            Assert.Equal(26, File.ReadAllLines(output).Length);
        }

        [Fact]
        public void ExportToFixedWidthText_pads_by_bytes_in_the_chosen_encoding()
        {
            using var folder = new TempFolder();
            var input = folder.Workbook("consolidado.xlsx", "Datos Procesados", new object?[] { "Codigo", "Nombre" }, new object?[] { 1, "Ñandú" }, new object?[] { -2, "N2" });
            var output = folder.PathOf("datos.txt");
            var service = new DataProcessingService();
            var widths = new Dictionary<string, int> { ["Codigo"] = 4, ["Nombre"] = 6 };
            var columns = new List<string> { "Codigo", "Nombre" };
            var rules = new List<ValidationRule> { new() { ColumnName = "Codigo", DataType = DataType.Integer } };
            // Code page 1252 is available only after CodePagesEncodingProvider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var ansi = Encoding.GetEncoding(1252);

            // Widths count bytes. The Integer rule zero-pads Codigo: 1 becomes "0001" and -2
            // becomes "-002", with the sign taking one of the 4 places. In 1252, "Ñandú" is 5
            // bytes, so one space fills the width of 6. Rows are joined by CRLF with no final
            // newline.
            Assert.True(service.ExportToFixedWidthText(input, output, widths, columns, rules, null, null, ansi));
            Assert.Equal(ansi.GetBytes("0001Ñandú \r\n-002N2    "), File.ReadAllBytes(output));

            // With a limit of 1 and trailer "FIN", the BOM comes first. In UTF-8, Ñ and ú take 2
            // bytes each, so "Ñandú" is 7 bytes. The cut to 6 bytes stops before ú rather than
            // splitting it, giving "Ñand" (5 bytes) plus one space.
            Assert.True(service.ExportToFixedWidthText(input, output, widths, columns, rules, 1, "FIN", new UTF8Encoding(true)));
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("0001Ñand \r\nFIN")), File.ReadAllBytes(output));
        }
    }
}
