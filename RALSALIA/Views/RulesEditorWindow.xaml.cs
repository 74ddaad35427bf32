/*
 * Lets the user edit validation rules in a grid. Rules can be loaded from or saved to Excel rules
 * files, value tables can be imported, and a rule's allowed values can be filled from a text file
 * or an Excel column. The constructor copies the given rules into _rules, which the grid shows.
 * Every button works on that collection, and only OK publishes it as ValidationRules with
 * DialogResult true. Files picked from elsewhere are checked by RulesFileService before they are
 * copied into its folders. Failures are shown through ModernDialog instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RALSALIA.Models;
using RALSALIA.Services;
using RALSALIA.Utilities;
using UtilidadesModernDialog;
using ValidationRule = RALSALIA.Models.ValidationRule;

namespace RALSALIA.Views
{
    /// <summary>
    /// Edits a copy of the rules, so Cancel leaves the caller's list as it was. Rules files live in
    /// RulesFileService.RulesFolder and the tables they point at in TablesFolder.
    /// </summary>
    public partial class RulesEditorWindow : Window
    {
        /// <summary>
        /// The grid is bound to this collection, so adding or removing rules here updates it
        /// directly. Property changes on a rule go through RefreshGrid.
        /// </summary>
        private readonly ObservableCollection<ValidationRule> _rules;
        private readonly RulesFileService _rulesFileService;
        private readonly ExcelService _excelService;

        /// <summary>
        /// Set when OK is pressed.
        /// </summary>
        public List<ValidationRule> ValidationRules { get; private set; } = new List<ValidationRule>();

        /// <summary>
        /// The rules file last loaded or saved here, else null.
        /// </summary>
        public string? LoadedRulesFilePath { get; private set; }

        public RulesEditorWindow(List<ValidationRule>? validationRules)
        {
            InitializeComponent();
            _rulesFileService = new RulesFileService();
            _excelService = new ExcelService();

            // A JSON round trip copies every rule together with its list of allowed values.
            var copy = JsonSerializer.Deserialize<List<ValidationRule>>(JsonSerializer.Serialize(validationRules ?? new List<ValidationRule>()));
            // The null-forgiving operator holds because a serialized list, even an empty one,
            // never reads back as null.
            _rules = new ObservableCollection<ValidationRule>(copy!);

            // The type column offers every DataType value.
            colDataType.ItemsSource = Enum.GetValues(typeof(DataType));
            dgRules.ItemsSource = _rules;
            // Fills the file list right away so a rules file can be loaded before any other
            // action.
            RefreshRulesFiles();
        }

        private void RefreshRulesFiles()
        {
            cmbRulesFiles.ItemsSource = _rulesFileService.GetAvailableRulesFiles();
        }

        private void RefreshGrid()
        {
            // An edit that is still open must be committed first, because WPF refuses
            // Items.Refresh during an edit transaction.
            dgRules.CommitEdit(DataGridEditingUnit.Row, true);
            dgRules.Items.Refresh();
        }

        private void LoadRules(string filePath)
        {
            // Rules that parsed are kept even when errors are reported, and they replace
            // everything in the grid.
            var (rules, errors) = _rulesFileService.LoadRulesFromFile(filePath);

            // The collection is cleared and refilled rather than replaced, so the grid stays bound
            // to the same object.
            _rules.Clear();
            foreach (var rule in rules)
            {
                _rules.Add(rule);
            }
            // Recorded even when the load produced observations, since the rules did come from
            // this file.
            LoadedRulesFilePath = filePath;

            if (errors.Any())
            {
                ModernDialog.ShowWarning($"Se cargaron {rules.Count} reglas con observaciones:\n\n{string.Join("\n", errors)}", "Archivo de reglas", this);
            }
        }

        private void BtnLoadRulesFile_Click(object sender, RoutedEventArgs e)
        {
            // The type pattern also rejects an empty selection, which is null.
            if (cmbRulesFiles.SelectedItem is not string fileName)
            {
                ModernDialog.ShowWarning("Seleccione un archivo de reglas de la lista.", "Archivo de reglas", this);
                return;
            }

            LoadRules(Path.Combine(_rulesFileService.RulesFolder, fileName));
        }

        /// <summary>
        /// A file from elsewhere is checked, copied into the rules folder and loaded from there.
        /// </summary>
        private void BtnBrowseRulesFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Archivos Excel|*.xlsx",
                Title = "Seleccionar Archivo de Reglas"
            };

            if (dialog.ShowDialog() != true)
                return;

            // The structure is checked before copying, so an invalid file never reaches the rules
            // folder.
            var (isValid, errors) = _rulesFileService.ValidateRulesFileStructure(dialog.FileName);
            if (!isValid)
            {
                ModernDialog.ShowError("El archivo de reglas no es válido.", "Archivo de reglas", this, string.Join("\n", errors));
                return;
            }

            var fileName = Path.GetFileName(dialog.FileName);
            // On failure nothing is loaded and the grid keeps its current rules.
            var (success, message) = _rulesFileService.CopyFileToResources(dialog.FileName, fileName);
            if (!success)
            {
                ModernDialog.ShowWarning(message, "Archivo de reglas", this);
                return;
            }

            // The list is refreshed first so the copied file name exists in it before it is
            // selected.
            RefreshRulesFiles();
            cmbRulesFiles.SelectedItem = fileName;
            LoadRules(Path.Combine(_rulesFileService.RulesFolder, fileName));
        }

        private void BtnSaveRulesFile_Click(object sender, RoutedEventArgs e)
        {
            // Commits an open cell edit so the saved file includes it.
            dgRules.CommitEdit(DataGridEditingUnit.Row, true);

            var dialog = new SaveFileDialog
            {
                Filter = "Archivos Excel|*.xlsx",
                Title = "Guardar Archivo de Reglas",
                InitialDirectory = _rulesFileService.RulesFolder,
                FileName = "Reglas.xlsx"
            };

            if (dialog.ShowDialog() != true)
                return;

            try
            {
                _rulesFileService.SaveRulesToFile(dialog.FileName, _rules.ToList());
                // Reached only when the save did not throw, so a failed save leaves the earlier
                // path in place.
                LoadedRulesFilePath = dialog.FileName;
                RefreshRulesFiles();
                ModernDialog.ShowSuccess($"Reglas guardadas en:\n{dialog.FileName}", "Archivo de reglas", this);
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError("Error al guardar las reglas.", "Error", this, ex.Message);
            }
        }

        private void BtnGenerateTemplates_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TemplateGenerator.GenerateAllTemplates(_rulesFileService.RulesFolder, _rulesFileService.TablesFolder);
                // Refreshes so the newly generated rules files appear in the list.
                RefreshRulesFiles();
                ModernDialog.ShowSuccess($"Plantillas generadas en:\n{_rulesFileService.RulesFolder}\n{_rulesFileService.TablesFolder}", "Plantillas", this);
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError("Error al generar las plantillas.", "Error", this, ex.Message);
            }
        }

        /// <summary>
        /// Copies a code/description table into the tables folder, where "Según tabla: archivo.xlsx"
        /// finds it.
        /// </summary>
        private void BtnImportTable_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Archivos Excel|*.xlsx",
                Title = "Seleccionar Tabla de Valores Permitidos"
            };

            if (dialog.ShowDialog() != true)
                return;

            var (isValid, errors) = _rulesFileService.ValidateAllowedValuesFileStructure(dialog.FileName);
            if (!isValid)
            {
                ModernDialog.ShowError("La tabla de valores no es válida.", "Tabla de valores", this, string.Join("\n", errors));
                return;
            }

            // Only the file is copied. No rule changes here until a rule refers to the table by
            // name.
            var (success, message) = _rulesFileService.CopyTableFileToResources(dialog.FileName, Path.GetFileName(dialog.FileName));
            if (success)
                ModernDialog.ShowSuccess(message, "Tabla de valores", this);
            else
                ModernDialog.ShowWarning(message, "Tabla de valores", this);
        }

        private void BtnAddRule_Click(object sender, RoutedEventArgs e)
        {
            // Names follow the count, so with three rules the new one is Columna4.
            var rule = new ValidationRule { ColumnName = $"Columna{_rules.Count + 1}" };
            _rules.Add(rule);
            dgRules.SelectedItem = rule;
        }

        private void BtnRemoveRule_Click(object sender, RoutedEventArgs e)
        {
            if (dgRules.SelectedItem is ValidationRule rule)
            {
                // Any open edit is committed before its row leaves the grid.
                dgRules.CommitEdit(DataGridEditingUnit.Row, true);
                _rules.Remove(rule);
            }
        }

        private ValidationRule? GetSelectedRule()
        {
            if (dgRules.SelectedItem is ValidationRule rule)
                return rule;

            // The warning is shown here, so callers only need to return on null.
            ModernDialog.ShowWarning("Seleccione primero una regla.", "Valores permitidos", this);
            return null;
        }

        /// <summary>
        /// The list replaces the rule's allowed values. The display text is cleared so that saving
        /// writes the new list rather than an earlier "Según tabla" reference.
        /// </summary>
        private void SetAllowedValues(ValidationRule rule, List<string> values)
        {
            rule.AllowedValues = values;
            rule.AllowedValuesDisplay = string.Empty;
            RefreshGrid();
        }

        private void BtnValuesFromText_Click(object sender, RoutedEventArgs e)
        {
            var rule = GetSelectedRule();
            if (rule == null)
                return;

            var dialog = new OpenFileDialog
            {
                Filter = "Archivos de texto|*.txt",
                Title = "Seleccionar Archivo de Valores"
            };

            if (dialog.ShowDialog() != true)
                return;

            try
            {
                // If reading throws, the rule keeps its previous values because SetAllowedValues
                // is never reached.
                SetAllowedValues(rule, _excelService.LoadValuesFromTextFile(dialog.FileName));
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError("Error al leer el archivo de valores.", "Error", this, ex.Message);
            }
        }

        private void BtnValuesFromExcel_Click(object sender, RoutedEventArgs e)
        {
            var rule = GetSelectedRule();
            if (rule == null)
                return;

            var dialog = new OpenFileDialog
            {
                Filter = "Archivos Excel|*.xlsx",
                Title = "Seleccionar Archivo de Valores"
            };

            if (dialog.ShowDialog() != true)
                return;

            try
            {
                var fileInfo = _excelService.LoadExcelFile(dialog.FileName);
                // Cancelling the selector returns without touching the rule.
                var selector = new ExcelColumnSelectorWindow(fileInfo) { Owner = this };
                if (selector.ShowDialog() != true)
                    return;

                // Reads the values from the sheet and column index chosen in the selector.
                SetAllowedValues(rule, _excelService.LoadValuesFromExcel(dialog.FileName, selector.SelectedSheet, selector.SelectedColumnIndex));
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError("Error al leer el archivo de valores.", "Error", this, ex.Message);
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // An edit still open in a cell becomes part of the result.
            dgRules.CommitEdit(DataGridEditingUnit.Row, true);
            ValidationRules = _rules.ToList();
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // The caller's list is untouched because only the copy in _rules was edited.
            DialogResult = false;
        }
    }
}
