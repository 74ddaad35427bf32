using ClosedXML.Excel;
using RALSALIA.Models;
using RALSALIA.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;

namespace RALSALIA.Services
{
    /// <summary>
    /// Servicio para operaciones con archivos Excel
    /// </summary>
    public class ExcelService
    {
        /// <summary>
        /// Carga un archivo Excel y retorna información sobre las hojas disponibles
        /// </summary>
        /// <param name="filePath">Ruta del archivo Excel</param>
        /// <returns>Información del archivo Excel</returns>
        /// <exception cref="FileAccessException">Si el archivo está bloqueado o hay problemas de acceso</exception>
        public ExcelFileInfo LoadExcelFile(string filePath)
        {
            try
            {
                var fileInfo = new ExcelFileInfo { FilePath = filePath };
                
                // ClosedXML abre el archivo, pero puede fallar al leer si el archivo está bloqueado
                using var workbook = new XLWorkbook(filePath);
                fileInfo.SheetNames = workbook.Worksheets.Select(ws => ws.Name).ToList();
                
                if (fileInfo.SheetNames.Any())
                {
                    // With no sheets, SelectedSheet is left unset.
                    fileInfo.SelectedSheet = fileInfo.SheetNames.First();
                }
                
                return fileInfo;
            }
            catch (System.IO.IOException ioEx)
            {
                // The lock check comes first so a locked file gets the close-and-retry message.
                // Other I/O errors carry the original message. Any other exception, such as a
                // missing sheet, propagates unchanged.
                if (IsFileLocked(ioEx))
                {
                    var fileName = System.IO.Path.GetFileName(filePath);
                    throw new FileAccessException(
                        $"El archivo '{fileName}' está siendo usado por otro proceso. Por favor, cierre el archivo e intente nuevamente.",
                        filePath,
                        FileAccessType.Read,
                        ioEx);
                }
                throw new FileAccessException(
                    $"Error de entrada/salida al leer el archivo '{System.IO.Path.GetFileName(filePath)}': {ioEx.Message}",
                    filePath,
                    FileAccessType.Read,
                    ioEx);
            }
            catch (UnauthorizedAccessException uaEx)
            {
                throw new FileAccessException(
                    $"No tiene permisos para acceder al archivo '{System.IO.Path.GetFileName(filePath)}'.",
                    filePath,
                    FileAccessType.Read,
                    uaEx);
            }
        }

        /// <summary>
        /// Carga las columnas de una hoja específica
        /// </summary>
        /// <param name="filePath">Ruta del archivo Excel</param>
        /// <param name="sheetName">Nombre de la hoja</param>
        /// <param name="headerRow">Número de fila de encabezados</param>
        /// <returns>Lista de nombres de columnas</returns>
        /// <exception cref="FileAccessException">Si el archivo está bloqueado o hay problemas de acceso</exception>
        public List<string> LoadColumns(string filePath, string sheetName, int headerRow)
        {
            try
            {
            var columns = new List<string>();
            using var workbook = new XLWorkbook(filePath);
            var worksheet = workbook.Worksheet(sheetName);
            
            var headerCells = worksheet.Row(headerRow).CellsUsed();
            foreach (var cell in headerCells)
            {
                var cellValue = cell.GetString().Trim();
                // Blank headers are dropped here, while ReadExcelData keeps every used header
                // cell. So the two lists can differ.
                if (!string.IsNullOrWhiteSpace(cellValue))
                {
                    columns.Add(cellValue);
                }
            }
            
                return columns;
            }
            catch (System.IO.IOException ioEx)
            {
                if (IsFileLocked(ioEx))
                {
                    var fileName = System.IO.Path.GetFileName(filePath);
                    throw new FileAccessException(
                        $"El archivo '{fileName}' está siendo usado por otro proceso. Por favor, cierre el archivo e intente nuevamente.",
                        filePath,
                        FileAccessType.Read,
                        ioEx);
                }
                throw new FileAccessException(
                    $"Error de entrada/salida al leer el archivo '{System.IO.Path.GetFileName(filePath)}': {ioEx.Message}",
                    filePath,
                    FileAccessType.Read,
                    ioEx);
            }
            catch (UnauthorizedAccessException uaEx)
            {
                throw new FileAccessException(
                    $"No tiene permisos para acceder al archivo '{System.IO.Path.GetFileName(filePath)}'.",
                    filePath,
                    FileAccessType.Read,
                    uaEx);
            }
        }

