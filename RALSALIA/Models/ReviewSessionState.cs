/*
 * Holds what a saved review needs to reopen: both file settings, the rules, every row with its
 * values and messages, the global messages, and a count summary.
 */
using System.Collections.Generic;

namespace RALSALIA.Models
{
    /// <summary>
    /// What a saved review holds, written and read as JSON by SessionService.
    /// </summary>
    public class ReviewSessionState
    {
        public ExcelFileInfo SourceFile { get; set; } = new ExcelFileInfo();
        public ExcelFileInfo TargetFile { get; set; } = new ExcelFileInfo();
        public List<ValidationRule> Rules { get; set; } = new List<ValidationRule>();
        public List<ProcessedDataRow> Rows { get; set; } = new List<ProcessedDataRow>();
        public List<string> GlobalErrors { get; set; } = new List<string>();
        public List<string> GlobalWarnings { get; set; } = new List<string>();
        public ReviewSessionStatistics Statistics { get; set; } = new ReviewSessionStatistics();
    }

    /// <summary>
    /// Counts are copied once at save time, so unlike DataReviewResult they do not follow later
    /// edits. ConvertToReviewResult never reads them back.
    /// </summary>
    public class ReviewSessionStatistics
    {
        public int TotalRows { get; set; }
        public int ValidRows { get; set; }
        public int WarningRows { get; set; }
        public int ErrorRows { get; set; }
    }
}
