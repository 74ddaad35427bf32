/*
 * Lets the user order the columns of the input file and export them as delimited CSV or as
 * fixed-width text. The window keeps one list of column settings, bound to the grid. Move buttons
 * reorder it and renumber Order. Each column's width comes from the first validation rule with the
 * same name when its MaxLength is positive, otherwise from an editable default width. On export,
 * the names in their current order, plus the widths and rules for text output, go to
 * DataProcessingService. In demo mode, a row limit and a footer line are also passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UtilidadesModernDialog;
using System.Windows;
using System.Windows.Controls;
using RALSALIA.Models;
using RALSALIA.Services;
using Microsoft.Win32;
using ValidationRule = RALSALIA.Models.ValidationRule;

namespace RALSALIA.Views
{
    public partial class ExportWindow : Window
    {
        private string _inputFilePath;
        private List<ColumnConfig> _columns;
        private DataProcessingService _dataProcessingService;
        private List<ValidationRule> _validationRules;
        private readonly bool _isDemoMode;
        /// <summary>
        /// In demo mode, these two values are handed to the export service. Otherwise null is
        /// passed for both.
        /// </summary>
        private const int DemoExportMaxRows = 20;
        private const string DemoExportFooter = "RALSALIA demo - 20 filas exportadas";

        /// <summary>
        /// This starts at 20 and is replaced by any positive integer typed into the default-width
        /// box.
        /// </summary>
        private int _defaultWidth = 20;

        public ExportWindow(string inputFilePath, List<string> columnNames, List<ValidationRule>? validationRules = null, bool isDemoMode = false)
        {
            InitializeComponent();
            _inputFilePath = inputFilePath;
            _dataProcessingService = new DataProcessingService();
            _validationRules = validationRules ?? new List<ValidationRule>();
            _isDemoMode = isDemoMode;
            
            // Example: with names ["A","B"] and a rule for B with MaxLength 8, the result is A
            // (Order 1, Width 20) and B (Order 2, Width 8).
            _columns = columnNames.Select((name, index) =>
            {
                var rule = _validationRules.FirstOrDefault(r => r.ColumnName == name);
                int width = rule != null && rule.MaxLength > 0 ? rule.MaxLength : _defaultWidth;
                return new ColumnConfig
                {
                    Order = index + 1,
                    ColumnName = name,
                    Width = width
                };
            }).ToList();
            
            dgColumns.ItemsSource = _columns;
        }

        private void RbExportType_Checked(object sender, RoutedEventArgs e)
        {
            // The Checked event can fire while the window is still being built, before both groups
            // exist. Returning then avoids touching null elements.
            if (grpCsvConfig == null || grpTxtConfig == null) return;

            // Any state other than checked, including null, shows the text settings.
            if (rbCsv.IsChecked == true)
            {
                grpCsvConfig.Visibility = Visibility.Visible;
                grpTxtConfig.Visibility = Visibility.Collapsed;
            }
            else
            {
                grpCsvConfig.Visibility = Visibility.Collapsed;
                grpTxtConfig.Visibility = Visibility.Visible;
            }
        }

        private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            var selected = dgColumns.SelectedItem as ColumnConfig;
            if (selected != null)
            {
                int index = _columns.IndexOf(selected);
                // The first row cannot move up, so nothing changes for it.
                if (index > 0)
                {
                    _columns.RemoveAt(index);
                    _columns.Insert(index - 1, selected);
                    UpdateOrder();
                }
            }
        }

        private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            var selected = dgColumns.SelectedItem as ColumnConfig;
            if (selected != null)
            {
                int index = _columns.IndexOf(selected);
                // The last row cannot move down, so nothing changes for it.
                if (index < _columns.Count - 1)
                {
                    _columns.RemoveAt(index);
                    _columns.Insert(index + 1, selected);
                    UpdateOrder();
                }
            }
        }

        /// <summary>
        /// Renumbers Order to match list position; moving C up in [A,B,C] gives [A,C,B] with orders
        /// 1,2,3. The grid is rebound because a plain List raises no change notifications.
        /// </summary>
        private void UpdateOrder()
        {
            for (int i = 0; i < _columns.Count; i++)
            {
                _columns[i].Order = i + 1;
            }
            dgColumns.ItemsSource = null;
            dgColumns.ItemsSource = _columns;
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                
                if (rbCsv.IsChecked == true)
                {
                    saveFileDialog.Filter = "Archivos CSV|*.csv";
                    saveFileDialog.FileName = "Datos_Exportados.csv";
                }
                else
                {
                    saveFileDialog.Filter = "Archivos TXT|*.txt";
                    saveFileDialog.FileName = "Datos_Exportados.txt";
                }

                // If the save dialog is cancelled, nothing is exported and the window stays open.
                if (saveFileDialog.ShowDialog() == true)
                {
                    bool success;

                    if (rbCsv.IsChecked == true)
                    {
                        // The separator is taken from the Tag of the chosen separator item.
                        string separatorTag = ((ComboBoxItem)cmbSeparator.SelectedItem).Tag.ToString() ?? ",";
                        // Names are read in the list's current order, so reordering in the grid
                        // sets the output column order.
                        var exportColumns = _columns.Select(c => c.ColumnName).ToList();

                        success = _dataProcessingService.ExportToCsv(
                            _inputFilePath,
                            saveFileDialog.FileName,
                            separatorTag,
                            exportColumns,
                            _isDemoMode ? DemoExportMaxRows : null,
                            _isDemoMode ? DemoExportFooter : null);
                    }
                    else
                    {
                        // Widths are keyed by column name. Duplicate names make ToDictionary
                        // throw, which ends in the error dialog below.
                        var columnWidths = _columns.ToDictionary(c => c.ColumnName, c => c.Width);
                        var exportColumns = _columns.Select(c => c.ColumnName).ToList();
                        bool ansiNoBom = chkAnsiNoBom.IsChecked == true;

                        // Registra el proveedor de encodings (necesario para CP1252 en .NET Core/.NET 5+)
                        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                        // When checked, code page 1252 is used with replacement fallbacks, so
                        // characters it cannot hold are written as '?'. Otherwise the encoding is
                        // UTF-8 with a byte order mark preamble.
                        var encoding = ansiNoBom
                            ? System.Text.Encoding.GetEncoding(1252,
                                System.Text.EncoderFallback.ReplacementFallback,
                                System.Text.DecoderFallback.ReplacementFallback)
                            : new System.Text.UTF8Encoding(true);

                        success = _dataProcessingService.ExportToFixedWidthText(
                            _inputFilePath,
                            saveFileDialog.FileName,
                            columnWidths,
                            exportColumns,
                            _validationRules,
                            _isDemoMode ? DemoExportMaxRows : null,
                            _isDemoMode ? DemoExportFooter : null,
                            encoding);
                    }

                    // A true result from the service closes the window with success. A false one
                    // shows an error and keeps the window open, so the user can retry.
                    if (success)
                    {
                        ModernDialog.ShowSuccess($"Archivo exportado exitosamente:\n{saveFileDialog.FileName}", "Éxito", this);
                        DialogResult = true;
                    }
                    else
                    {
                        ModernDialog.ShowError("Error al exportar el archivo.", "Error", this);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the save dialog, the separator lookup or the service all end
                // here, with the exception message passed as detail.
                ModernDialog.ShowError("Error durante la exportación.", "Error", this, ex.Message);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void TxtDefaultWidth_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire during InitializeComponent, before the constructor sets these
            // fields.
            if (dgColumns == null || _columns == null || _validationRules == null) return;
            
            // Text that is not a positive integer is ignored, and the last valid default stays in
            // effect.
            if (int.TryParse(txtDefaultWidth.Text, out int newWidth) && newWidth > 0)
            {
                _defaultWidth = newWidth;
                foreach (var column in _columns)
                {
                    var rule = _validationRules.FirstOrDefault(r => r.ColumnName == column.ColumnName);
                    // Only columns without a positive rule width follow the new default. Typing 30
                    // sets A to 30 while B keeps 8.
                    if (rule == null || rule.MaxLength <= 0)
                    {
                        column.Width = _defaultWidth;
                    }
                }
                // The grid is rebound so the changed widths become visible.
                dgColumns.ItemsSource = null;
                dgColumns.ItemsSource = _columns;
            }
        }

    }
}