        /// <summary>
        /// Lee los datos del Excel según la configuración
        /// </summary>
        /// <param name="fileInfo">Información del archivo Excel</param>
        /// <returns>Lista de filas con datos</returns>
        /// <exception cref="FileAccessException">Si el archivo está bloqueado o hay problemas de acceso</exception>
        public List<Dictionary<string, object>> ReadExcelData(ExcelFileInfo fileInfo)
        {
            try
            {
            var rows = new List<Dictionary<string, object>>();
            using var workbook = new XLWorkbook(fileInfo.FilePath);
            var worksheet = workbook.Worksheet(fileInfo.SelectedSheet!);
            
            // Obtener encabezados
            var headers = new List<string>();
            var headerColumns = new List<int>();
            foreach (var cell in worksheet.Row(fileInfo.HeaderRow).CellsUsed())
            {
                headers.Add(cell.GetString().Trim());
                headerColumns.Add(cell.Address.ColumnNumber);
            }
            
            // Leer datos
            var lastRow = fileInfo.LastDataRow ?? worksheet.LastRowUsed()?.RowNumber() ?? 0;
            for (int rowNum = fileInfo.FirstDataRow; rowNum <= lastRow; rowNum++)
            {
                var row = worksheet.Row(rowNum);
                
                // Verificar si la fila tiene datos
                bool hasData = row.CellsUsed().Any();
                // When IgnoreRowsWithoutData is false, empty rows still produce a dictionary with
                // one entry per header.
                if (fileInfo.IgnoreRowsWithoutData && !hasData)
                    continue;
                
                var rowData = new Dictionary<string, object>();
                for (int colIndex = 0; colIndex < headers.Count; colIndex++)
                {
                    var cell = row.Cell(headerColumns[colIndex]);
                    // Each header takes the values of its own column. If two headers share a
                    // name, the later column overwrites the earlier key.
                    rowData[headers[colIndex]] = cell.Value;
                }
                
                rows.Add(rowData);
            }
            
                return rows;
            }
            catch (System.IO.IOException ioEx)
            {
                if (IsFileLocked(ioEx))
                {
                    var fileName = System.IO.Path.GetFileName(fileInfo.FilePath);
                    throw new FileAccessException(
                        $"El archivo '{fileName}' está siendo usado por otro proceso. Por favor, cierre el archivo e intente nuevamente.",
                        fileInfo.FilePath,
                        FileAccessType.Read,
                        ioEx);
                }
                throw new FileAccessException(
                    $"Error de entrada/salida al leer el archivo '{System.IO.Path.GetFileName(fileInfo.FilePath)}': {ioEx.Message}",
                    fileInfo.FilePath,
                    FileAccessType.Read,
                    ioEx);
            }
            catch (UnauthorizedAccessException uaEx)
            {
                throw new FileAccessException(
                    $"No tiene permisos para acceder al archivo '{System.IO.Path.GetFileName(fileInfo.FilePath)}'.",
                    fileInfo.FilePath,
                    FileAccessType.Read,
                    uaEx);
            }
        }

