/*
 * Main window of a WPF tool that loads an Excel workbook, lets the user pick sheets and their row
 * ranges, define validation rules and map source columns to rule columns, then validates each
 * selected sheet in the background and opens the merged result in a review window. On load it
 * checks the license state, then asks an updater whether a newer build exists. The handlers share
 * state through fields: _sourceFileInfo is created by the file load, updated by the sheet dialog
 * and filled with columns by the column load. _validationRules drives _columnMappings, which backs
 * the mapping grid. Processing needs a loaded source, at least one rule and an output path.
 */
using Actualizador;
using RALSALIA.Models;
using RALSALIA.Services;
using RALSALIA.Views;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using UtilidadesCripto;
using UtilidadesLicVal;
using UtilidadesModernDialog;
using ValidationRule = RALSALIA.Models.ValidationRule;

namespace RALSALIA
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Services are created once in InitializeServices from the constructor, which is why later
        /// handlers dereference them with the null-forgiving operator.
        /// </summary>
        private ExcelService? _excelService;
        private DataProcessingService? _dataProcessingService;
        private LoggingService? _loggingService;
        private SessionService? _sessionService;

        /// <summary>
        /// Null until a workbook loads. Later the sheet dialog sets its sheet and row settings and
        /// LoadSourceColumnsAsync fills its Columns.
        /// </summary>
        private ExcelFileInfo? _sourceFileInfo;
        /// <summary>
        /// Replaced as a whole when the rules editor is accepted. Each rule becomes one row of the
        /// mapping grid.
        /// </summary>
        private List<ValidationRule>? _validationRules;
        /// <summary>
        /// Bound to dgMappings. It is rebuilt from the rules by UpdateMappings or replaced by the
        /// auto-mapping result.
        /// </summary>
        private List<ColumnMapping>? _columnMappings;
        /// <summary>
        /// The last accepted sheet configurations. They are passed into the sheet dialog each time
        /// it opens and replaced by its result.
        /// </summary>
        private List<SheetSelectionConfig> _sheetSelections = new();
        /// <summary>
        /// Set to false when the review window reports a save and to true when it closes without
        /// one.
        /// </summary>
        private bool _hasProcessedData;

        //Licencia
        public string _isLicenseActive = "prueba";

        #region Constructor y Inicialización

        public MainWindow()
        {
            // Must run before anything touches the named XAML controls used throughout this class.
            InitializeComponent();
            InitializeServices();
            // Starting with empty lists lets UpdateMappings and BtnClearMapping iterate them
            // without null checks.
            _validationRules = new List<ValidationRule>();
            _columnMappings = new List<ColumnMapping>();

            // License and update checks wait for Loaded so their dialogs can use the shown window
            // as owner.
            this.Loaded += MainWindow_Loaded;
        }

        private void InitializeServices()
        {
            _excelService = new ExcelService();
            _dataProcessingService = new DataProcessingService();
            // "Logs" is a relative folder name passed to the logging service.
            _loggingService = new LoggingService("Logs");
            _sessionService = new SessionService();
        }

        /// <summary>
        /// Runs in two phases: a license check whose result decides whether the app keeps running,
        /// then an update check against a remote JSON descriptor.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The branches below match prefixes "prueba" and "noverifica" and the exact values
                // "kgaste", "finprueba" and "activo". Any other value shows an error and requests
                // shutdown.
                string estadoLicencia = LicVal.VerificoActivacion("SOFTWARE\\QUARORIO\\RALSALIA");

                if(estadoLicencia.StartsWith("prueba"))
                {
                    // "prueba" is six characters long, so Substring(6) is the day count. For
                    // example, "prueba07" parses to 7 and is shown as "7". A non-numeric rest
                    // makes Int32.Parse throw, which lands in the catch below and shuts down.
                    string dias = Int32.Parse(estadoLicencia.Substring(6)).ToString();
                    ModernDialog.ShowInformation($"Licencia de prueba activa. Quedan {dias} días", "Licencia de Prueba", this);
                    _loggingService.LogInfo($"Licencia de prueba activa. Quedan {dias} días");
                    // This status text is read back later by the About dialog.
                    LicValStatus.LicenceStatus = $"Licencia de Prueba ({dias} días restantes)";
                }
                else if(estadoLicencia.StartsWith("noverifica"))
                {
                    ModernDialog.ShowWarning("Se requiere conexión a internet para verificar el sistema. Verifique su conexión e intente nuevamente.", "Licencia", this);
                    _loggingService.LogWarning("Venció verificación periódica.");
                    Application.Current.Shutdown();                   
                }
                else if(estadoLicencia == "kgaste")
                {
                    ModernDialog.ShowInformation("El sistema no puede continuar.", "Licencia", this);
                    _loggingService.LogInfo("Sistema adulterado.");
                    Application.Current.Shutdown();
                }
                else if (estadoLicencia == "finprueba")
                {
                    ModernDialog.ShowInformation("Período de prueba concluído. Debe activar su licencia para continuar.", "Licencia", this);
                    _loggingService.LogInfo("Período de prueba concluído.");
                    LicValStatus.LicenceStatus = $"Licencia de Prueba (Vencida)"; 
                    _isLicenseActive = "finprueba";
                    // An expired trial keeps the window open but disables source, output, rules
                    // and process buttons and the load-session menu item. The license menu stays
                    // reachable for activation.
                    btnBrowseSource.IsEnabled = false;
                    btnBrowseOutput.IsEnabled = false;
                    btnRules.IsEnabled = false;                   
                    btnProcess.IsEnabled = false;
                    // FindName returns null when no element has that name, hence the check before
                    // disabling it.
                    MenuItem menuCargSes = (MenuItem)this.FindName("mnuCargarSesion");
                    if (menuCargSes != null)
                    {
                        menuCargSes.IsEnabled = false;
                    }
                }
                else if (estadoLicencia == "activo")
                {
                    _isLicenseActive = "activo";
                    _loggingService.LogInfo("Licencia verificada correctamente.");
                    LicValStatus.LicenceStatus = $"Licencia Activa";
                }
                else
                {
                    ModernDialog.ShowError("Error al verificar la licencia.", "Error", this);
                    _loggingService.LogWarning($"Estado de licencia no reconocido: '{estadoLicencia}'");
                    Application.Current.Shutdown();
                }
                
            }
            
            catch (Exception ex)
            {
                // Any exception from the check, including a failed day-count parse, reports the
                // message, logs it and requests shutdown.
                ModernDialog.ShowError("Error al verificar la licencia.", "Error", this, ex.Message);
                _loggingService.LogError(ex);
                Application.Current.Shutdown();
            }
            //Actualizador
            string urlBase = "https://quarorio.example/" + Assembly.GetEntryAssembly().GetName().Name + "/";
            // The descriptor name is appended to a base address built from the entry assembly's
            // name, so each product looks up its own update file.
            string urlJson = "update.json";
            string urlVersion = urlBase + urlJson;
            // The current version comes from the informational version attribute and may be null
            // if the attribute is absent.
            string? versionActual = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Downloads are staged in a fixed subfolder of the user's temp directory.
            string carpetaTemporal = Path.Combine(Path.GetTempPath(), "RALSALIA_Update");

            var updater = new Updater(urlVersion, versionActual, carpetaTemporal);

            try
            {
                (string nuevaVersion, string urlDescarga) = await updater.CheckForUpdateAsync();
               
                //usamos el resultado de CheckForUpdateAsync y si es "nohayupdates" o "errorupdate" significa que no hay nada nuevo y usamos la versión actual    
                if (nuevaVersion == "nohayupdates")
                {
                    // "nohayupdates" and "errorupdate" are sentinel values in the first tuple
                    // element. Any other value is treated as the new version number, paired with
                    // its download URL.
                    ModernDialog.ShowInformation($"La aplicación está actualizada. Versión actual: {versionActual}", "Actualización", this);

                }
                else if (nuevaVersion == "errorupdate")
                {
                    ModernDialog.ShowInformation("No se pudo verificar actualizaciones (sin conexión o servidor no disponible).", "Actualización", this);
                }
                else
                {
                    bool actualizar = ModernDialog.ShowQuestion(
                        $"Nueva versión disponible: {nuevaVersion}. ¿Desea instalarla ahora?", "Actualización", this);
                    if (actualizar)
                    {
                        ModernDialog.ShowInformation(
                            "Se descargará e instalará la actualización.\nLa aplicación se cerrará automáticamente.\nLuego de actualizar, reinicie la aplicación.", "Actualización", this);
                        // Awaited before Shutdown so the download and install step finishes before
                        // the app closes.
                        await updater.ApplyUpdateAsync(urlDescarga);
                        Application.Current.Shutdown();
                    }
                    else
                    {
                        ModernDialog.ShowInformation("La aplicación continuará sin actualizar.", "Actualización", this);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in checking or applying an update only show a warning. The application
                // keeps running.
                ModernDialog.ShowWarning($"No se pudo verificar actualizaciones (sin conexión o servidor no disponible).\n{ex.Message}", "Actualización", this);
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Filters for .xlsx and .xls. On accept it shows the path and starts loading.
        /// </summary>
        private void BtnBrowseSource_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Archivos Excel|*.xlsx;*.xls",
                Title = "Seleccionar Archivo de Origen"
            };

            if (dialog.ShowDialog() == true)
            {
                txtSourceFile.Text = dialog.FileName;
                // LoadSourceFileAsync is async void, so this handler returns before the workbook
                // has been read.
                LoadSourceFileAsync(dialog.FileName);
            }
        }

        /// <summary>
        /// Reads workbook metadata off the UI thread, sets up the sheet controls, asks for a sheet
        /// selection, then starts the column load. It stops early when there are no sheets or the
        /// sheet dialog is not accepted.
        /// </summary>
        private async void LoadSourceFileAsync(string filePath)
        {
            var progressWindow = new ProgressWindow(
                "Cargando Archivo",
                "Leyendo información del archivo Excel...",
                false);
            // Indeterminate because LoadExcelFile reports no progress.
            progressWindow.SetIndeterminate(true);

            try
            {
                progressWindow.Owner = this;
                progressWindow.Show();

                await Task.Run(() =>
                {
                    // The assignment happens on a worker thread. The await resumes on the UI
                    // thread before _sourceFileInfo is read below.
                    _sourceFileInfo = _excelService!.LoadExcelFile(filePath);
                });

              

                progressWindow.SafeClose();

                // Covers both a null result and a workbook with zero sheets.
                if (_sourceFileInfo == null || !_sourceFileInfo.SheetNames.Any())
                {
                    ModernDialog.ShowWarning("El archivo no contiene hojas disponibles.", "Archivo de origen", this);
                    return;
                }

                // With exactly one sheet the change-selection button is hidden, since there is
                // nothing else to pick.
                ConfigureSheetSelectorUI(_sourceFileInfo.SheetNames.Count == 1);

                var selectionAccepted = OpenSheetSelectionDialog();
                if (!selectionAccepted)
                {
                    return;
                }

                // Also async void. The two log lines below run before the columns have finished
                // loading.
                LoadSourceColumnsAsync();

                LogMessage($"Archivo de origen cargado: {Path.GetFileName(filePath)}");
                _loggingService?.LogInfo($"Archivo de origen cargado: {filePath}");
            }
            catch (Exception ex)
            {
                progressWindow.SafeClose();
                ModernDialog.ShowError("Error al cargar archivo de origen.", "Error", this, ex.Message);
                _loggingService?.LogError(ex);
            }


        }

        private void ConfigureSheetSelectorUI(bool singleSheet)
        {
            // The sheet label is always shown. Only the change button depends on the sheet count.
            txtSingleSheet.Visibility = Visibility.Visible;
            btnChangeSheetSelection.Visibility = singleSheet ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Returns true only when the dialog is accepted and at least one sheet is checked.
        /// Accepting with none checked still stores the dialog's configurations before returning
        /// false.
        /// </summary>
        private bool OpenSheetSelectionDialog()
        {
            if (_sourceFileInfo == null)
            {
                return false;
            }

            var dialog = new Views.SheetSelectionWindow(
                _sourceFileInfo.SheetNames,
                _sheetSelections,
                chkIgnoreRowsWithoutData.IsChecked == true);
            dialog.Owner = this;

            if (dialog.ShowDialog() != true)
            {
                return false;
            }

            // The file info gets its own list via ToList, while the field keeps the dialog's list.
            // The configuration objects themselves are shared.
            _sheetSelections = dialog.SelectedConfigurations;
            _sourceFileInfo.SheetConfigurations = _sheetSelections.ToList();
            _sourceFileInfo.IgnoreRowsWithoutData = dialog.IgnoreRowsWithoutData;
            // Keeps the main window checkbox in step with the choice made in the dialog.
            chkIgnoreRowsWithoutData.IsChecked = _sourceFileInfo.IgnoreRowsWithoutData;

            var selectedSheetNames = _sheetSelections
                .Where(s => s.IsSelected)
                .Select(s => s.SheetName)
                .ToList();

            if (!selectedSheetNames.Any())
            {
                ModernDialog.ShowWarning("Debe seleccionar al menos una hoja.", "Selección de hojas", this);
                return false;
            }

            // Shows all checked sheets joined by ", ". For example, sheets A and C give "A, C".
            txtSingleSheet.Text = string.Join(", ", selectedSheetNames);

            // First cannot throw here because the check above guarantees at least one checked
            // entry.
            var firstSelected = _sheetSelections.First(s => s.IsSelected);
            // Only the first checked sheet's header and row settings go into _sourceFileInfo. That
            // sheet's header row is the one LoadSourceColumnsAsync reads.
            ApplySheetConfiguration(firstSelected);

            return true;
        }

        private void ApplySheetConfiguration(SheetSelectionConfig cfg)
        {
            if (_sourceFileInfo == null)
            {
                return;
            }

            _sourceFileInfo.SelectedSheet = cfg.SheetName;
            _sourceFileInfo.HeaderRow = cfg.HeaderRow;
            _sourceFileInfo.FirstDataRow = cfg.FirstDataRow;
            _sourceFileInfo.LastDataRow = cfg.LastDataRow;
            // A blank or whitespace separator falls back to a comma.
            _sourceFileInfo.DecimalSeparator = string.IsNullOrWhiteSpace(cfg.DecimalSeparator) ? "," : cfg.DecimalSeparator;

            // With a single configuration the label is just that sheet's name. Otherwise it lists
            // every checked sheet.
            if (_sheetSelections.Count == 1)
            {
                txtSingleSheet.Text = cfg.SheetName;
                return;
            }

            // Mostrar todas las hojas seleccionadas con checkbox marcado
            var selectedNames = _sheetSelections
                .Where(s => s.IsSelected)
                .Select(s => s.SheetName)
                .ToList();

            txtSingleSheet.Text = string.Join(", ", selectedNames);
        }

        /// <summary>
        /// Ignored until a workbook with more than one sheet is loaded. An accepted selection
        /// reloads the columns for the new first checked sheet.
        /// </summary>
        private void BtnChangeSheetSelection_Click(object sender, RoutedEventArgs e)
        {
            if (_sourceFileInfo == null || _sourceFileInfo.SheetNames.Count <= 1)
            {
                return;
            }

            var opened = OpenSheetSelectionDialog();
            if (opened)
            {
                LoadSourceColumnsAsync();
            }
        }

        /// <summary>
        /// Reads the header row of the selected sheet on a worker thread, then refreshes the grid's
        /// source-column choices.
        /// </summary>
        private async void LoadSourceColumnsAsync()
        {
            if (_sourceFileInfo == null)
            {
                return;
            }

            var progressWindow = new ProgressWindow(
                "Cargando Columnas",
                "Leyendo columnas de la hoja seleccionada...",
                false);
            progressWindow.SetIndeterminate(true);

            try
            {
                progressWindow.Owner = this;
                progressWindow.Show();

                // The header row and checkbox state are read here on the UI thread. WPF controls
                // cannot be touched from the Task.Run worker.
                var targetHeaderRow = _sourceFileInfo!.HeaderRow;
                _sourceFileInfo.IgnoreRowsWithoutData = chkIgnoreRowsWithoutData.IsChecked == true;

                await Task.Run(() =>
                {
                    _sourceFileInfo.Columns = _excelService!.LoadColumns(
                        _sourceFileInfo.FilePath,
                        _sourceFileInfo.SelectedSheet,
                        targetHeaderRow);
                });

                progressWindow.SafeClose();
                // Runs after the await, so Columns already holds the new header names.
                UpdateMappingComboBox();
                LogMessage($"Columnas cargadas: {_sourceFileInfo.Columns.Count}");

            }
            catch (Exception ex)
            {
                progressWindow.SafeClose();
                ModernDialog.ShowError("Error al cargar columnas.", "Error", this, ex.Message);
            }
        }

        /// <summary>
        /// The editor receives the current rule list. On accept the rules are replaced and the
        /// mappings rebuilt, which clears any source columns chosen earlier.
        /// </summary>
        private void BtnCreateRules_Click(object sender, RoutedEventArgs e)
        {
            var rulesWindow = new RulesEditorWindow(_validationRules);
            rulesWindow.Owner = this;

            if (rulesWindow.ShowDialog() == true)
            {
                _validationRules = rulesWindow.ValidationRules;

                // Si se cargó/guardó un archivo, actualizar la ruta mostrada
                if (!string.IsNullOrEmpty(rulesWindow.LoadedRulesFilePath))
                {
                    // Only updated when the editor loaded or saved a rules file. Otherwise the
                    // previous path text stays.
                    txtRulesFile.Text = rulesWindow.LoadedRulesFilePath;
                }

                UpdateMappings();
                LogMessage($"Reglas configuradas: {_validationRules.Count} columnas");
            }
        }

        /// <summary>
        /// Builds one mapping per rule: the rule's column name is the destination and the source
        /// starts empty for the user or auto-map to fill.
        /// </summary>
        private void UpdateMappings()
        {
            _columnMappings.Clear();

            foreach (var rule in _validationRules)
            {
                _columnMappings.Add(new ColumnMapping
                {
                    DestinationColumn = rule.ColumnName,
                    ValidationRule = rule,
                    SourceColumn = string.Empty
                });
            }

            // Resetting to null first makes the DataGrid re-read the same List instance, which
            // raises no change notifications of its own.
            dgMappings.ItemsSource = null;
            dgMappings.ItemsSource = _columnMappings;

            UpdateMappingComboBox();
        }

        private void UpdateMappingComboBox()
        {
            // Does nothing until columns are loaded, so rules defined before a source file leave
            // the choices unset until the column load calls this again.
            if (_sourceFileInfo == null || _sourceFileInfo.Columns.Count == 0)
                return;

            // Actualizar las columnas disponibles en la columna de origen
            if (dgMappings.Columns[1] is DataGridComboBoxColumn comboBoxColumn)
            {
                // The leading empty entry lets a mapping be left unassigned. For example, columns
                // Fecha and Importe yield "", Fecha, Importe.
                var sourceColumns = new List<string> { string.Empty };
                sourceColumns.AddRange(_sourceFileInfo.Columns);
                comboBoxColumn.ItemsSource = sourceColumns;
            }
        }

        /// <summary>
        /// Requires loaded columns and at least one rule. The service's mapping list then replaces
        /// the current one.
        /// </summary>
        private void BtnAutoMap_Click(object sender, RoutedEventArgs e)
        {
            if (_sourceFileInfo == null || !_sourceFileInfo.Columns.Any())
            {
                ModernDialog.ShowWarning("Primero debe cargar un archivo de origen.", "Advertencia", this);
                return;
            }

            if (_validationRules == null || !_validationRules.Any())
            {
                ModernDialog.ShowWarning("Primero debe definir las reglas de validación.", "Advertencia", this);
                return;
            }
            _columnMappings = _dataProcessingService!.AutoMapColumns(
                _sourceFileInfo.Columns, _validationRules);

            dgMappings.ItemsSource = null;
            dgMappings.ItemsSource = _columnMappings;

            // Counts only mappings whose source column ended up non-empty.
            int mappedCount = _columnMappings.Count(m => !string.IsNullOrEmpty(m.SourceColumn));

            LogMessage($"Mapeo automático completado: {mappedCount} columnas mapeadas");
        }

        /// <summary>
        /// Keeps every mapping row and its rule, blanking only the source column.
        /// </summary>
        private void BtnClearMapping_Click(object sender, RoutedEventArgs e)
        {
            foreach (var mapping in _columnMappings)
            {
                mapping.SourceColumn = string.Empty;
            }

            dgMappings.ItemsSource = null;
            dgMappings.ItemsSource = _columnMappings;

            LogMessage("Mapeo limpiado");
        }

        private void BtnBrowseOutput_Click(object sender, RoutedEventArgs e)
        {
            // Only .xlsx is offered, with a default file name.
            var dialog = new SaveFileDialog
            {
                Filter = "Archivos Excel|*.xlsx",
                Title = "Guardar Archivo de Salida",
                FileName = "Datos_Procesados.xlsx"
            };

            if (dialog.ShowDialog() == true)
            {
                txtOutputFile.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Checks the preconditions, then runs each selected sheet one after another through
        /// ProcessDataForReview. It merges the results, logs a summary, asks for confirmation on a
        /// volume warning and opens the review window.
        /// </summary>
        private async void BtnProcess_Click(object sender, RoutedEventArgs e)
        {
            if (_sourceFileInfo == null)
            {
                ModernDialog.ShowWarning("Debe seleccionar un archivo de origen.", "Advertencia", this);
                return;
            }

            if (_validationRules == null || !_validationRules.Any())
            {
                ModernDialog.ShowWarning("Debe definir las reglas de validación.", "Advertencia", this);
                return;
            }

            if (string.IsNullOrWhiteSpace(txtOutputFile.Text))
            {
                ModernDialog.ShowWarning("Debe especificar un archivo de salida.", "Advertencia", this);
                return;
            }

            // Controls are re-enabled in the finally block, so every exit path restores them,
            // including the early return after a volume warning.
            SetControlsEnabled(false);
            progressBar.Value = 0;
            txtLog.Clear();

            var progressWindow = new ProgressWindow(
                "Procesando Datos",
                "Leyendo y validando datos del archivo Excel...",
                false);

            try
            {
                LogMessage($"Iniciando procesamiento para revisión...");
                _loggingService?.LogInfo("Iniciando procesamiento de datos para revisión");

                // Obtener configuración
                _sourceFileInfo.IgnoreRowsWithoutData = chkIgnoreRowsWithoutData.IsChecked == true;

                // The output workbook is described with headers on row 1 and data from row 2.
                var targetFileInfo = new ExcelFileInfo
                {
                    FilePath = txtOutputFile.Text,
                    HeaderRow = 1,
                    FirstDataRow = 2
                };

                var progress = new Progress<int>(value =>
                {
                    progressBar.Value = value;
                    progressWindow.UpdateProgress(value, GetProgressMessage(value));
                });

                // Mostrar ventana de progreso
                progressWindow.Owner = this;
                progressWindow.Show();

                var selectedSheets = _sheetSelections
                    .Where(s => s.IsSelected)
                    .ToList();

                // When no sheet is checked, for example because the selection list is empty, one
                // configuration is built from the settings already in _sourceFileInfo.
                if (!selectedSheets.Any())
                {
                    selectedSheets.Add(new SheetSelectionConfig
                    {
                        SheetName = _sourceFileInfo.SelectedSheet,
                        IsSelected = true,
                        HeaderRow = _sourceFileInfo.HeaderRow,
                        FirstDataRow = _sourceFileInfo.FirstDataRow,
                        LastDataRow = _sourceFileInfo.LastDataRow,
                        DecimalSeparator = _sourceFileInfo.DecimalSeparator
                    });
                }

                DataReviewResult reviewResult = null;

                for (int i = 0; i < selectedSheets.Count; i++)
                {
                    var cfg = selectedSheets[i];

                    // Each sheet gets its own file info with its own rows and separator. All
                    // sheets share the column list read from the first checked sheet's header.
                    var sourcePerSheet = new ExcelFileInfo
                    {
                        FilePath = _sourceFileInfo.FilePath,
                        SheetNames = _sourceFileInfo.SheetNames,
                        SelectedSheet = cfg.SheetName,
                        HeaderRow = cfg.HeaderRow,
                        FirstDataRow = cfg.FirstDataRow,
                        LastDataRow = cfg.LastDataRow,
                        DecimalSeparator = cfg.DecimalSeparator,
                        Columns = _sourceFileInfo.Columns
                    };

                    // Copying i matters: a for-loop variable is a single variable, so progress
                    // callbacks posted later would otherwise see a later index.
                    var sheetIndex = i;
                    var progressPerSheet = new Progress<int>(value =>
                    {
                        // Maps per-sheet percent onto the whole run. For example, with 3 sheets,
                        // sheet index 1 at 50% gives (100 + 50) / 3 = 50.
                        var globalValue = (int)(((sheetIndex * 100.0) + value) / selectedSheets.Count);
                        progressBar.Value = globalValue;
                        progressWindow.UpdateProgress(globalValue, $"Procesando hoja {sheetIndex + 1}/{selectedSheets.Count}: {cfg.SheetName}");
                    });

                    var resultado = await Task.Run(() =>
                    {
                        // Límite máximo de filas a importar para aplicación general.
                        return _dataProcessingService!.ProcessDataForReview(
                            sourcePerSheet,
                            _columnMappings,
                            targetFileInfo,
                            progressPerSheet,
                            10000);
                    });

                    // The first sheet's result becomes the accumulator and its messages stay
                    // unprefixed. Later sheets add their rows and their global messages tagged
                    // with the sheet name.
                    if (reviewResult == null)
                    {
                        reviewResult = resultado;
                    }
                    else
                    {
                        reviewResult.Rows.AddRange(resultado.Rows);
                        reviewResult.GlobalErrors.AddRange(resultado.GlobalErrors.Select(r => $"[{cfg.SheetName}] {r}"));
                        reviewResult.GlobalWarnings.AddRange(resultado.GlobalWarnings.Select(w => $"[{cfg.SheetName}] {w}"));
                    }
                }

                if (reviewResult == null)
                {
                    // Reached only if no result was assigned, for example when the service
                    // returned null for the first sheet.
                    throw new InvalidOperationException("No se pudo generar resultado de revisión.");
                }

                // Closed before the summary and any dialogs so it does not cover them.
                progressWindow.SafeClose();

                LogMessage($"\n{new string('=', 50)}");
                LogMessage($"PROCESAMIENTO COMPLETADO");
                LogMessage(new string('=', 50));
                LogMessage($"Total de filas: {reviewResult.TotalRows}");
                LogMessage($"Filas válidas: {reviewResult.ValidRows}");
                LogMessage($"Filas con advertencias: {reviewResult.WarningRows}");
                LogMessage($"Filas con errores: {reviewResult.ErrorRows}");

                if (reviewResult.GlobalErrors.Any())
                {
                    LogMessage($"\nErrores globales ({reviewResult.GlobalErrors.Count}):");
                    foreach (var error in reviewResult.GlobalErrors)
                    {
                        LogMessage($"  - {error}");
                    }
                }

                if (reviewResult.GlobalWarnings.Any())
                {
                    LogMessage($"\nAdvertencias globales ({reviewResult.GlobalWarnings.Count}):");
                    foreach (var warning in reviewResult.GlobalWarnings)
                    {
                        LogMessage($"  - {warning}");
                    }
                }

                _loggingService?.LogInfo($"Procesamiento completado. Total: {reviewResult.TotalRows}, Errores: {reviewResult.ErrorRows}");

                // Verificar si hay advertencia de volumen que requiere confirmación
                var warningVolumen = reviewResult.GlobalWarnings.FirstOrDefault(w => w.Contains("ADVERTENCIA DE VOLUMEN"));
                if (!string.IsNullOrEmpty(warningVolumen))
                {
                    var continuar = ModernDialog.ShowQuestion(
                        $"{warningVolumen}\n\n¿Desea continuar con la revisión de estos datos?\n\nNota: Si experimenta lentitud, presione No y divida el archivo en partes más pequeñas.",
                        "Advertencia de Volumen de Datos", this);

                    if (!continuar)
                    {
                        LogMessage("\n⚠ Revisión cancelada por el usuario debido al volumen de datos.");
                        // Returning inside try still runs finally, so controls come back enabled.
                        return;
                    }
                }

                // Abrir ventana de revisión
                var reviewWindow = new DataReviewWindow(reviewResult);
                reviewWindow.Owner = this;

                // A true result means the review window saved the Excel file. False or null means
                // it closed without saving.
                bool? wasSaved = reviewWindow.ShowDialog();

                if (wasSaved == true)
                {
                    // El archivo fue guardado durante la revisión
                    _hasProcessedData = false;
                    LogMessage("\n✓ Archivo Excel generado exitosamente desde la ventana de revisión.");
                    ModernDialog.ShowSuccess("Archivo Excel generado exitosamente.", "Éxito", this);
                }
                else
                {
                    // La ventana se cerró sin guardar - los datos ya fueron editados
                    _hasProcessedData = true;
                    LogMessage("\n⚠ Generación de Excel cancelada por el usuario.");
                }
            }
            catch (Exception ex)
            {
                progressWindow?.SafeClose();
                LogMessage($"\nERROR: {ex.Message}");
                _loggingService?.LogError(ex);
                ModernDialog.ShowError("Error durante el procesamiento.", "Error", this, ex.Message);
            }
            finally
            {
                SetControlsEnabled(true);
            }
        }

        /// <summary>
        /// Picks a stage message by percent. For example, 25 reads data, 50 validates, 80 generates
        /// and 95 or more finalizes.
        /// </summary>
        private string GetProgressMessage(int percentage)
        {
            if (percentage < 30)
                return "Leyendo datos del archivo Excel...";
            else if (percentage < 70)
                return "Validando y transformando datos...";
            else if (percentage < 95)
                return "Generando archivo de salida...";
            else
                return "Finalizando procesamiento...";
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Reads the company value from the registry through the crypto helper and shows "---" when
        /// the read status is not Ok. The version comes from the entry assembly and the year from
        /// the current date.
        /// </summary>
        private void MenuAbout_Click(object sender, RoutedEventArgs e)
        {
            var regPath = @"SOFTWARE\QUARORIO\RALSALIA";
            string empresa = "";
            var result = CriptoAES.LeerClaveCriptoReg(regPath, "Empresa");
            empresa = result.Estado == CriptoAES.EstadoRegistro.Ok ? result.Valor : "---";
            string mensaje = $"RALSALIA\nProcesa, valida y transforma datos Excel con reglas configurables.\n" +
                            $"Versión:  {Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion}\n© {DateTime.Now.Year} QUARORIO Asistencia Informática Integral\n\n" +
                            $"Registro y licencia:\n{LicValStatus.LicenceStatus}\n{empresa}";
            ModernDialog.ShowInformation(mensaje, "Acerca de RALSALIA", this);
        }

        private void MenuLicense_Click(object sender, RoutedEventArgs e)
        {
            // Opens the license activation window modally over this window.
            Window fActivacion = new UtilidadesLicVal.FormLicVal();
            fActivacion.Owner = this;                  
            fActivacion.ShowDialog();
        }

        private void MenuManual_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute hands the address to the shell, so the system's default browser
            // opens it.
            var urlManual = @"https://quarorio.example/RALSALIA/ManualRALSALIA.html";

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = urlManual,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch(Exception ex)
            {
                ModernDialog.ShowError("Error al abrir el manual.", "Manual de uso", this, ex.Message);
            }
        }

        private void MenuExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Opens the sessions folder. LoadSession returns null and fills errorMessage on failure. A
        /// loaded session is converted to a review result and shown, and that window's result is
        /// not used here.
        /// </summary>
        private void MenuLoadSession_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Filter = "Archivos de Sesión (*.json)|*.json",
                    Title = "Cargar Sesión de Revisión",
                    InitialDirectory = _sessionService!.GetSessionsDirectory()
                };

                if (dialog.ShowDialog() == true)
                {
                    var sessionState = _sessionService!.LoadSession(dialog.FileName, out string errorMessage);

                    if (sessionState != null)
                    {
                        var reviewResult = _sessionService.ConvertToReviewResult(sessionState);
                        var reviewWindow = new DataReviewWindow(reviewResult);
                        reviewWindow.Owner = this;
                        reviewWindow.ShowDialog();
                    }
                    else
                    {
                        ModernDialog.ShowError($"Error al cargar sesión:\n{errorMessage}", "Error", this);
                    }
                }
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError($"Error al cargar sesión:\n{ex.Message}", "Error", this);
            }
        }

        private void BtnViewLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The log opens in whatever program the shell associates with its file type.
                var logFile = _loggingService!.GetLogFilePath();
                if (File.Exists(logFile))
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = logFile,
                        UseShellExecute = true
                    };
                    System.Diagnostics.Process.Start(psi);
                }
                else
                {
                    ModernDialog.ShowInformation("No hay archivo de log disponible.", "Información", this);
                }
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError("Error al abrir el log.", "Error", this, ex.Message);
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Appends a newline-terminated line and scrolls to it. It touches a UI control, so callers
        /// run it on the UI thread.
        /// </summary>
        private void LogMessage(string message)
        {
            txtLog.AppendText(message + "\n");
            txtLog.ScrollToEnd();
        }

        /// <summary>
        /// Toggles five buttons. btnRules and the menus are not part of this set.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            btnBrowseSource.IsEnabled = enabled;
            btnBrowseOutput.IsEnabled = enabled;
            btnProcess.IsEnabled = enabled;
            btnAutoMap.IsEnabled = enabled;
            btnClearMapping.IsEnabled = enabled;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
        }

        #endregion
    }
}
