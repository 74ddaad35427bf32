/*
 * Holds one export column's 1-based position, name and output width.
 */
namespace RALSALIA.Views
{
    public class ColumnConfig
    {
        public int Order { get; set; }
        public string ColumnName { get; set; } = string.Empty;
        public int Width { get; set; }
    }
}
