/*
 * Covers ProcessDataForReview, which returns each row's current and original values, errors and
 * warnings for review, and SessionService, which saves such a result to JSON and rebuilds it. The
 * shared Review fixture puts a title row above the headers, so HeaderRow 2 and FirstDataRow 3 must
 * be set or the title would be read as headers. Row counts on the result follow edits made to rows
 * later. A loaded session must bring back rules, rows and manual review marks so that the rebuilt
 * result gives the same counts.
 */
using RALSALIA.Models;
using RALSALIA.Services;

namespace RALSALIA.Tests
{
    public class ReviewAndSessionTests
    {
        /// <summary>
        /// Codigo is numeric, 3 wide and required; Nombre is free text; Estado is limited to two
        /// coded entries. A new list is built on each call, so tests never share rule objects.
        /// </summary>
        private static List<ColumnMapping> Mappings() => new()
        {
            new ColumnMapping { DestinationColumn = "Codigo", SourceColumn = "Codigo", ValidationRule = new ValidationRule { ColumnName = "Codigo", DataType = DataType.Numeric, MaxLength = 3, IsRequired = true } },
            new ColumnMapping { DestinationColumn = "Nombre", SourceColumn = "Nombre", ValidationRule = new ValidationRule { ColumnName = "Nombre" } },
            new ColumnMapping { DestinationColumn = "Estado", SourceColumn = "Estado", ValidationRule = new ValidationRule { ColumnName = "Estado", AllowedValues = { "A: Activo", "I: Inactivo" } } }
        };

        private static DataReviewResult Review(TempFolder folder)
        {
            var path = folder.Workbook("origen.xlsx", "Datos",
                new object?[] { "Listado de clientes" },
                new object?[] { "Codigo", "Nombre", "Estado" },
                new object?[] { 7, "Ana", "A" },
                new object?[] { null, "Luis", "X" });
            var source = new ExcelFileInfo { FilePath = path, SelectedSheet = "Datos", HeaderRow = 2, FirstDataRow = 3 };
            return new DataProcessingService().ProcessDataForReview(source, Mappings(), new ExcelFileInfo());
        }

        [Fact]
        public void ProcessDataForReview_gives_rows_values_errors_and_warnings()
        {
            using var folder = new TempFolder();
            var result = Review(folder);

            Assert.Empty(result.GlobalErrors);
            // RowNumber is the sheet row, so data starting at row 3 gives 3 and 4 rather than list
            // indexes.
            Assert.Equal(new[] { 3, 4 }, result.Rows.Select(r => r.RowNumber));
            var first = result.Rows[0];
            Assert.Equal(new[] { "Codigo", "Nombre", "Estado" }, first.GetColumnNames());
            // The value 7 is padded to width 3. The original "7" is kept alongside it, and the
            // change is recorded as a warning rather than an error. Nombre is unchanged, so it has
            // no warning.
            Assert.Equal("007", first["Codigo"]);
            Assert.Equal("7", first.GetOriginalValue("Codigo"));
            Assert.Equal("Valor transformado de '7' a '007'", first.GetWarning("Codigo"));
            Assert.Null(first.GetWarning("Nombre"));
            Assert.Equal("A: Activo", first["Estado"]);
            Assert.False(first.HasErrors);

            var second = result.Rows[1];
            // One row can hold errors in several columns, and its valid columns keep their values.
            Assert.Equal("Campo requerido 'Codigo' está vacío", second.GetError("Codigo"));
            Assert.Equal("Valor 'X' no está en la lista de valores permitidos", second.GetError("Estado"));
            Assert.Equal("Luis", second["Nombre"]);

            // Row 3 has only a warning and row 4 has only errors. ValidRows is 0 because it counts
            // rows with neither errors nor warnings.
            Assert.Equal((2, 1, 1, 0), (result.TotalRows, result.ErrorRows, result.WarningRows, result.ValidRows));
            second.ClearError("Codigo");
            second.ClearError("Estado");
            // The counts are computed from the rows' current state. Clearing both errors makes
            // ErrorRows 0 and row 4 valid, while row 3 keeps its warning.
            Assert.Equal((0, 1), (result.ErrorRows, result.ValidRows));
        }

