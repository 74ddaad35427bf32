namespace RALSALIA.Models
{
    /// <summary>
    /// One sheet's row in SheetSelectionWindow: whether it is read and where its data lies.
    /// </summary>
    public class SheetSelectionConfig
    {
        public string SheetName { get; set; } = string.Empty;
        public bool IsSelected { get; set; }
        public int HeaderRow { get; set; } = 1;
        public int FirstDataRow { get; set; } = 2;
        public int? LastDataRow { get; set; }
        public string DecimalSeparator { get; set; } = ",";
    }
}
