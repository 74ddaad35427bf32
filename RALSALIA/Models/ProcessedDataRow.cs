using System.Collections.Generic;
using System.Linq;

namespace RALSALIA.Models
{
    /// <summary>
    /// One row under review. Every dictionary is keyed by destination column, and all state sits
    /// in public properties so that a saved session reads back whole.
    /// </summary>
    public class ProcessedDataRow
    {
        public int RowNumber { get; set; }
        public string? SourceSheetName { get; set; }
        public Dictionary<string, string?> Values { get; set; } = new Dictionary<string, string?>();
        public Dictionary<string, string> OriginalValues { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> Errors { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> Warnings { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> ManualReviews { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Current value of a column; null for a column the row does not hold.
        /// </summary>
        public string? this[string columnName]
        {
            get => Values.TryGetValue(columnName, out var value) ? value : null;
            set => Values[columnName] = value;
        }

        public bool HasErrors => Errors.Count > 0;
        public bool HasWarnings => Warnings.Count > 0;
        public bool HasManualReview => ManualReviews.Count > 0;

        /// <summary>
        /// Values are never removed, so the keys keep the order in which columns were first set.
        /// </summary>
        public List<string> GetColumnNames() => Values.Keys.ToList();

        public void SetOriginalValue(string columnName, string value) => OriginalValues[columnName] = value;
        public string? GetOriginalValue(string columnName) => OriginalValues.TryGetValue(columnName, out var value) ? value : null;

        public void SetError(string columnName, string message) => Errors[columnName] = message;
        public string? GetError(string columnName) => Errors.TryGetValue(columnName, out var message) ? message : null;
        public void ClearError(string columnName) => Errors.Remove(columnName);

        public void SetWarning(string columnName, string message) => Warnings[columnName] = message;
        public string? GetWarning(string columnName) => Warnings.TryGetValue(columnName, out var message) ? message : null;
        public void ClearWarning(string columnName) => Warnings.Remove(columnName);

        public void SetManualReview(string columnName, string reason) => ManualReviews[columnName] = reason;
        public string? GetManualReviewReason(string columnName) => ManualReviews.TryGetValue(columnName, out var reason) ? reason : null;
        public void ClearManualReview(string columnName) => ManualReviews.Remove(columnName);
        public IEnumerable<string> GetManualReviewColumns() => ManualReviews.Keys;
    }
}
