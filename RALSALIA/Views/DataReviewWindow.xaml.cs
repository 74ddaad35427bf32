/*
 * Runs the interactive review step for rows read from a source file. Each rule in the
 * DataReviewResult becomes an editable grid column, and the user can edit, revalidate, bulk-fill,
 * clear, CUIT-check or split address cells before exporting. Rows live in _displayedRows, a copy
 * of the result's row list. A default collection view over it applies the search and error/warning
 * filters, while every bulk action walks the whole collection, hidden rows included. Cells are
 * tied to rules by column header text, so each header must equal its ValidationRule.ColumnName.
 * Edits set _hasUnsavedChanges, which session save, Excel export and the closing prompt read and
 * reset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using RALSALIA.Models;
using RALSALIA.Services;
using UtilidadesLicVal;
using UtilidadesModernDialog;
using ValidationRule = RALSALIA.Models.ValidationRule;

namespace RALSALIA.Views
{
    public partial class DataReviewWindow : Window
    {
        /// <summary>
        /// Replaced wholesale when a session is loaded. Its Rules drive the grid columns, and its
        /// SourceFile supplies the decimal separator passed to every rule validation.
        /// </summary>
        private DataReviewResult _reviewData;
        /// <summary>
        /// Grid item source, built as a separate copy of the result's rows. Deletions therefore
        /// have to be applied to both lists, and session save copies this collection back into
        /// _reviewData.Rows before converting it.
        /// </summary>
        private ObservableCollection<ProcessedDataRow> _displayedRows;
        /// <summary>
        /// Default view of _displayedRows, with FilterRows attached. It stays null only in design
        /// mode, which is why the filter handlers check it before refreshing.
        /// </summary>
        private ICollectionView _collectionView;
        private ExcelService _excelService;
        private SessionService _sessionService;
        private AddressParsingService _addressParsingService;
        /// <summary>
        /// Set by edits and bulk actions. It is cleared only by a successful session save, a
        /// successful Excel export or a session load. Window_Closing and BtnLoadSession_Click
        /// prompt only while it is true.
        /// </summary>
        private bool _hasUnsavedChanges = false;
        /// <summary>
        /// Row cap for Excel export when the licence status is not active. The footer row is added
        /// after the cap, so a demo file holds at most 21 rows below the headers.
        /// </summary>
        private const int DemoExportMaxRows = 20;
        private const string DemoExportFooter = "RALSALIA demo - 20 filas exportadas";
        /// <summary>
        /// The CUIT manual-review reason written by BtnValidateCuits_Click starts with this text. A
        /// later valid result clears only reasons with this prefix, so marks set by other features,
        /// such as address splitting, stay in place.
        /// </summary>
        private const string CuitManualReviewPrefix = "CUIT inválido (validación ARCA):";

        public DataReviewWindow()
        {
            InitializeComponent();

            // In the designer no services are created and the grid is bound to an empty
            // collection. _collectionView stays null, so the filter handlers do nothing there.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                _reviewData = new DataReviewResult();
                _displayedRows = new ObservableCollection<ProcessedDataRow>();
                _collectionView = null;
                dgReview.ItemsSource = _displayedRows;
                return;
            }

            InitializeRuntime(new DataReviewResult());
        }

        public DataReviewWindow(DataReviewResult reviewData)
        {
            InitializeComponent();

            if (DesignerProperties.GetIsInDesignMode(this))
            {
                _reviewData = new DataReviewResult();
                _displayedRows = new ObservableCollection<ProcessedDataRow>();
                _collectionView = null;
                dgReview.ItemsSource = _displayedRows;
                return;
            }

            InitializeRuntime(reviewData);
        }

        /// <summary>
        /// Order matters here. InitializeDataGrid sets dgReview.ItemsSource to _displayedRows
        /// before SetupCollectionView takes the default view of that same collection, so the filter
        /// attached there is the one the grid displays through. The button-state updates run last
        /// because they read the grid's current cell and selection.
        /// </summary>
        private void InitializeRuntime(DataReviewResult reviewData)
        {
            _reviewData = reviewData;
            _displayedRows = new ObservableCollection<ProcessedDataRow>(reviewData.Rows);
            _excelService = new ExcelService();
            _sessionService = new SessionService();
            _addressParsingService = new AddressParsingService();

            InitializeDataGrid();
            UpdateStatistics();
            SetupCollectionView();
            UpdateDeleteRowButtonState();
            UpdateColumnActionButtonsState();
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Si ya hubo resultado explícito (exportó), cerrar directamente.
            if (DialogResult == true)
                return;

            // Solo preguntar si hay cambios pendientes
            if (_hasUnsavedChanges)
            {
                // Reached for any close other than the successful Excel export while changes are
                // pending. Choosing Yes calls the save handler synchronously, and the flag is
                // checked again afterwards.
                var result = ModernDialog.ShowQuestionYesNoCancel(
                    "Hay cambios no guardados en la revisión de datos.\n\n" +
                    "¿Desea guardar el estado actual antes de salir?\n\n" +
                    "• Sí: Guardar sesión y salir\n" +
                    "• No: Salir sin guardar (los cambios se perderán)\n" +
                    "• Cancelar: Continuar editando",
                    "Cambios No Guardados",
                    this);

                // The save handler clears _hasUnsavedChanges only when SaveSession succeeds.
                // Dismissing its file dialog, a failed save or an exception all leave the flag
                // set, so the close is cancelled in those cases as well.
                if (result == DialogResultType.Yes)
                {
                    // Guardar sesión y salir
                    BtnSaveSession_Click(sender, new RoutedEventArgs());

                    // Si al final aún hay cambios (usuario canceló el guardado), cancelar el cierre
                    if (_hasUnsavedChanges)
                        e.Cancel = true;
                }
                else if (result == DialogResultType.Cancel)
                {
                    e.Cancel = true;
                }
                // Si es NO, se perderán los cambios sin guardar (comportamiento existente)
            }
        }

        /// <summary>
        /// Rebuilds every column from the current rules, so it can run again after a session load.
        /// The two fixed columns come first and are read-only. Each rule column binds through the
        /// row indexer with the path "[ColumnName]" and writes each change into the row as soon as
        /// the cell value changes. The header is the rule's ColumnName because the editing,
        /// filtering and bulk handlers map a column back to its rule by header text.
        /// </summary>
        private void InitializeDataGrid()
        {
            dgReview.Columns.Clear();

            // Agregar columna de número de fila
            var rowNumberColumn = new DataGridTextColumn
            {
                Header = "#",
                Binding = new Binding("RowNumber"),
                Width = 50,
                IsReadOnly = true
            };
            dgReview.Columns.Add(rowNumberColumn);

            // Agregar columna de hoja origen
            var sheetNameColumn = new DataGridTextColumn
            {
                Header = "Hoja",
                Binding = new Binding("SourceSheetName"),
                Width = 180,
                IsReadOnly = true
            };
            dgReview.Columns.Add(sheetNameColumn);

            // Agregar columnas basadas en las reglas
            foreach (var rule in _reviewData.Rules)
            {
                DataGridColumn column;

                // Si tiene valores permitidos, usar ComboBox
                if (rule.AllowedValues != null && rule.AllowedValues.Any())
                {
                    var comboColumn = new DataGridComboBoxColumn
                    {
                        Header = rule.ColumnName,
                        Width = 150,
                        ItemsSource = rule.AllowedValues,
                        SelectedItemBinding = new Binding($"[{rule.ColumnName}]")
                        {
                            Mode = BindingMode.TwoWay,
                            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                        },
                        IsReadOnly = false
                    };
                    column = comboColumn;
                }
                else
                {
                    var textColumn = new DataGridTextColumn
                    {
                        Header = rule.ColumnName,
                        Binding = new Binding($"[{rule.ColumnName}]")
                        {
                            Mode = BindingMode.TwoWay,
                            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                        },
                        Width = 150
                    };
                    column = textColumn;
                }

                // Columns are added in rule order, so column index minus two equals the rule's
                // index. SepararDomicilioEnDetalles relies on the same rule order when it treats
                // the column after the address as the number.
                dgReview.Columns.Add(column);
            }

            // =====================================================================
            // AGREGAR CONTEXTMENU A COLUMNAS DE DOMICILIO DESPUÉS DE GENERAR COLUMNAS
            // =====================================================================
            ConfigurarContextMenuPorColumna();

            // Asignar la colección observable
            dgReview.ItemsSource = _displayedRows;
        }

        /// <summary>
        /// Configura ContextMenu persistente en cada columna que sea "Domicilio".
        /// Se crea un ContextMenu y un MenuItem nuevos cada vez que se ejecuta.
        /// </summary>
        private void ConfigurarContextMenuPorColumna()
        {
            // Has to run after the rule columns exist, because it scans dgReview.Columns. Only
            // columns whose header text passes EsColumnaDomicilioSeparable get the menu; drop-down
            // columns can get one too, but the click handler ignores them.
            foreach (DataGridColumn column in dgReview.Columns)
            {
                string columnHeaderText = column.Header?.ToString() ?? string.Empty;

                // Verificar si esta columna es un "Domicilio" (basado en las reglas)
                if (EsColumnaDomicilioSeparable(columnHeaderText))
                {
                    // Crear ContextMenu NUEVO manualmente y reiniciado cada vez
                    var contextMenu = new ContextMenu();

                    // Crear MenuItem NUEVO manualmente y reiniciado cada vez
                    var menuItemSeparar = new MenuItem
                    {
                        Header = "🏠 Separar domicilio en detalles",
                        Tag = columnHeaderText
                    };

                    // Asignar Click handler manualmente
                    menuItemSeparar.Click += MenuSepararDomicilio_Click;

                    contextMenu.Items.Add(menuItemSeparar);

                    // Each matching column gets its own header Style whose setter attaches the
                    // menu, so the menu opens on a right-click of that column's header.
                    // MenuSepararDomicilio_Click later finds the column again through the menu's
                    // PlacementTarget.
                    var style = new Style(typeof(DataGridColumnHeader));
                    style.Setters.Add(
                        new Setter(FrameworkElement.ContextMenuProperty, contextMenu)
                    );

                    column.HeaderStyle = style;
                }
            }
        }

        private void SetupCollectionView()
        {
            // The default view is the same one the grid shows through, so setting Filter here
            // hides rows in the grid without removing them from _displayedRows.
            _collectionView = CollectionViewSource.GetDefaultView(_displayedRows);
            _collectionView.Filter = FilterRows;
        }

        /// <summary>
        /// The three filters combine with AND. The search is a case-insensitive substring test over
        /// every column value of the row, comparing the lower-case forms of both sides. For
        /// example, typing "CALLE" keeps a row where any value contains "Calle 12". A blank or
        /// whitespace-only search box skips the text test. Items that are not ProcessedDataRow are
        /// hidden.
        /// </summary>
        private bool FilterRows(object obj)
        {
            if (obj is not ProcessedDataRow row)
                return false;

            // Filtro de texto
            if (!string.IsNullOrWhiteSpace(txtSearch.Text))
            {
                var searchText = txtSearch.Text.ToLower();
                bool found = false;

                foreach (var columnName in row.GetColumnNames())
                {
                    var value = row[columnName] ?? string.Empty;
                    if (value.ToLower().Contains(searchText))
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                    return false;
            }

            // Filtro de errores
            if (chkShowOnlyErrors.IsChecked == true && !row.HasErrors)
                return false;

            // Filtro de advertencias
            if (chkShowOnlyWarnings.IsChecked == true && !row.HasWarnings)
                return false;

            return true;
        }

        /// <summary>
        /// Shows the counters as DataReviewResult reports them. Callers invoke it after each change
        /// so the summary labels follow the edits.
        /// </summary>
        private void UpdateStatistics()
        {
            txtTotalRows.Text = _reviewData.TotalRows.ToString();
            txtValidRows.Text = _reviewData.ValidRows.ToString();
            txtWarningRows.Text = _reviewData.WarningRows.ToString();
            txtErrorRows.Text = _reviewData.ErrorRows.ToString();
        }

        // =====================================================================
        // DATAGRID EVENT HANDLERS
        // Usando eventos estándar de WPF DataGrid
        // =====================================================================
        
        private void DgReview_LoadingRow(object? sender, DataGridRowEventArgs e)
        {
            // Cambiar header de fila según el estado
            var item = e.Row.Item;
            if (item is ProcessedDataRow row)
            {
                // The header icon follows a priority order: error, then manual review, then
                // warning. A row with both an error and a manual-review mark shows only the error
                // icon.
                if (row.HasErrors)
                    e.Row.Header = "❌";
                else if (row.HasManualReview)
                    e.Row.Header = "🔴"; // Rojo obscuro para revisión manual
                else if (row.HasWarnings)
                    e.Row.Header = "⚠";
                else
                    e.Row.Header = "✓";

                // Forzar cleanup de celdas "fantasma" en ComboBox columns
                // Esto soluciona el problema de texto superpuesto que queda visible
                // sobre elementos no seleccionados en DataGrids con ComboBoxColumns
                Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        // Queued at Loaded priority so the row's cells have been generated when
                        // both cleanups run. Before then GetCellContent can return null, and both
                        // helpers skip such cells. The lambda captures e.Row and row from this
                        // event.
                        CleanupComboBoxCells(e.Row, row);
                        CleanupCellStyles(e.Row, row);
                    }),
                    System.Windows.Threading.DispatcherPriority.Loaded
                );

                // Mostrar los detalles de la fila al cargar si aún no hay selección
                if (dgReview.SelectedItem == null && dgReview.Items.Count > 0)
                {
                    // While nothing is selected, each row that loads overwrites the details panel,
                    // so the panel describes the last row the grid generated.
                    UpdateRowDetails(row);
                }
            }
        }

        /// <summary>
        /// Limpia celdas ComboBox "fantasma" donde el contenido se queda visible
        /// después de un cambio de registro.
        /// </summary>
        private void CleanupComboBoxCells(DataGridRow? row, ProcessedDataRow dataRow)
        {
            // Only DataGridComboBoxColumn cells whose displayed element is a ComboBox are touched.
            // The selection is cleared first. Then the list entry whose ToString equals the row's
            // current value is re-selected; if no entry matches, the box stays empty until
            // UpdateTarget reloads SelectedItem from the bound row. UpdateLayout then makes the
            // new state drawn at once.
            if (row == null || dataRow == null) return;

            // Revisar cada columna para detectar ComboBox cells
            for (int colIndex = 0; colIndex < dgReview.Columns.Count; colIndex++)
            {
                DataGridColumn column = dgReview.Columns[colIndex];
                if (column is DataGridComboBoxColumn)
                {
                    // Obtener la celda visual renderizada
                    var cellContent = column.GetCellContent(row);
                    if (cellContent is ComboBox combo)
                    {
                        // Obtener el nombre de la columna desde el header
                        string columnName = column.Header?.ToString() ?? string.Empty;
                        if (!string.IsNullOrEmpty(columnName))
                        {
                            // Forzar un refresh del SelectedItem
                            var currentValue = dataRow[columnName];

                            // Desasociar y re-asociar para forzar actualización visual
                            var eventHandler = combo.GetType().GetEvent("SelectionChanged")?.GetRaiseMethod();

                            // Limpiar selección primero
                            combo.SelectedItem = null;
                            combo.SelectedIndex = -1;
                            combo.SelectedValue = null;

                            // Re-asignar el valor correcto si existe
                            if (currentValue != null)
                            {
                                var valueString = currentValue.ToString() ?? string.Empty;
                                if (!string.IsNullOrEmpty(valueString) && combo.ItemsSource != null)
                                {
                                    // Buscar el item en los ItemsSource
                                    foreach (var item in combo.ItemsSource)
                                    {
                                        if (item != null && item.ToString() == valueString)
                                        {
                                            combo.SelectedItem = item;
                                            break;
                                        }
                                    }
                                }
                            }

                            // Forzar update del binding
                            var binding = combo.GetBindingExpression(Selector.SelectedItemProperty);
                            if (binding != null)
                            {
                                binding.UpdateTarget();
                            }

                            // Forzar redraw
                            combo.UpdateLayout();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Limpia estilos visuales residuales de celdas (bordes rojos)
        /// después de cambios de registro.
        /// </summary>
        private void CleanupCellStyles(DataGridRow? row, ProcessedDataRow dataRow)
        {
            // Each cell's border, thickness and tooltip are reset before any mark is applied. This
            // way a cell whose manual-review mark was removed loses the red border from an earlier
            // pass. Marked cells are found by comparing header text with GetManualReviewColumns;
            // they get a 3-pixel red border and the stored reason as their tooltip.
            if (row == null || dataRow == null) return;

            var manualReviewColumns = dataRow.HasManualReview
                ? dataRow.GetManualReviewColumns().ToList()
                : new List<string>();

            for (int colIndex = 0; colIndex < dgReview.Columns.Count; colIndex++)
            {
                DataGridColumn column = dgReview.Columns[colIndex];
                var cellContent = column.GetCellContent(row) as FrameworkElement;
                if (cellContent != null)
                {
                    // When the content's logical parent is not a DataGridCell, that column is
                    // skipped for this row.
                    var cell = cellContent.Parent as DataGridCell;
                    if (cell != null)
                    {
                        string columnName = column.Header?.ToString() ?? string.Empty;

                        // Siempre limpiar primero
                        cell.ClearValue(Control.BorderBrushProperty);
                        cell.ClearValue(Control.BorderThicknessProperty);
                        cell.ClearValue(FrameworkElement.ToolTipProperty);

                        // Aplicar estilo si es revisión manual
                        if (manualReviewColumns.Contains(columnName))
                        {
                            cell.BorderBrush = System.Windows.Media.Brushes.Red;
                            cell.BorderThickness = new Thickness(3);
                            cell.ToolTip = dataRow.GetManualReviewReason(columnName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fires on both mouse and keyboard moves. The Delete button, the column buttons and the
        /// details panel all derive from the current cell and selection, so they stay in step with
        /// it.
        /// </summary>
        private void DgReview_SelectedCellsChanged(object? sender, SelectedCellsChangedEventArgs e)
        {
            UpdateDeleteRowButtonState();
            UpdateColumnActionButtonsState();

            var selectedRow = GetSelectedRowFromGrid();
            if (selectedRow != null)
            {
                UpdateRowDetails(selectedRow);
            }
            else
            {
                txtRowDetails.Text = "No hay fila seleccionada.";
            }
        }

        /// <summary>
        /// Returns null when there is no current cell, no selected cell and no current item. That
        /// disables Delete and makes the apply-to-column handler show its hint instead of acting.
        /// </summary>
        private ProcessedDataRow? GetSelectedRowFromGrid()
        {
            // Prioridad: fila de la celda actual (más confiable al navegar con flechas)
            if (dgReview.CurrentCell.Item is ProcessedDataRow currentCellRow)
            {
                return currentCellRow;
            }

            // Luego selección explícita de celdas
            if (dgReview.SelectedCells.Count > 0)
            {
                if (dgReview.SelectedCells[0].Item is ProcessedDataRow selectedCellRow)
                {
                    return selectedCellRow;
                }
            }

            // Finalmente fila actual
            if (dgReview.CurrentItem is ProcessedDataRow currentRow)
            {
                return currentRow;
            }

            return null;
        }

        private void UpdateDeleteRowButtonState()
        {
            if (btnDeleteRow != null)
            {
                btnDeleteRow.IsEnabled = GetSelectedRowFromGrid() != null;
            }
        }

        /// <summary>
        /// Returns the header text of the chosen column, which equals a rule's ColumnName. It
        /// returns null when nothing is selected, when the header is blank, or for the two fixed
        /// columns. A rule column named exactly "#" or "Hoja" would also be refused.
        /// </summary>
        private string? GetSelectedDataColumnName()
        {
            DataGridColumn? selectedColumn = null;

            // Prioridad 1: celda actual (la que se está editando)
            if (dgReview.CurrentCell.Column != null && dgReview.CurrentCell.Item != null)
            {
                selectedColumn = dgReview.CurrentCell.Column;
            }
            // Prioridad 2: celda seleccionada explícitamente
            else if (dgReview.SelectedCells.Count > 0)
            {
                selectedColumn = dgReview.SelectedCells[0].Column;
            }
            // Prioridad 3: columna actual del DataGrid
            else if (dgReview.CurrentColumn != null)
            {
                selectedColumn = dgReview.CurrentColumn;
            }

            var columnName = selectedColumn?.Header?.ToString();

            if (string.IsNullOrWhiteSpace(columnName))
                return null;

            // Evitar columnas técnicas
            if (columnName == "#" || columnName == "Hoja")
                return null;

            return columnName;
        }

        /// <summary>
        /// The clear-column and validate-CUITs buttons share one condition: a data column is
        /// selected. Validate-CUITs therefore accepts any rule column, and the digit check decides
        /// cell by cell.
        /// </summary>
        private void UpdateColumnActionButtonsState()
        {
            bool canActOnColumn = GetSelectedDataColumnName() != null;

            if (btnClearColumn != null)
            {
                btnClearColumn.IsEnabled = canActOnColumn;
            }

            if (btnValidateCuits != null)
            {
                btnValidateCuits.IsEnabled = canActOnColumn;
            }
        }

        /// <summary>
        /// Builds the details text in three parts. Errors and warnings are listed only when the row
        /// has any, followed by every column's value. A value that differs from GetOriginalValue
        /// shows both forms, for example "Importe: '1.500' → '1500'"; an unchanged value is shown
        /// once.
        /// </summary>
        private void UpdateRowDetails(ProcessedDataRow? row)
        {
            if (row == null)
            {
                txtRowDetails.Text = "No hay fila seleccionada.";
                return;
            }

            var details = new System.Text.StringBuilder();
            details.AppendLine($"Fila #{row.RowNumber} del archivo de origen");
            details.AppendLine();

            if (row.HasErrors)
            {
                details.AppendLine("❌ ERRORES:");
                foreach (var colName in row.GetColumnNames())
                {
                    var error = row.GetError(colName);
                    if (!string.IsNullOrEmpty(error))
                    {
                        details.AppendLine($"  • {colName}: {error}");
                    }
                }
                details.AppendLine();
            }

            if (row.HasWarnings)
            {
                details.AppendLine("⚠ ADVERTENCIAS:");
                foreach (var colName in row.GetColumnNames())
                {
                    var warning = row.GetWarning(colName);
                    if (!string.IsNullOrEmpty(warning))
                    {
                        details.AppendLine($"  • {colName}: {warning}");
                    }
                }
                details.AppendLine();
            }

            details.AppendLine("📝 VALORES:");
            foreach (var colName in row.GetColumnNames())
            {
                var originalValue = row.GetOriginalValue(colName);
                var currentValue = row[colName] ?? string.Empty;

                if (originalValue != currentValue)
                {
                    details.AppendLine($"  • {colName}: '{originalValue}' → '{currentValue}'");
                }
                else
                {
                    details.AppendLine($"  • {colName}: '{currentValue}'");
                }
            }

            txtRowDetails.Text = details.ToString();
        }

        // =====================================================================
        // MANEJO DE EVENTOS DE EDICIÓN
        // =====================================================================

        private void DgReview_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        {
            // No hacer nada al iniciar edición
        }

        /// <summary>
        /// Acts only on committed edits. The new text is read from the editing control (a TextBox
        /// for text columns, a ComboBox for drop-downs) and validated under the column's rule. When
        /// no rule matches the header, or the drop-down has nothing selected, the cell's error and
        /// warning are simply cleared. Columns whose header is not a string are ignored.
        /// </summary>
        private void DgReview_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            // Solo acto de edición confirmada, no cancelada
            if (e.EditAction == DataGridEditAction.Commit)
            {
                // Obtener la fila chequeando casting primero
                var item = e.Row.Item;
                var row = item as ProcessedDataRow;

                if (row != null)
                {
                    var header = e.Column.Header;
                    var columnName = header as string;

                    // Verificar que el nombre de columna sea válido
                    if (columnName != null)
                    {
                        // Obtener el valor editado
                        string? editedValue = null;

                        if (e.EditingElement is TextBox textBox)
                        {
                            editedValue = textBox.Text;
                        }
                        else if (e.EditingElement is ComboBox comboBox)
                        {
                            editedValue = comboBox.SelectedItem?.ToString();
                        }

                        // Buscar la regla para esa columna
                        var rule = _reviewData.Rules.FirstOrDefault(r => r.ColumnName == columnName);

                        if (rule != null && editedValue != null)
                        {
                            ValidateCellValue(row, rule, editedValue);
                            _hasUnsavedChanges = true;
                        }
                        else
                        {
                            row.ClearError(columnName);
                            row.ClearWarning(columnName);
                            _hasUnsavedChanges = true;
                        }

                        // Actualizar estadísticas y detalles después de un pequeño delay
                        Dispatcher.InvokeAsync(() =>
                        {
                            // Queued at Background priority so the statistics and details panel
                            // refresh after the grid has finished committing the edit, rather than
                            // from inside the edit-ending event.
                            UpdateStatistics();
                            UpdateRowDetails(row);
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    }
                }
            }
        }

        private void BtnDeleteRow_Click(object? sender, RoutedEventArgs e)
        {
            var selectedRow = GetSelectedRowFromGrid();
            if (selectedRow == null)
            {
                UpdateDeleteRowButtonState();
                return;
            }

            var confirmation = ModernDialog.ShowQuestionYesNoCancel(
                "¿Está seguro de borrar la fila #" + selectedRow.RowNumber + "?\n\n" +
                "• Sí: borrar fila\n" +
                "• No/Cancelar: no hacer nada",
                "Confirmar borrado",
                this);

            if (confirmation != DialogResultType.Yes)
                return;

            // _displayedRows is a separate copy of the result's rows, so the row is removed from
            // both to keep the two lists in step.
            _displayedRows.Remove(selectedRow);
            _reviewData.Rows.Remove(selectedRow);
            _hasUnsavedChanges = true;

            UpdateStatistics();

            if (_collectionView != null)
            {
                _collectionView.Refresh();
            }

            // The selection is cleared so the deleted row is no longer current. The details panel
            // and button states are then reset to match.
            dgReview.SelectedCells.Clear();
            dgReview.SelectedItem = null;

            txtRowDetails.Text = "No hay fila seleccionada.";
            UpdateDeleteRowButtonState();
            UpdateColumnActionButtonsState();
        }

        /// <summary>
        /// Empties the chosen column in every row, including rows hidden by the current filters,
        /// and removes that column's error and warning. If the column has a rule, the empty string
        /// is validated on each row with the source file's decimal separator, so a rule that
        /// rejects empty values puts its error back on every row. Manual-review marks are left
        /// untouched.
        /// </summary>
        private void BtnClearColumn_Click(object? sender, RoutedEventArgs e)
        {
            var columnName = GetSelectedDataColumnName();

            if (string.IsNullOrWhiteSpace(columnName))
            {
                ModernDialog.ShowInformation(
                    "Por favor, seleccione una celda de la columna que desea limpiar.",
                    "Limpiar columna",
                    this);
                return;
            }

            var confirmation = ModernDialog.ShowQuestion(
                $"Se vaciarán todas las celdas de la columna '{columnName}'.\n\n¿Desea continuar?",
                "Confirmar limpieza de columna",
                this);

            if (!confirmation)
                return;

            var rule = _reviewData.Rules.FirstOrDefault(r => r.ColumnName == columnName);

            foreach (var row in _displayedRows)
            {
                row[columnName] = string.Empty;
                row.ClearWarning(columnName);
                row.ClearError(columnName);

                if (rule != null)
                {
                    // The normalized value is discarded because the cell stays empty whatever the
                    // rule returns.
                    var (isValid, errorMessage, _) = rule.Validate(string.Empty, _reviewData.SourceFile.DecimalSeparator);
                    if (!isValid)
                    {
                        row.SetError(columnName, errorMessage);
                    }
                }
            }

            _hasUnsavedChanges = true;
            UpdateStatistics();
            // Items.Refresh re-creates the grid rows, so DgReview_LoadingRow recalculates their
            // header icons and cell borders.
            dgReview.Items.Refresh();

            var selectedRow = GetSelectedRowFromGrid();
            if (selectedRow != null)
            {
                UpdateRowDetails(selectedRow);
            }
        }

        /// <summary>
        /// Checks the chosen column in every row, hidden rows included, with IsValidArcaCuit. An
        /// invalid or empty cell gets a manual-review mark quoting the raw value; a valid cell
        /// loses only a mark carrying the CUIT prefix. Errors and warnings are not changed. Each
        /// row adds one to the total and to exactly one of the two counters, so revisadas always
        /// equals válidos plus inválidos.
        /// </summary>
        private void BtnValidateCuits_Click(object? sender, RoutedEventArgs e)
        {
            var columnName = GetSelectedDataColumnName();

            if (string.IsNullOrWhiteSpace(columnName))
            {
                ModernDialog.ShowInformation(
                    "Por favor, seleccione una celda de la columna que desea validar.",
                    "Validar CUITs",
                    this);
                return;
            }

            var confirmation = ModernDialog.ShowQuestion(
                $"Se validarán todos los valores de la columna '{columnName}' con el algoritmo oficial de CUIT de ARCA.\n\n¿Desea continuar?",
                "Confirmar validación de CUITs",
                this);

            if (!confirmation)
                return;

            int totalRevisadas = 0;
            int cuitValidos = 0;
            int cuitInvalidos = 0;

            foreach (var row in _displayedRows)
            {
                totalRevisadas++;
                string rawValue = row[columnName] ?? string.Empty;

                if (IsValidArcaCuit(rawValue))
                {
                    cuitValidos++;

                    // Si quedó marcado y ahora es válido, limpiar SOLO la marca de CUIT de esta validación
                    string? currentMarkReason = row.GetManualReviewReason(columnName);
                    if (!string.IsNullOrWhiteSpace(currentMarkReason) &&
                        currentMarkReason.StartsWith(CuitManualReviewPrefix, StringComparison.Ordinal))
                    {
                        row.ClearManualReview(columnName);
                    }
                }
                else
                {
                    cuitInvalidos++;
                    // This literal starts with the same text as CuitManualReviewPrefix, and the
                    // clearing test above depends on that match.
                    row.SetManualReview(columnName, $"CUIT inválido (validación ARCA): '{rawValue}'");
                }
            }

            _hasUnsavedChanges = true;
            dgReview.Items.Refresh();

            var selectedRow = GetSelectedRowFromGrid();
            if (selectedRow != null)
            {
                UpdateRowDetails(selectedRow);
            }

            ModernDialog.ShowInformation(
                $"Columna validada: {columnName}\n" +
                $"Total celdas revisadas: {totalRevisadas}\n" +
                $"CUIT válidos: {cuitValidos}\n" +
                $"CUIT inválidos: {cuitInvalidos}",
                "Resultado validación de CUITs",
                this);
        }

        /// <summary>
        /// Keeps only the digits, so separators such as hyphens or spaces are ignored, and requires
        /// exactly 11 of them. The first ten digits are multiplied by the weights in pesos and
        /// summed. The expected last digit is 11 minus the sum mod 11, with 11 mapped to 0 and 10
        /// mapped to 9. For "11111111113" the weighted sum is 41, 41 mod 11 is 8, and 11 − 8 = 3,
        /// which matches the last digit, so it passes; "11111111111" fails.
        /// </summary>
        private static bool IsValidArcaCuit(string? value)
        {
            string digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());

            if (digits.Length != 11)
                return false;

            int[] pesos = { 5, 4, 3, 2, 7, 6, 5, 4, 3, 2 };
            int suma = 0;

            for (int i = 0; i < 10; i++)
            {
                suma += (digits[i] - '0') * pesos[i];
            }

            // resto lies between 0 and 10, so digitoVerificador starts between 1 and 11 before the
            // two remaps bring it back to a single digit.
            int resto = suma % 11;
            int digitoVerificador = 11 - resto;

            if (digitoVerificador == 11)
                digitoVerificador = 0;
            else if (digitoVerificador == 10)
                digitoVerificador = 9;

            int verificadorIngresado = digits[10] - '0';

            return digitoVerificador == verificadorIngresado;
        }

        private void BtnRefreshValidation_Click(object? sender, RoutedEventArgs e)
        {
            // Revalidar todos los datos según las reglas actuales. Every row is included, also
            // rows hidden by the filters; manual-review marks are left as they are.
            foreach (var row in _displayedRows)
            {
                foreach (var rule in _reviewData.Rules)
                {
                    // Each rule's current cell value goes through ValidateCellValue, so normalized
                    // values are written back and warnings are regenerated. A null cell is
                    // validated as an empty string.
                    ValidateCellValue(row, rule, row[rule.ColumnName] ?? string.Empty);
                }
            }

            _hasUnsavedChanges = true;
            UpdateStatistics();
            dgReview.Items.Refresh();

            var selectedRow = GetSelectedRowFromGrid();
            if (selectedRow != null)
            {
                UpdateRowDetails(selectedRow);
            }

            ModernDialog.ShowInformation($"Datos revalidados con las reglas actuales.\nFilas con errores: {_reviewData.ErrorRows}", "Revalidar", this);
        }

        /// <summary>
        /// Needs both a selected row and a data column. The selected cell's value becomes the
        /// source and must not be blank. ApplyToColumnDialog receives the total row count, hidden
        /// rows included. Only a confirmed dialog whose option is not Cancel goes on to
        /// ApplyValueToColumn.
        /// </summary>
        private void BtnApplyToColumn_Click(object? sender, RoutedEventArgs e)
        {
            // Obtener la fila seleccionada y su valor al inicio
            var selectedRow = GetSelectedRowFromGrid();
            var columnName = GetSelectedDataColumnName();

            if (selectedRow == null || string.IsNullOrWhiteSpace(columnName))
            {
                ModernDialog.ShowInformation("Por favor, seleccione una celda primero.\n\nHaga clic en una celda del grid para seleccionarla.", "Aplicar a Columna", this);
                return;
            }

            var sourceValue = selectedRow[columnName];
            if (string.IsNullOrWhiteSpace(sourceValue))
            {
                ModernDialog.ShowInformation("La celda seleccionada no tiene valor para copiar.", "Aplicar a Columna", this);
                return;
            }

            var dialog = new ApplyToColumnDialog(columnName, sourceValue, _displayedRows.Count);
            dialog.Owner = this;

            if (dialog.ShowDialog() != true)
                return;

            var option = dialog.SelectedOption;
            if (option == ApplyToColumnOption.Cancel)
                return;

            ApplyValueToColumn(columnName, sourceValue, option);

            _hasUnsavedChanges = true;
            UpdateStatistics();
            dgReview.Items.Refresh();
            ModernDialog.ShowSuccess($"Valor aplicado correctamente a la columna '{columnName}'.", "Completado", this);
        }

        /// <summary>
        /// Overwrite targets every row; KeepExisting targets only rows whose cell is null, empty or
        /// whitespace; any other option targets none. Targets are written through
        /// ValidateCellValue, so the value is normalized and marked exactly as a manual edit would
        /// be. A rejected value replaces each targeted row's marks with the rule's error. A column
        /// without a rule is left unchanged.
        /// </summary>
        private void ApplyValueToColumn(string columnName, string sourceValue, ApplyToColumnOption option)
        {
            var rule = _reviewData.Rules.FirstOrDefault(r => r.ColumnName == columnName);
            if (rule == null)
                return;

            foreach (var row in _displayedRows)
            {
                var existingValue = row[columnName];
                bool shouldApply = false;

                switch (option)
                {
                    case ApplyToColumnOption.Overwrite:
                        shouldApply = true;
                        break;
                    case ApplyToColumnOption.KeepExisting:
                        shouldApply = string.IsNullOrWhiteSpace(existingValue);
                        break;
                }

                if (!shouldApply)
                    continue;

                ValidateCellValue(row, rule, sourceValue);
            }
        }

        /// <summary>
        /// Replaces the cell's error and warning with what the rule reports for sourceValue. An invalid
        /// value leaves the cell's current value in place.
        /// </summary>
        private void ValidateCellValue(ProcessedDataRow row, ValidationRule rule, string sourceValue)
        {
            var columnName = rule.ColumnName;

            // The old error and warning are removed first so the result reflects only this
            // validation. Manual-review marks are not touched.
            row.ClearError(columnName);
            row.ClearWarning(columnName);

            var (isValid, errorMessage, normalizedValue) = rule.Validate(sourceValue, _reviewData.SourceFile.DecimalSeparator);

            if (!isValid)
            {
                row.SetError(columnName, errorMessage);
                return;
            }

            // Drop-down entries in "code: label" form are stored whole and get a warning naming
            // the code that export will write, as returned by ValidationRule.ExtractValueCode.
            // This branch is checked before the normalized comparison, so a normalized value from
            // Validate is not applied to such entries.
            if (rule.AllowedValues != null && rule.AllowedValues.Any() && sourceValue.Contains(": "))
            {
                row[columnName] = sourceValue;
                string valueCode = ValidationRule.ExtractValueCode(sourceValue);
                row.SetWarning(columnName, $"Se exportará el código '{valueCode}' de '{sourceValue}'");
            }
            else if (sourceValue != normalizedValue)
            {
                // Reached when Validate returned different text from the input. For example, if a
                // rule turned "5,0" into "5.0", the cell becomes "5.0" and the warning reads Valor
                // transformado de '5,0' a '5.0'.
                string warning = $"Valor transformado de '{sourceValue}' a '{normalizedValue}'";
                row.SetWarning(columnName, warning);
                row[columnName] = normalizedValue;
            }
            else
            {
                row[columnName] = sourceValue;
            }
        }

        /// <summary>
        /// Removes the error from every column of every row, hidden rows included. Warnings and
        /// manual-review marks stay.
        /// </summary>
        private void BtnClearAllErrors_Click(object? sender, RoutedEventArgs e)
        {
            if (ModernDialog.ShowQuestion("¿Está seguro de que desea limpiar todos los errores?\nEsto puede generar un archivo con datos inválidos.", "Confirmar", this))
            {
                foreach (var row in _displayedRows)
                {
                    foreach (var colName in row.GetColumnNames())
                    {
                        row.ClearError(colName);
                    }
                }
                _hasUnsavedChanges = true;
                UpdateStatistics();
                ModernDialog.ShowSuccess("Errores limpiados.", "Completado", this);
            }
        }

        /// <summary>
        /// CommitEdit comes first because a collection view cannot be refreshed while an item is
        /// being edited; WPF throws InvalidOperationException in that case.
        /// </summary>
        private void ChkShowOnlyErrors_Changed(object? sender, RoutedEventArgs e)
        {
            if (_collectionView != null)
            {
                // Confirmar cualquier edición en curso
                dgReview.CommitEdit(DataGridEditingUnit.Cell, true);
                _collectionView.Refresh();
            }
        }

        private void ChkShowOnlyWarnings_Changed(object? sender, RoutedEventArgs e)
        {
            if (_collectionView != null)
            {
                // Confirmar cualquier edición en curso
                dgReview.CommitEdit(DataGridEditingUnit.Cell, true);
                _collectionView.Refresh();
            }
        }

        /// <summary>
        /// Same commit-then-refresh order as the checkbox filters. FilterRows reads the new search
        /// text on each refresh.
        /// </summary>
        private void TxtSearch_TextChanged(object? sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_collectionView != null)
            {
                // Confirmar cualquier edición en curso
                dgReview.CommitEdit(DataGridEditingUnit.Cell, true);
                _collectionView.Refresh();
            }
        }

        /// <summary>
        /// Warns when ErrorRows is above zero but lets the user continue. Each exported row holds
        /// only the rule columns, in rule order, taken from _displayedRows. Filtered-out rows are
        /// exported too, and any sorting in the view is not applied. Drop-down columns are reduced
        /// to their code with ValidationRule.ExtractValueCode, and the allowed-value lists go to
        /// WriteExcelFile alongside the rows.
        /// </summary>
        private void BtnExportToExcel_Click(object? sender, RoutedEventArgs e)
        {
            if (_reviewData.ErrorRows > 0)
            {
                // Hay errores, preguntar si desea continuar
                var result = ModernDialog.ShowQuestion($"Hay {_reviewData.ErrorRows} filas con errores.\n¿Desea generar el archivo de todos modos?", "Advertencia", this);
                if (!result)
                return;
            }

            // The suggested name carries the current local time to the second, so repeated exports
            // do not propose the same file name.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Archivos Excel (*.xlsx)|*.xlsx",
                Title = "Guardar Archivo Excel Procesado",
                FileName = $"Procesado_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // Exportar como Excel directamente
                    var rows = new List<Dictionary<string, string>>();

                    foreach (var row in _displayedRows)
                    {
                        var dataRow = new Dictionary<string, string>();
                        foreach (var colName in _reviewData.Rules.Select(r => r.ColumnName))
                        {
                            var cellValue = row[colName] ?? string.Empty;

                            var colValidationRule = _reviewData.Rules.FirstOrDefault(r => r.ColumnName == colName);
                            if (colValidationRule != null && colValidationRule.AllowedValues != null && colValidationRule.AllowedValues.Any())
                            {
                                cellValue = ValidationRule.ExtractValueCode(cellValue);
                            }

                            dataRow[colName] = cellValue;
                        }
                        rows.Add(dataRow);
                    }

                    var columnNames = _reviewData.Rules.Select(r => r.ColumnName).ToList();

                    var allowedValues = new Dictionary<string, List<string>>();
                    foreach (var rule in _reviewData.Rules)
                    {
                        if (rule.AllowedValues != null && rule.AllowedValues.Any())
                        {
                            allowedValues[rule.ColumnName] = rule.AllowedValues;
                        }
                    }

                    var exportRows = rows;

                    // En modo demo, limitar las filas exportadas y agregar una fila de aviso
                    if (LicValStatus.LicenceStatus != "Licencia Activa")
                    {
                        // Demo mode applies whenever LicValStatus.LicenceStatus is any text other
                        // than "Licencia Activa". With 50 rows, the file gets the first 20 plus a
                        // footer row that is empty except for DemoExportFooter in the first rule
                        // column.
                        exportRows = exportRows.Take(DemoExportMaxRows).ToList();

                        if (columnNames.Any())
                        {
                            var footerRow = columnNames.ToDictionary(c => c, c => string.Empty);
                            footerRow[columnNames[0]] = DemoExportFooter;
                            exportRows.Add(footerRow);
                        }
                    }

                    _excelService.WriteExcelFile(dialog.FileName, columnNames, exportRows, allowedValues);

                    // Reset only after WriteExcelFile returns. If it throws, the catch shows the
                    // message and the window stays open with the flag unchanged.
                    _hasUnsavedChanges = false;
                    ModernDialog.ShowSuccess($"Archivo Excel generado exitosamente:\n{dialog.FileName}", "Éxito", this);
                    // Marcar DialogResult ANTES de Close() para evitar doble diálogo en Window_Closing
                    DialogResult = true;
                    Close();
                }
                catch (Exception ex)
                {
                    ModernDialog.ShowError($"Error al generar el archivo Excel:\n{ex.Message}", "Error", this);
                }
            }
        }

        private void BtnCancel_Click(object? sender, RoutedEventArgs e)
        {
            // Closing without a DialogResult makes ShowDialog return false, and Window_Closing still
            // offers to save pending changes, once.
            Close();
        }

        /// <summary>
        /// Writes all rows, without the Excel row cap, to a uniquely named .xlsx in the temp
        /// folder, with drop-down columns already reduced to codes. It then opens ExportWindow on
        /// that file and passes the demo flag. The temp file is deleted once ExportWindow closes,
        /// whatever its result, and a failed delete is ignored. This path does not change
        /// _hasUnsavedChanges.
        /// </summary>
        private void BtnExportToCSV_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                var columnNames = _reviewData.Rules.Select(r => r.ColumnName).ToList();
                
                if (!columnNames.Any())
                {
                    ModernDialog.ShowWarning("No hay columnas para exportar.", "Advertencia", this);
                    return;
                }

                var tempFilePath = Path.Combine(Path.GetTempPath(), $"RALSALIA_Temp_{Guid.NewGuid()}.xlsx");
                var rows = new List<Dictionary<string, string>>();
                var allowedValues = new Dictionary<string, List<string>>();

                foreach (var rule in _reviewData.Rules)
                {
                    if (rule.AllowedValues != null && rule.AllowedValues.Any())
                    {
                        allowedValues[rule.ColumnName] = rule.AllowedValues.ToList();
                    }
                }

                foreach (var row in _displayedRows)
                {
                    var dataRow = new Dictionary<string, string>();
                    foreach (var colName in columnNames)
                    {
                        var cellValue = row[colName] ?? string.Empty;

                        var rule = _reviewData.Rules.FirstOrDefault(r => r.ColumnName == colName);
                        if (rule != null && rule.AllowedValues != null && rule.AllowedValues.Any())
                        {
                            cellValue = ValidationRule.ExtractValueCode(cellValue);
                        }

                        dataRow[colName] = cellValue;
                    }
                    rows.Add(dataRow);
                }

                _excelService.WriteExcelFile(tempFilePath, columnNames, rows, allowedValues);

                bool isDemo = LicValStatus.LicenceStatus != "Licencia Activa";

                var exportWindow = new ExportWindow(tempFilePath, columnNames, _reviewData.Rules, isDemo) { Owner = this };
                bool? exportResult = exportWindow.ShowDialog();

                try
                {
                    if (File.Exists(tempFilePath))
                        File.Delete(tempFilePath);
                }
                catch { }

                if (exportResult == true)
                {
                    ModernDialog.ShowSuccess("Datos exportados exitosamente a CSV/TXT.", "Éxito", this);
                }
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError($"Error al exportar a CSV/TXT:\n{ex.Message}", "Error", this);
            }
        }

        /// <summary>
        /// Copies the grid collection back into _reviewData.Rows first, because
        /// ConvertToSessionState reads _reviewData while edits were made on _displayedRows. Only
        /// the file-name part of the chosen path goes to SaveSession, which reports failure through
        /// its out message. _hasUnsavedChanges is cleared only on success, and Window_Closing
        /// checks it right after calling this handler.
        /// </summary>
        private void BtnSaveSession_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                _reviewData.Rows.Clear();
                _reviewData.Rows.AddRange(_displayedRows);

                var sessionData = _sessionService.ConvertToSessionState(_reviewData);

                var suggestedName = _sessionService.GenerateSuggestedFileName(Path.GetFileName(_reviewData.SourceFile.FilePath));

                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Archivos de Sesión (*.json)|*.json",
                    Title = "Guardar Sesión de Revisión",
                    FileName = suggestedName,
                    InitialDirectory = _sessionService.GetSessionsDirectory()
                };

                if (dialog.ShowDialog() == true)
                {
                    var selectedFileName = Path.GetFileName(dialog.FileName);
                    string result;

                    if (_sessionService.SaveSession(sessionData, selectedFileName, out result))
                    {
                        _hasUnsavedChanges = false;
                        ModernDialog.ShowSuccess($"Sesión guardada exitosamente:\n{dialog.FileName}", "Sesión Guardada", this);
                    }
                    else
                    {
                        ModernDialog.ShowError($"Error al guardar sesión:\n{result}", "Error", this);
                    }
                }
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError($"Error al guardar sesión:\n{ex.Message}", "Error", this);
            }
        }

        /// <summary>
        /// Asks before discarding unsaved changes. When LoadSession returns null, its out message
        /// is shown and the current data stays as it was.
        /// </summary>
        private void BtnLoadSession_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (_hasUnsavedChanges)
                {
                    if (!ModernDialog.ShowQuestion("Hay cambios no guardados en la sesión actual.\n¿Desea continuar? Los cambios se perderán.", "Advertencia", this))
                        return;
                }

                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Archivos de Sesión (*.json)|*.json",
                    Title = "Cargar Sesión de Revisión",
                    InitialDirectory = _sessionService.GetSessionsDirectory()
                };

                if (dialog.ShowDialog() == true)
                {
                    ReviewSessionState sessionData;
                    string result;
                    sessionData = _sessionService.LoadSession(dialog.FileName, out result);

                    if (sessionData != null)
                    {
                        // Convertir la sesión a DataReviewResult
                        _reviewData = _sessionService.ConvertToReviewResult(sessionData);
                        
                        // Limpiar y actualizar la colección de filas
                        _displayedRows.Clear();
                        // The same _displayedRows instance is refilled rather than replaced, so
                        // the default collection view and its FilterRows filter stay attached.
                        // Only the columns are rebuilt, for the loaded rules.
                        foreach (var row in _reviewData.Rows)
                        {
                            _displayedRows.Add(row);
                        }

                        // Reinicializar el grid con las nuevas reglas y datos
                        InitializeDataGrid();
                        UpdateStatistics();
                        // Refrescar la vista de colección al final
                        _collectionView.Refresh();

                        _hasUnsavedChanges = false;
                        // The message shows the statistics stored in the session file, not counts
                        // taken from the loaded rows.
                        ModernDialog.ShowSuccess($"Sesión cargada exitosamente:\n" +
                            $"Archivo origen: {Path.GetFileName(sessionData.SourceFile.FilePath)}\n" +
                            $"Total de filas: {sessionData.Statistics.TotalRows}\n" +
                            $"Filas con errores: {sessionData.Statistics.ErrorRows}", "Sesión Cargada", this);
                    }
                    else
                    {
                        ModernDialog.ShowError($"Error al cargar sesión:\n{result}", "Error", this);
                    }
                }
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError($"Error al cargar sesión:\n{ex.Message}", "Error", this);
            }
        }

        /// <summary>
        /// Recovers the column from the menu's PlacementTarget, which is the header that was
        /// right-clicked. If any link in that chain differs, including a drop-down column (not a
        /// DataGridTextColumn), the click does nothing. The header test is repeated, and the split
        /// runs only after confirmation.
        /// </summary>
        private void MenuSepararDomicilio_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem menuItem && menuItem.Parent is ContextMenu contextMenu && contextMenu.PlacementTarget is DataGridColumnHeader columnHeader && columnHeader.Column is DataGridTextColumn column)
                {
                    var columnHeaderText = column.Header?.ToString() ?? string.Empty;
                    
                    if (!EsColumnaDomicilioSeparable(columnHeaderText))
                    {
                        ModernDialog.ShowInformation($"La columna '{columnHeaderText}' no parece ser una columna de domicilio.\n\n" +
                            "Esta función está diseñada para columnas llamadas 'calle', 'domicilio', 'dirección', etc.",
                            "Columna No Válida", this);
                        return;
                    }

                    var confirmation = ModernDialog.ShowQuestion($"Se intentará separar el contenido de la columna '{columnHeaderText}' en los siguientes componentes (si existen en las reglas):\n\n" +
                        "• Calle\n" +
                        "• Número / Número de puerta\n" +
                        "• Piso\n" +
                        "• Departamento\n" +
                        "• Localidad\n\n" +
                        "Los datos originales se sobrescribirán con los componentes extraídos.\n\n" +
                        "¿Desea continuar?",
                        "Confirmar Separación de Domicilio", this);
                    
                    if (confirmation)
                    {
                        SepararDomicilioEnDetalles(columnHeaderText);
                    }
                }
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError($"Error al procesar separación de domicilio:\n{ex.Message}", "Error", this);
            }
        }

        /// <summary>
        /// Matches only when the whole trimmed, lower-cased header equals one of the six keywords.
        /// "Domicilio" and " CALLE " qualify; "Domicilio fiscal" does not.
        /// </summary>
        private bool EsColumnaDomicilioSeparable(string columnName)
        {
            if (string.IsNullOrWhiteSpace(columnName))
                return false;

            var nombreLower = columnName.ToLower().Trim();
            var keywords = new[] { "calle", "domicilio", "direccion", "dirección", "street", "address" };
            
            return keywords.Any(n => nombreLower == n);
        }

        /// <summary>
        /// Works in two phases. First it maps component keys to rule columns; then it parses each
        /// non-blank origin cell and writes the components into the mapped columns. The origin
        /// column itself is the street target, so its full address text is replaced whenever the
        /// parser returns a street.
        /// </summary>
        private void SepararDomicilioEnDetalles(string columnNameOrigen)
        {
            try
            {
                int totalProcesadas = 0;
                int exitosasConfianzaAlta = 0;  // >= 70%
                int exitosasConfianzaMedia = 0; // 40-69% y revisión manual
                int exitosasConfianzaBaja = 0;  // < 40%
                var columnDestinoMapping = new Dictionary<string, string>();

                // Buscar también columnas destino basándose en reglas existentes
                // Aunque el usuario no las haya configurado explícitamente, la función sepración las busca
                int originColumnRuleIndex = -1;
                // The origin is found case-insensitively among the rules, and its position anchors
                // the adjacency rule below.
                for (int i = 0; i < _reviewData.Rules.Count; i++)
                {
                    if (_reviewData.Rules[i].ColumnName.Equals(columnNameOrigen, StringComparison.OrdinalIgnoreCase))
                    {
                        originColumnRuleIndex = i;
                        break;
                    }
                }

                // Buscar columnas en TODAS las reglas, con prioridad: contigua al origen, luego por nombre
                for (int i = 0; i < _reviewData.Rules.Count; i++)
                {
                    // Each key is filled by the first rule that qualifies, and a rule fills at
                    // most one key. With rules Nombre, Domicilio, Altura, Piso, Localidad and
                    // origin Domicilio, the result is calle→Domicilio, numero→Altura (the next
                    // column), piso→Piso and localidad→Localidad. With rules Domicilio, Telefono,
                    // Numero, numero goes to Telefono because it is adjacent, and Numero then
                    // matches no key.
                    var rule = _reviewData.Rules[i];
                    var ruleColName = rule.ColumnName.ToLower().Trim();

                    // La columna origen recibe la calle
                    if (i == originColumnRuleIndex)
                    {
                        columnDestinoMapping["calle"] = rule.ColumnName;
                        continue;
                    }

                    // PRIORIDAD 1 (ABSOLUTA): Columna inmediatamente DESPUÉS de origen = NÚMERO
                    // Ejemplo: "Domicilio" en posición 5 → "Numero" debe estar en posición 6
                    // Esta columna CONTIGUO SIEMPRE es "numero", sin importar su nombre actual
                    if (i == originColumnRuleIndex + 1)
                    {
                        // Esta columna contigua AL HOME debe ser "numero", período.
                        // No importa si se llama "Altura", "X", "Letra del alfabeto", lo que sea.
                        if (!columnDestinoMapping.ContainsKey("numero"))
                        {
                            columnDestinoMapping["numero"] = rule.ColumnName;
                        }
                        // NUNCA permitir que columnas contiguas se asignen a otros tipos
                        // (esto previene que "Letra del alfabeto" vaya a "departamento")
                        continue;  // Saltar el resto de asignaciones para esta columna
                    }

                    // PRIORIDAD 2: Si "numero" aún no fue asignada, buscar SOLO en columnas conocidas de tipo numérico
                    // Esto previene que "Letra del alfabeto" se mapee como "numero"
                    if (!columnDestinoMapping.ContainsKey("numero"))
                    {
                        // Solo nombres que claramente significan "número"
                        if (ruleColName == "numero" || ruleColName == "número" || 
                            ruleColName == "nro" || ruleColName == "nro." ||
                            ruleColName == "numero puerta" || ruleColName == "número puerta" ||
                            ruleColName == "numero de puerta" || ruleColName == "número de puerta" ||
                            ruleColName == "altura" || ruleColName == "number")
                        {
                            // Solo aceptar si NO es una palabra conocida de otro tipo
                            if (!ruleColName.Contains("tarjeta") && !ruleColName.Contains("telefono") && 
                                !ruleColName.Contains("teléfono") && !ruleColName.Contains("documento"))
                            {
                                columnDestinoMapping["numero"] = rule.ColumnName;
                                continue;
                            }
                        }
                    }

                    // PRIORIDAD 3: Buscar piso, departamento, localidad por coincidencia de NOMBRE
                    // (estos SÍ pueden estar al costado si se llaman correctamente)
                    if (!columnDestinoMapping.ContainsKey("piso"))
                    {
                        // Piso, departamento, localidad, provincia and código postal are matched
                        // only by exact lower-cased name against the fixed spellings listed.
                        if (ruleColName == "piso" || ruleColName == "floor")
                        {
                            columnDestinoMapping["piso"] = rule.ColumnName;
                            continue;
                        }
                    }

                    if (!columnDestinoMapping.ContainsKey("departamento"))
                    {
                        if (ruleColName == "departamento" || ruleColName == "depto" || 
                            ruleColName == "dpto" || ruleColName == "dto" ||
                            ruleColName == "dpto." || ruleColName == "dto." ||
                            ruleColName == "apt" || ruleColName == "apartment")
                        {
                            // Doble chequeo: no permitir palabras de otro contexto
                            if (!ruleColName.Contains("provincia") && !ruleColName.Contains("estado"))
                            {
                                columnDestinoMapping["departamento"] = rule.ColumnName;
                                continue;
                            }
                        }
                    }

                    if (!columnDestinoMapping.ContainsKey("localidad"))
                    {
                        if (ruleColName == "localidad" || ruleColName == "city" || ruleColName == "ciudad")
                        {
                            columnDestinoMapping["localidad"] = rule.ColumnName;
                            continue;
                        }
                    }

                    if (!columnDestinoMapping.ContainsKey("provincia"))
                    {
                        if (ruleColName == "provincia" || ruleColName == "province" || 
                            ruleColName == "state" || ruleColName == "estado")
                        {
                            columnDestinoMapping["provincia"] = rule.ColumnName;
                            continue;
                        }
                    }

                    if (!columnDestinoMapping.ContainsKey("codigopostal"))
                    {
                        if (ruleColName == "codigo postal" || ruleColName == "código postal" || 
                            ruleColName == "codigopostal" || ruleColName == "códigopostal" ||
                            ruleColName == "cp" || ruleColName == "zip" ||
                            ruleColName == "postal code")
                        {
                            // No permitir palabras de otro contexto
                            if (!ruleColName.Contains("pais") && !ruleColName.Contains("país"))
                            {
                                columnDestinoMapping["codigopostal"] = rule.ColumnName;
                            }
                        }
                    }
                }

                if (columnDestinoMapping.Count == 0)
                {
                    ModernDialog.ShowWarning("No se encontraron columnas de destino válidas para los componentes de domicilio.\n\n" +
                        "Asegúrese de que las reglas incluyen columnas como:\n" +
                        "• calle, número, piso, departamento, localidad, etc.",
                        "Sin Columnas de Destino", this);
                    return;
                }

                int cantidadRevisionManual = 0;
                // Row numbers collected here come from RowNumber, the row's number in the source
                // file, not its position in the grid.
                var filasConRevisionManual = new List<int>();

                // Every row is visited, hidden rows included. Blank origin cells count towards
                // totalProcesadas but fall into no confidence bucket. With 10 rows of which 2 are
                // blank, the summary shows 10 processed and buckets that add up to 8.
                foreach (var row in _displayedRows)
                {
                    totalProcesadas++;
                    var rawValue = row[columnNameOrigen] ?? string.Empty;
                    
                    if (!string.IsNullOrWhiteSpace(rawValue))
                    {
                        // Parsear el domicilio en sus componentes
                        var components = _addressParsingService.ParseAddress(rawValue);
                        // Components are written only when non-empty, so a target cell keeps its
                        // current value when the parser found nothing for it.
                        int confidence = _addressParsingService.CalcularConfianza(components);

                        // Asignar componentes a las columnas destino
                        if (columnDestinoMapping.ContainsKey("calle") && !string.IsNullOrEmpty(components.Calle))
                            row[columnDestinoMapping["calle"]] = components.Calle;

                        if (columnDestinoMapping.ContainsKey("numero") && !string.IsNullOrEmpty(components.Numero))
                            row[columnDestinoMapping["numero"]] = components.Numero;

                        if (columnDestinoMapping.ContainsKey("piso") && !string.IsNullOrEmpty(components.Piso))
                            row[columnDestinoMapping["piso"]] = components.Piso;

                        if (columnDestinoMapping.ContainsKey("departamento") && !string.IsNullOrEmpty(components.Departamento))
                            row[columnDestinoMapping["departamento"]] = components.Departamento;

                        if (columnDestinoMapping.ContainsKey("localidad") && !string.IsNullOrEmpty(components.Localidad))
                            row[columnDestinoMapping["localidad"]] = components.Localidad;

                        if (columnDestinoMapping.ContainsKey("provincia") && !string.IsNullOrEmpty(components.Provincia))
                            row[columnDestinoMapping["provincia"]] = components.Provincia;

                        if (columnDestinoMapping.ContainsKey("codigopostal") && !string.IsNullOrEmpty(components.CodigoPostal))
                            row[columnDestinoMapping["codigopostal"]] = components.CodigoPostal;

                        // =====================================================================
                        // CLASIFICAR RESULTADO Y APLICAR EL SISTEMA DE CONFIANZA
                        // =====================================================================
                        if (components.RequiereRevisionManual)
                        {
                            // Caso 1: Ambigüedad (ej: "2 28 de septiembre") - REVISIÓN MANUAL
                            cantidadRevisionManual++;
                            // A manual-review result wins over any confidence score and is counted
                            // in the partial bucket. It marks the street and number target cells
                            // with the parser's reason. The origin cell, which is also the street
                            // target, gets both that mark and a warning.
                            filasConRevisionManual.Add(row.RowNumber);
                            
                            // Marcar celdas destino con revisión manual
                            if (columnDestinoMapping.ContainsKey("calle"))
                                row.SetManualReview(columnDestinoMapping["calle"], components.RazonRevisionManual);
                            
                            if (columnDestinoMapping.ContainsKey("numero"))
                                row.SetManualReview(columnDestinoMapping["numero"], components.RazonRevisionManual);
                            
                            // Marcar la celda ORIGEN con advertencia (la primera celda roja)
                            row.SetWarning(columnNameOrigen, $"⚠ REVISIÓN MANUAL: {components.RazonRevisionManual}");
                            exitosasConfianzaMedia++;
                        }
                        else if (confidence >= 70)
                        {
                            // Caso 2: Éxito con alta confianza - sin advertencias
                            exitosasConfianzaAlta++;
                            // A confidence of 70 or more clears any warning on the origin cell,
                            // including one left by an earlier split of this column.
                            row.ClearWarning(columnNameOrigen);
                        }
                        else if (confidence >= 40)
                        {
                            // Caso 3: Éxito con confianza media - advertencia informativa
                            exitosasConfianzaMedia++;
                            // For example, a confidence of 55 lands here, while 39 falls through
                            // to the low-confidence branch.
                            row.SetWarning(columnNameOrigen, $"Separación parcial (confianza: {confidence}%). Verificar manualmente.");
                        }
                        else
                        {
                            // Caso 4: Éxito con baja confianza - advertencia crítica
                            exitosasConfianzaBaja++;
                            row.SetWarning(columnNameOrigen, $"No se pudo separar automáticamente (confianza: {confidence}%). Revisar manualmente.");
                        }
                    }
                }

                _hasUnsavedChanges = true;
                // Refreshing the view makes the grid regenerate its rows, so the filters, row
                // icons and red borders reflect the new marks.
                _collectionView.Refresh();
                UpdateStatistics();

                // Construir mensaje de resultado
                var filasIndicador = string.Empty;
                // The block listing affected rows is built only when some row needs manual review.
                // The two dialogs differ only in being shown as a warning or as a success.
                if (cantidadRevisionManual > 0)
                {
                    filasIndicador = $"\n\n⚠\uFE0F ATENCIÓN: {cantidadRevisionManual} fila(s) requieren REVISIÓN MANUAL\n" +
                        $"debido a ambigüedad en calles numeradas.\n" +
                        $"Estas celdas están marcadas con advertencia y deben\n" +
                        $"ser verificadas manualmente.\n\n" +
                        $"Filas afectadas: {string.Join(", ", filasConRevisionManual)}";
                }

                if (cantidadRevisionManual > 0)
                {
                    ModernDialog.ShowWarning($"Separación de domicilios completada:\n\n" +
                        $"• Total procesadas: {totalProcesadas}\n" +
                        $"• Exitosas (≥70% confianza): {exitosasConfianzaAlta}\n" +
                        $"• Parciales (40-69% confianza): {exitosasConfianzaMedia}\n" +
                        $"• Fallidas (<40% confianza): {exitosasConfianzaBaja}\n\n" +
                        $"Columnas de destino utilizadas: {columnDestinoMapping.Count}\n" +
                        $"• {string.Join(", ", columnDestinoMapping.Keys)}\n" +
                        $"{filasIndicador}\n\n" +
                        $"Revise las filas con advertencias para verificar la separación.",
                        "Separación Completada", this);
                }
                else
                {
                    ModernDialog.ShowSuccess($"Separación de domicilios completada:\n\n" +
                        $"• Total procesadas: {totalProcesadas}\n" +
                        $"• Exitosas (≥70% confianza): {exitosasConfianzaAlta}\n" +
                        $"• Parciales (40-69% confianza): {exitosasConfianzaMedia}\n" +
                        $"• Fallidas (<40% confianza): {exitosasConfianzaBaja}\n\n" +
                        $"Columnas de destino utilizadas: {columnDestinoMapping.Count}\n" +
                        $"• {string.Join(", ", columnDestinoMapping.Keys)}\n" +
                        $"{filasIndicador}\n\n" +
                        $"Revise las filas con advertencias para verificar la separación.",
                        "Separación Completada", this);
                }
            }
            catch (Exception ex)
            {
                // An exception ends the whole run; rows processed before it keep the values
                // already written to them.
                ModernDialog.ShowError($"Error durante la separación de domicilios:\n{ex.Message}", "Error", this);
            }
        }
    }
}