        [Fact]
        public void ProcessDataForReview_warns_on_volume_and_reports_a_missing_sheet()
        {
            using var folder = new TempFolder();
            var path = folder.Workbook("origen.xlsx", "Datos",
                new object?[] { "Codigo" }, new object?[] { 1 }, new object?[] { 2 });
            var service = new DataProcessingService();

            // With no header rows set and 1 as the last argument against two data rows, a global
            // warning containing "ADVERTENCIA DE VOLUMEN" is expected.
            var limited = service.ProcessDataForReview(new ExcelFileInfo { FilePath = path, SelectedSheet = "Datos" }, Mappings(), new ExcelFileInfo(), null, 1);
            Assert.Contains(limited.GlobalWarnings, w => w.Contains("ADVERTENCIA DE VOLUMEN"));

            // A missing sheet does not throw. It comes back as a single global error with no rows.
            var missing = service.ProcessDataForReview(new ExcelFileInfo { FilePath = path, SelectedSheet = "NoExiste" }, Mappings(), new ExcelFileInfo());
            Assert.StartsWith("Error general:", Assert.Single(missing.GlobalErrors));
            Assert.Empty(missing.Rows);
        }

        [Fact]
        public void A_saved_session_loads_back_whole()
        {
            using var folder = new TempFolder();
            var review = Review(folder);
            // A manual review mark is placed on row 4 so the test can check that it survives
            // saving and loading.
            review.Rows[1].SetManualReview("Nombre", "Revisar nombre");
            var sessions = new SessionService();
            var fileName = sessions.GenerateSuggestedFileName("origen.xlsx");
            // The suggested name is "Sesion_", then the file name without its extension, then an
            // 8-digit date and a 6-digit time, then ".json".
            Assert.Matches(@"^Sesion_origen_\d{8}_\d{6}\.json$", fileName);

            // Only a file name is passed in. savedPath reports where the service wrote the file,
            // which is outside the temp folder, so the finally block deletes it.
            Assert.True(sessions.SaveSession(sessions.ConvertToSessionState(review), fileName, out var savedPath));
            try
            {
                var state = sessions.LoadSession(savedPath, out var error);
                Assert.NotNull(state);
                // Statistics are stored in the session itself: 2 rows, 1 of them with errors.
                Assert.Equal((2, 1), (state!.Statistics.TotalRows, state.Statistics.ErrorRows));
                var loaded = sessions.ConvertToReviewResult(state);

                Assert.Equal(review.SourceFile.FilePath, loaded.SourceFile.FilePath);
                Assert.Equal(new[] { "Codigo", "Nombre", "Estado" }, loaded.Rules.Select(r => r.ColumnName));
                Assert.Equal((DataType.Numeric, 3, true), (loaded.Rules[0].DataType, loaded.Rules[0].MaxLength, loaded.Rules[0].IsRequired));
                Assert.Equal(review.Rules[2].AllowedValues, loaded.Rules[2].AllowedValues);
                for (int i = 0; i < review.Rows.Count; i++)
                {
                    var (before, after) = (review.Rows[i], loaded.Rows[i]);
                    Assert.Equal(before.RowNumber, after.RowNumber);
                    Assert.Equal(before.SourceSheetName, after.SourceSheetName);
                    // Whole collections are compared, so every column's value, original value,
                    // error and warning must come back.
                    Assert.Equal(before.Values, after.Values);
                    Assert.Equal(before.OriginalValues, after.OriginalValues);
                    Assert.Equal(before.Errors, after.Errors);
                    Assert.Equal(before.Warnings, after.Warnings);
                }
                Assert.Equal("Revisar nombre", loaded.Rows[1].GetManualReviewReason("Nombre"));
                // Counts on the loaded result are computed again from its rows and must match the
                // counts before saving.
                Assert.Equal((review.ErrorRows, review.WarningRows), (loaded.ErrorRows, loaded.WarningRows));
            }
            finally
            {
                File.Delete(savedPath);
            }
        }

        [Fact]
        public void LoadSession_gives_null_and_a_reason_for_a_missing_or_malformed_file()
        {
            using var folder = new TempFolder();
            var sessions = new SessionService();

            // A missing file gives null plus a reason that names the file, rather than an
            // exception.
            Assert.Null(sessions.LoadSession(folder.PathOf("no_existe.json"), out var missingReason));
            Assert.Contains("no_existe.json", missingReason);

            // Truncated JSON likewise gives null and a reason instead of throwing.
            File.WriteAllText(folder.PathOf("roto.json"), "{ \"Rows\": [ ");
            Assert.Null(sessions.LoadSession(folder.PathOf("roto.json"), out var malformedReason));
            Assert.StartsWith("El archivo de sesión no es válido", malformedReason);
        }
    }
}
