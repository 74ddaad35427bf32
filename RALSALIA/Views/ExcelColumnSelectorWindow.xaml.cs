/*
 * Dialog for picking a sheet and a column of a spreadsheet file. The sheet list comes from the
 * passed file info. Each time the sheet changes, the column names are reloaded through
 * ExcelService and listed with a 1-based index. OK copies the chosen sheet and index into the
 * public properties and closes with a true result.
 */
using System;
using System.Linq;
using UtilidadesModernDialog;
using System.Windows;
using System.Windows.Controls;
using RALSALIA.Models;
using RALSALIA.Services;

namespace RALSALIA.Views
{
    public partial class ExcelColumnSelectorWindow : Window
    {
        /// <summary>
        /// These defaults stay in place unless OK succeeds, so callers should read them only after
        /// a true dialog result.
        /// </summary>
        public string SelectedSheet { get; private set; } = string.Empty;
        /// <summary>
        /// This is a 1-based position, matching the Index built for the column list.
        /// </summary>
        public int SelectedColumnIndex { get; private set; } = 1;

        private ExcelFileInfo _fileInfo;
        private ExcelService _excelService;

        public ExcelColumnSelectorWindow(ExcelFileInfo fileInfo)
        {
            InitializeComponent();
            _fileInfo = fileInfo;
            _excelService = new ExcelService();

            cmbSheets.ItemsSource = _fileInfo.SheetNames;
            // Setting the index fires CmbSheets_SelectionChanged, which loads the first sheet's
            // columns. With no sheets, both lists stay empty and OK only warns.
            if (_fileInfo.SheetNames.Any())
            {
                cmbSheets.SelectedIndex = 0;
            }
        }

        private void CmbSheets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbSheets.SelectedItem != null)
            {
                try
                {
                    string selectedSheet = cmbSheets.SelectedItem.ToString() ?? string.Empty;
                    var columns = _excelService.LoadColumns(_fileInfo.FilePath, selectedSheet, 1);
                    
                    // Each name is paired with its 1-based position, so ["Id","Name"] becomes
                    // {1,"Id"} and {2,"Name"}. Because SelectedValuePath is "Index", SelectedValue
                    // yields that number.
                    cmbColumns.ItemsSource = columns.Select((col, index) => new { Index = index + 1, Name = col });
                    cmbColumns.DisplayMemberPath = "Name";
                    cmbColumns.SelectedValuePath = "Index";
                    
                    if (columns.Any())
                    {
                        cmbColumns.SelectedIndex = 0;
                    }
                }
                catch (Exception ex)
                {
                    // If loading fails, only the message is shown and the column list keeps
                    // whatever it held before.
                    ModernDialog.ShowError($"Error al cargar columnas: {ex.Message}", "Error", this);
                }
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (cmbSheets.SelectedItem == null || cmbColumns.SelectedItem == null)
            {
                ModernDialog.ShowWarning("Debe seleccionar una hoja y una columna.", "Advertencia", this);
                return;
            }

            SelectedSheet = cmbSheets.SelectedItem.ToString() ?? string.Empty;
            // The cast holds because SelectedValuePath points at the int Index of the bound items.
            SelectedColumnIndex = (int)cmbColumns.SelectedValue;
            // Setting DialogResult closes the window when it was opened as a dialog.
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // This closes with a false result and leaves SelectedSheet and SelectedColumnIndex
            // untouched.
            DialogResult = false;
        }
    }
}
