using System.Collections.Generic;

namespace RALSALIA.Models
{
    /// <summary>
    /// A workbook and how to read one of its sheets. LastDataRow null reads to the last used row.
    /// </summary>
    public class ExcelFileInfo
    {
        public string FilePath { get; set; } = string.Empty;
        public List<string> SheetNames { get; set; } = new List<string>();
        public string? SelectedSheet { get; set; }
        public int HeaderRow { get; set; } = 1;
        public int FirstDataRow { get; set; } = 2;
        public int? LastDataRow { get; set; }
        public string DecimalSeparator { get; set; } = ",";
        public bool IgnoreRowsWithoutData { get; set; }
        public List<string> Columns { get; set; } = new List<string>();
        public List<SheetSelectionConfig> SheetConfigurations { get; set; } = new List<SheetSelectionConfig>();
    }
}
