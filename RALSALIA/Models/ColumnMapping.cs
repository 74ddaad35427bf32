namespace RALSALIA.Models
{
    /// <summary>
    /// Feeds a destination column from a source column through its rule. An empty SourceColumn
    /// means the column is not mapped.
    /// </summary>
    public class ColumnMapping
    {
        public string DestinationColumn { get; set; } = string.Empty;
        public string SourceColumn { get; set; } = string.Empty;
        public ValidationRule ValidationRule { get; set; } = new ValidationRule();
    }
}