        /// <summary>
        /// Escribe los datos procesados a un archivo Excel
        /// </summary>
        public void WriteExcelFile(string outputPath, List<string> columns, List<Dictionary<string, string>> data, Dictionary<string, List<string>> dropdownValues)
        {
            try
            {
            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add("Datos Procesados");
            
            // Escribir encabezados
            for (int i = 0; i < columns.Count; i++)
            {
                worksheet.Cell(1, i + 1).Value = columns[i];
                worksheet.Cell(1, i + 1).Style.Font.Bold = true;
                worksheet.Cell(1, i + 1).Style.Fill.BackgroundColor = XLColor.LightGray;
            }
            
            // Escribir datos
            for (int rowIdx = 0; rowIdx < data.Count; rowIdx++)
            {
                var rowData = data[rowIdx];
                for (int colIdx = 0; colIdx < columns.Count; colIdx++)
                {
                    var columnName = columns[colIdx];
                    // A key missing from a row leaves that cell empty.
                    if (rowData.ContainsKey(columnName))
                    {
                        worksheet.Cell(rowIdx + 2, colIdx + 1).Value = rowData[columnName];
                    }
                }
            }
            
            // Configurar dropdowns (Data Validation en celdas) para valores del catálogo
            IXLWorksheet? validationWs = null;
            // Mapa: columna de catálogo -> nombre de la lista escrita en _Validaciones
            var validationLists = new Dictionary<string, string>();

            foreach (var kv in dropdownValues.Where(kv => kv.Value != null && kv.Value.Any()))
            {
                var catalogColumnName = kv.Key;
                // Blank entries are removed and duplicates dropped, keeping first-seen order. That
                // is the order the dropdown shows.
                var distinct = kv.Value.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().ToList();
                if (!distinct.Any()) continue;

                var catalogIndex = columns.IndexOf(catalogColumnName);
                // Catalogue columns absent from the output columns get no list and no validation.
                if (catalogIndex < 0) continue;

                // The hidden sheet is created only when at least one catalogue column has
                // non-blank values and appears in the output columns. Otherwise the workbook holds
                // only the data sheet.
                if (validationWs == null)
                {
                    validationWs = workbook.Worksheets.Add("_Validaciones");
                    validationWs.Visibility = XLWorksheetVisibility.Hidden;
                }

                // Each catalogue column gets its own column on the hidden sheet. Count grows only
                // after this list is stored further down, so the lists fill columns 1, 2, 3 and so
                // on in turn.
                var valCol = validationLists.Count + 1;
                validationWs.Cell(1, valCol).Value = catalogColumnName;
                for (int i = 0; i < distinct.Count; i++)
                    validationWs.Cell(i + 2, valCol).Value = distinct[i];

                // The name is taken from the list's column on the hidden sheet, so it is valid and
                // unique whatever the column is called. If Add throws, the exception is discarded
                // and the validation below is still tried.
                var listName = $"List_{valCol}";
                // Row 1 holds the column name and the values start in row 2. So three values span
                // rows 2 to 4.
                var listRange = validationWs.Range(validationWs.Cell(2, valCol), validationWs.Cell(distinct.Count + 1, valCol));
                validationLists[catalogColumnName] = listName;
                try { workbook.NamedRanges.Add(listName, listRange); }
                catch { }

                // Aplicar validación a todas las filas de datos
                try
                {
                    // Data occupies rows 2 to data.Count + 1 because row 1 is the header. With no
                    // data rows, no cell gets a dropdown.
                    for (int rowNum = 2; rowNum <= data.Count + 1; rowNum++)
                    {
                        var cell = worksheet.Cell(rowNum, catalogIndex + 1);
                        cell.SetDataValidation();
                        var validation = cell.GetDataValidation();
                        // The list is referenced by name, so the dropdown reads its values from
                        // the hidden sheet.
                        validation.List("=" + listName);
                        validation.IgnoreBlanks = true;
                        validation.InCellDropdown = true;
                        validation.ShowInputMessage = false;
                        validation.ShowErrorMessage = false;
                    }
                }
                catch (Exception) { }
            }
                
                // This runs after all values are written, so the widths fit the final contents.
                // Only the data sheet is resized.
                worksheet.Columns().AdjustToContents();
                workbook.SaveAs(outputPath);
            }
            catch (System.IO.IOException ioEx)
            {
                if (IsFileLocked(ioEx))
                {
                    var fileName = System.IO.Path.GetFileName(outputPath);
                    throw new FileAccessException(
                        $"El archivo de salida '{fileName}' está siendo usado por otro proceso. Por favor, cierre el archivo e intente nuevamente.",
                        outputPath,
                        FileAccessType.Write,
                        ioEx);
                }
                throw new FileAccessException(
                    $"Error de entrada/salida al escribir el archivo '{System.IO.Path.GetFileName(outputPath)}': {ioEx.Message}",
                    outputPath,
                    FileAccessType.Write,
                    ioEx);
            }
            catch (UnauthorizedAccessException uaEx)
            {
                throw new FileAccessException(
                    $"No tiene permisos para escribir en el archivo '{System.IO.Path.GetFileName(outputPath)}'.",
                    outputPath,
                    FileAccessType.Write,
                    uaEx);
            }
        }

