using ClosedXML.Excel;

// Several tests write into the application's own folders (Resources, Sesiones, Logs), so they run
// one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RALSALIA.Tests
{
    /// <summary>
    /// A temporary folder for one test's input and output files, removed afterwards.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public string Root { get; } = Directory.CreateTempSubdirectory("ralsalia_").FullName;

        public string PathOf(string fileName) => Path.Combine(Root, fileName);

        public void Dispose() => Directory.Delete(Root, true);

        /// <summary>
        /// Writes rows from A1 on one sheet; a null cell is left blank.
        /// </summary>
        public string Workbook(string fileName, string sheetName, params object?[][] rows)
        {
            var path = PathOf(fileName);
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add(sheetName);
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    if (rows[r][c] != null)
                        sheet.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
            workbook.SaveAs(path);
            return path;
        }
    }
}
