/*
 * WPF dialog that lists a workbook's sheet names in a grid. For each sheet the user picks whether
 * to process it, the header row, the first and last data rows, and the decimal separator. The
 * constructor merges the incoming names with earlier configurations, matched by sheet name
 * ignoring case. Accept validates only the selected sheets before closing with DialogResult true.
 * Callers read SelectedConfigurations and IgnoreRowsWithoutData after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RALSALIA.Models;
using UtilidadesModernDialog;

namespace RALSALIA.Views
{
    public partial class SheetSelectionWindow : Window
    {
        /// <summary>
        /// The grid is bound to this collection, so grid edits change these objects directly. They
        /// are new objects built in the constructor, not the caller's instances.
        /// </summary>
        private readonly ObservableCollection<SheetSelectionConfig> _configs;

        /// <summary>
        /// Returns a new list on each call. It holds every sheet, selected or not, so consumers
        /// must filter on IsSelected.
        /// </summary>
        public List<SheetSelectionConfig> SelectedConfigurations =>
            _configs.ToList();

        public bool IgnoreRowsWithoutData =>
            chkIgnoreRowsWithoutData.IsChecked == true;

        public SheetSelectionWindow(
            IEnumerable<string> sheetNames,
            IEnumerable<SheetSelectionConfig>? existingConfigs = null,
            bool ignoreRowsWithoutData = true)
        {
            InitializeComponent();

            chkIgnoreRowsWithoutData.IsChecked = ignoreRowsWithoutData;

            // ToDictionary throws if two existing configs have names equal under the
            // case-insensitive comparer.
            var existingByName = (existingConfigs ?? Enumerable.Empty<SheetSelectionConfig>())
                .ToDictionary(
                    c => c.SheetName,
                    c => c,
                    StringComparer.OrdinalIgnoreCase);

            _configs = new ObservableCollection<SheetSelectionConfig>(
                sheetNames.Select((name, index) =>
                {
                    // For a known sheet, its settings are copied into a new object, and a blank
                    // separator falls back to ",". Existing configs whose names are not in
                    // sheetNames are dropped.
                    if (existingByName.TryGetValue(name, out var current))
                    {
                        return new SheetSelectionConfig
                        {
                            SheetName = name,
                            IsSelected = current.IsSelected,
                            HeaderRow = current.HeaderRow,
                            FirstDataRow = current.FirstDataRow,
                            LastDataRow = current.LastDataRow,
                            DecimalSeparator = string.IsNullOrWhiteSpace(current.DecimalSeparator)
                                ? ","
                                : current.DecimalSeparator
                        };
                    }

                    // Defaults for an unseen sheet: only the sheet at index 0 starts selected,
                    // headers are in row 1, data starts in row 2, and no last row is set.
                    return new SheetSelectionConfig
                    {
                        SheetName = name,
                        IsSelected = index == 0,
                        HeaderRow = 1,
                        FirstDataRow = 2,
                        LastDataRow = null,
                        DecimalSeparator = ","
                    };
                }));

            dgSheets.ItemsSource = _configs;
        }

        private void BtnAccept_Click(object? sender, RoutedEventArgs e)
        {
            if (!_configs.Any(c => c.IsSelected))
            {
                ModernDialog.ShowWarning(
                    "Debe seleccionar al menos una hoja.",
                    "Selección de hojas",
                    this);
                return;
            }

            // Stops at the first invalid sheet, shows a warning and leaves the dialog open. Sheets
            // checked earlier in the loop have already had their separator trimmed.
            foreach (var config in _configs.Where(c => c.IsSelected))
            {
                if (config.HeaderRow <= 0)
                {
                    ModernDialog.ShowWarning(
                        $"La hoja '{config.SheetName}' tiene una fila de encabezados inválida.",
                        "Selección de hojas",
                        this);
                    return;
                }

                if (config.FirstDataRow <= 0)
                {
                    ModernDialog.ShowWarning(
                        $"La hoja '{config.SheetName}' tiene una primera fila de datos inválida.",
                        "Selección de hojas",
                        this);
                    return;
                }

                // A last row equal to the first is allowed; for example, 5 and 5 gives one data
                // row. HeaderRow is never compared with the data rows.
                if (config.LastDataRow.HasValue &&
                    config.LastDataRow.Value < config.FirstDataRow)
                {
                    ModernDialog.ShowWarning(
                        $"La hoja '{config.SheetName}' tiene una última fila menor a la primera fila de datos.",
                        "Selección de hojas",
                        this);
                    return;
                }

                // A null separator becomes empty and is then trimmed. For example, " . " becomes
                // "." and passes, while an empty value fails the check below.
                var decimalSeparator = (config.DecimalSeparator ?? string.Empty).Trim();

                if (decimalSeparator != "," && decimalSeparator != ".")
                {
                    ModernDialog.ShowWarning(
                        $"La hoja '{config.SheetName}' tiene un separador decimal inválido. Use ',' o '.'.",
                        "Selección de hojas",
                        this);
                    return;
                }

                // Stores the trimmed value, so callers get exactly "," or ".".
                config.DecimalSeparator = decimalSeparator;
            }

            DialogResult = true;
        }

        private void BtnCancel_Click(object? sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