        /// <summary>
        /// Carga valores de un archivo de texto (uno por línea)
        /// </summary>
        public List<string> LoadValuesFromTextFile(string filePath)
        {
            // Lines are trimmed and blank ones dropped. Duplicates are kept. File errors are not
            // wrapped in FileAccessException.
            return File.ReadAllLines(filePath)
                .Select(line => line.Trim())
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToList();
        }

        /// <summary>
        /// Carga valores de un Excel (columna especificada)
        /// </summary>
        public List<string> LoadValuesFromExcel(string filePath, string sheetName, int columnIndex)
        {
            try
            {
            var values = new List<string>();
            using var workbook = new XLWorkbook(filePath);
            var worksheet = workbook.Worksheet(sheetName);
            
            // Saltar la primera fila (encabezado)
            var cells = worksheet.Column(columnIndex).CellsUsed().Skip(1);
            
            foreach (var cell in cells)
            {
                var value = cell.GetString().Trim();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    values.Add(value);
                }
            }
            
                return values;
            }
            catch (System.IO.IOException ioEx)
            {
                if (IsFileLocked(ioEx))
                {
                    var fileName = System.IO.Path.GetFileName(filePath);
                    throw new FileAccessException(
                        $"El archivo '{fileName}' está siendo usado por otro proceso. Por favor, cierre el archivo e intente nuevamente.",
                        filePath,
                        FileAccessType.Read,
                        ioEx);
                }
                throw new FileAccessException(
                    $"Error de entrada/salida al leer el archivo '{System.IO.Path.GetFileName(filePath)}': {ioEx.Message}",
                    filePath,
                    FileAccessType.Read,
                    ioEx);
            }
            catch (UnauthorizedAccessException uaEx)
            {
                throw new FileAccessException(
                    $"No tiene permisos para acceder al archivo '{System.IO.Path.GetFileName(filePath)}'.",
                    filePath,
                    FileAccessType.Read,
                    uaEx);
            }
        }

        // Convierte número de columna a letra (1=A, 26=Z, 27=AA, etc)
        private static string GetColumnLetter(int columnNumber)
        {
            string columnName = "";
            while (columnNumber > 0)
            {
                // The subtraction makes the digits run 1 to 26 instead of 0 to 25. For example, 28
                // gives modulo 1, so "B" is added and the number becomes 1. That then gives modulo
                // 0, so "A" is added, and the result is "AB". Zero or a negative number gives an
                // empty string.
                int modulo = (columnNumber - 1) % 26;
                columnName = Convert.ToChar(65 + modulo) + columnName;
                columnNumber = (columnNumber - modulo) / 26;
            }
            return columnName;
        }

        /// <summary>
        /// Verifica si una IOException se debe a que el archivo está bloqueado por otro proceso
        /// </summary>
        private static bool IsFileLocked(System.IO.IOException exception)
        {
            // En Windows, los códigos de error para archivos bloqueados son:
            // 0x20 = ERROR_SHARING_VIOLATION
            // 0x21 = ERROR_LOCK_VIOLATION
            var errorCode = Marshal.GetHRForException(exception) & 0xFFFF;
            // ClosedXML reports a locked file through an IOException whose HRESULT holds the Win32
            // code in its low 16 bits. For example, 0x80070020 masked with 0xFFFF gives 0x20, a
            // sharing violation.
            return errorCode == 0x20 || errorCode == 0x21;
        }
    }
}
