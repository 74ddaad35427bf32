using System.Collections.Generic;
using System.Linq;

namespace RALSALIA.Models
{
    /// <summary>
    /// Rows prepared for DataReviewWindow. The counts are computed from Rows on every read, so
    /// they follow edits and deletions.
    /// </summary>
    public class DataReviewResult
    {
        public ExcelFileInfo SourceFile { get; set; } = new ExcelFileInfo();
        public ExcelFileInfo TargetFile { get; set; } = new ExcelFileInfo();
        public List<ValidationRule> Rules { get; set; } = new List<ValidationRule>();
        public List<ProcessedDataRow> Rows { get; set; } = new List<ProcessedDataRow>();
        public List<string> GlobalErrors { get; set; } = new List<string>();
        public List<string> GlobalWarnings { get; set; } = new List<string>();

        public int TotalRows => Rows.Count;
        public int ErrorRows => Rows.Count(r => r.HasErrors);
        public int WarningRows => Rows.Count(r => r.HasWarnings && !r.HasErrors);
        public int ValidRows => Rows.Count(r => !r.HasErrors && !r.HasWarnings);
    }
}
