namespace UtilidadesModernDialog
{
    /// <summary>
    /// Enumeración que define los tipos de diálogo disponibles
    /// </summary>
    public enum DialogType
    {
        /// <summary>
        /// Chooses the color and glyph of the title bar icon.
        /// </summary>
        Information,
        Warning,
        Error,
        Question,
        Success
    }

    /// <summary>
    /// Enumeración que define los botones disponibles en el diálogo
    /// </summary>
    public enum DialogButtons
    {
        /// <summary>
        /// Custom uses CustomButton1Text to CustomButton3Text from the config; the other values use
        /// fixed Spanish labels.
        /// </summary>
        OK,
        OKCancel,
        YesNo,
        YesNoCancel,
        Custom
    }

    /// <summary>
    /// Enumeración que define los resultados posibles del diálogo
    /// </summary>
    public enum DialogResultType
    {
        /// <summary>
        /// None is the value before any button or key closes the dialog.
        /// </summary>
        None,
        OK,
        Cancel,
        Yes,
        No,
        /// <summary>
        /// Custom1 to Custom3 map one to one to CustomButton1Text to CustomButton3Text.
        /// </summary>
        Custom1,
        Custom2,
        Custom3
    }

    /// <summary>
    /// Clase que contiene la configuración del diálogo
    /// </summary>
    public class ModernDialogConfig
    {
        public string Title { get; set; } = "RALSALIA";
        public string Message { get; set; } = string.Empty;
        public string? DetailedMessage { get; set; }
        public DialogType DialogType { get; set; }
        public DialogButtons Buttons { get; set; }
        public string? CustomButton1Text { get; set; }
        public string? CustomButton2Text { get; set; }
        public string? CustomButton3Text { get; set; }
        public System.Windows.Window? Owner { get; set; }
        
        // Configuración responsive
        public double Width { get; set; } = 450;
        /// <summary>
        /// AdjustWindowSize clamps its computed width between MinWidth and MaxWidth; the Width
        /// property here is not read by that calculation.
        /// </summary>
        public double MinWidth { get; set; } = 350;
        public double MaxWidth { get; set; } = 800;
    }
}
