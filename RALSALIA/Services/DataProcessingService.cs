/*
 * Takes rows from a source workbook and runs them through column mappings, each of which carries a
 * validation rule. The result is either a new workbook, rows with per-cell errors and warnings for
 * on-screen review, or a delimited or fixed-width text export. Both processing methods read rows
 * through ExcelService.ReadExcelData. For every row they call each mapping's
 * ValidationRule.Validate with the source file's decimal separator. The exports reopen a
 * consolidated workbook using its first worksheet, header row 1 and data from row 2.
 * AutoMapColumns builds the mappings that both processing methods consume.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using RALSALIA.Models;

namespace RALSALIA.Services
{
    public class DataProcessingService
    {
        /// <summary>
        /// Created in the constructor and used for every read and write in this class, so the
        /// exports read workbooks the same way ProcessData does.
        /// </summary>
        private readonly ExcelService _excelService;

        public DataProcessingService()
        {
            _excelService = new ExcelService();
        }

        /// <summary>
        /// Success is set to true only after the output file is written. Any exception is caught
        /// and added to Errors as "Error general", leaving Success false, while row counters
        /// already incremented keep their values.
        /// </summary>
        public ProcessingResult ProcessData(
            ExcelFileInfo sourceFile,
            List<ColumnMapping> mappings,
            string outputPath,
            IProgress<int> progress = null)
        {
            var result = new ProcessingResult();

            try
            {
                // 1. Leer datos origen
                var sourceData = _excelService.ReadExcelData(sourceFile);
                result.TotalRows = sourceData.Count;

                // 2. Preparar datos destino
                var destinationData = new List<Dictionary<string, string>>();
                
                // Definir columnas destino y sus reglas para el archivo final
                var destinationColumns = mappings.Select(m => m.DestinationColumn).Distinct().ToList();
                
                // Reglas para la validación de dropdowns / informe interno
                var destinationRules = new Dictionary<string, List<string>>();
                // Only mappings with allowed values produce dropdown rules, keyed by destination
                // column. If two mappings share a destination column, the later mapping's list
                // replaces the earlier one.
                foreach (var mapping in mappings)
                {
                    if (mapping.ValidationRule.AllowedValues.Any())
                    {
                        destinationRules[mapping.DestinationColumn] = mapping.ValidationRule.AllowedValues;
                    }
                }

                // 3. Procesar fila por fila
                for (int i = 0; i < sourceData.Count; i++)
                {
                    var sourceRow = sourceData[i];
                    var destinationRow = new Dictionary<string, string>();
                    bool rowHasError = false;

                    foreach (var mapping in mappings)
                    {
                        object sourceValue = null;
                        // When the mapping has no source column, or the row lacks that key, the
                        // value stays null but is still validated. A rule that requires a value
                        // therefore reports an error for it.
                        if (!string.IsNullOrEmpty(mapping.SourceColumn) && sourceRow.ContainsKey(mapping.SourceColumn))
                        {
                            sourceValue = sourceRow[mapping.SourceColumn];
                        }

                        // The decimal separator comes from the source file, so the same rule can
                        // yield different values for files with different separators.
                        var validation = mapping.ValidationRule.Validate(sourceValue, sourceFile.DecimalSeparator);
                        
                        if (!validation.IsValid)
                        {
                            // The row is reported as i + FirstDataRow, as in the review.
                            result.Errors.Add($"Fila {i + sourceFile.FirstDataRow}, Columna '{mapping.DestinationColumn}': {validation.Error}");
                            // ErrorRows counts a row once however many columns fail, while Errors
                            // gets one entry per failing cell.
                            rowHasError = true;
                        }

                        // The validated value is stored even when invalid, so erroneous rows still
                        // reach the output. A later mapping with the same destination column
                        // overwrites this entry.
                        destinationRow[mapping.DestinationColumn] = validation.Value;
                    }

                    if (rowHasError)
                    {
                        result.ErrorRows++;
                    }

                    // Agregar fila (incluso si tiene errores)
                    destinationData.Add(destinationRow);
                    result.ProcessedRows++;

                    // Reportar progreso
                    if (progress != null)
                    {
                        // The loop only runs when Count is above zero, so the division is safe.
                        // With 7 rows, after the third row (3*100/7)=42.86 is truncated to 42. The
                        // last row always reports 100.
                        var percent = (int)((i + 1) * 100d / sourceData.Count);
                        progress.Report(percent);
                    }
                }

                // 4. Escribir archivo de salida
                _excelService.WriteExcelFile(outputPath, destinationColumns, destinationData, destinationRules);

                // Reached only if WriteExcelFile returned without throwing.
                result.OutputFilePath = outputPath;
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Errors.Add($"Error general: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Procesa datos y devuelve resultado para revisión en DataGrid
        /// </summary>
        public DataReviewResult ProcessDataForReview(
            ExcelFileInfo sourceFile,
            List<ColumnMapping> mappings,
            ExcelFileInfo targetFile,
            IProgress<int> progress = null,
            int? rowLimitWarning = 10000)
        {
            // Rules keeps the mappings' order, one rule per mapping, duplicates included.
            var result = new DataReviewResult
            {
                SourceFile = sourceFile,
                TargetFile = targetFile,
                Rules = mappings.Select(m => m.ValidationRule).ToList()
            };

            try
            {
                // 1. Leer datos origen
                var sourceData = _excelService.ReadExcelData(sourceFile);
                
                // Advertencia de volumen de datos
                if (rowLimitWarning.HasValue && sourceData.Count > rowLimitWarning.Value)
                {
                    // This is only a warning: every row is still processed. Passing null for
                    // rowLimitWarning disables it.
                    result.GlobalWarnings.Add(
                        $"⚠ ADVERTENCIA DE VOLUMEN: El archivo contiene {sourceData.Count:N0} filas, " +
                        $"lo que puede causar problemas de rendimiento en la interfaz de revisión. " +
                        $"Se recomienda dividir el archivo en partes más pequeñas (≤{rowLimitWarning.Value:N0} filas cada una).");
                }

                // 2. Procesar fila por fila
                for (int i = 0; i < sourceData.Count; i++)
                {
                    var sourceRow = sourceData[i];
                    // With FirstDataRow 2, the first data row (i = 0) gets RowNumber 2, matching
                    // the sheet row the user sees.
                    var processedRow = new ProcessedDataRow 
                    { 
                        RowNumber = i + sourceFile.FirstDataRow, // Preservar número de fila original del Excel
                        SourceSheetName = sourceFile.SelectedSheet
                    };

                    foreach (var mapping in mappings)
                    {
                        string originalValue = null;
                        object rawValue = null;
                        
                        if (!string.IsNullOrEmpty(mapping.SourceColumn) && sourceRow.ContainsKey(mapping.SourceColumn))
                        {
                            rawValue = sourceRow[mapping.SourceColumn];
                            // A cell present but null becomes an empty string. originalValue stays
                            // null only when the column is unmapped or missing, and is then stored
                            // as empty.
                            originalValue = rawValue?.ToString() ?? string.Empty;
                        }

                        // Guardar valor original
                        processedRow.SetOriginalValue(mapping.DestinationColumn, originalValue ?? string.Empty);

                        // A warning is recorded only for valid cells whose original text is
                        // non-empty and differs ordinally from the validated value. Any change
                        // counts, including case or whitespace. An invalid cell gets an error and
                        // never a warning.
                        var validation = mapping.ValidationRule.Validate(rawValue, sourceFile.DecimalSeparator);

                        // Guardar valor transformado
                        processedRow[mapping.DestinationColumn] = validation.Value;

                        // Registrar error o advertencia
                        if (!validation.IsValid)
                        {
                            // The transformed value was already stored above, so an invalid cell
                            // shows both the rule's output and its error.
                            processedRow.SetError(mapping.DestinationColumn, validation.Error);
                        }
                        else if (!string.IsNullOrEmpty(originalValue) && originalValue != validation.Value)
                        {
                            // Si el valor se transformó, registrar advertencia informativa
                            processedRow.SetWarning(mapping.DestinationColumn, $"Valor transformado de '{originalValue}' a '{validation.Value}'");
                        }
                    }

                    result.Rows.Add(processedRow);
                    
                    // Reportar progreso
                    if (progress != null)
                    {
                        var percent = (int)((i + 1) * 100d / sourceData.Count);
                        progress.Report(percent);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop. Rows added before it remain in Rows, so the result
                // can be partial.
                result.GlobalErrors.Add($"Error general: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// The header line is columnOrder itself, in that order. A column missing from a row
        /// becomes an empty field. maxRows limits only data rows, not the header or footer. Any
        /// exception is swallowed and reported as false.
        /// </summary>
        public bool ExportToCsv(string inputExcelPath, string outputCsvPath, string separator, List<string> columnOrder, int? maxRows = null, string footerLine = null)
        {
            try
            {
                // 1. Leer el archivo Excel de origen consolidado
                var sourceFileInfo = new ExcelFileInfo
                {
                    FilePath = inputExcelPath,
                    HeaderRow = 1,
                    FirstDataRow = 2
                };

                // The workbook is opened only to learn the first worksheet's name and is disposed
                // before ReadExcelData opens the file again.
                using (var sourceWb = new XLWorkbook(inputExcelPath))
                {
                    sourceFileInfo.SelectedSheet = sourceWb.Worksheets.First().Name;
                }

                var sourceData = _excelService.ReadExcelData(sourceFileInfo);
                var csvLines = new List<string>();

                // 2. Escribir cabecera
                csvLines.Add(string.Join(separator, columnOrder));

                // 3. Escribir filas
                var rowsToProcess = maxRows.HasValue ? sourceData.Take(maxRows.Value) : sourceData;
                foreach (var row in rowsToProcess)
                {
                    var values = columnOrder.Select(col =>
                    {
                        if (!row.ContainsKey(col))
                            return string.Empty;
                        
                        var value = row[col];
                        return value?.ToString() ?? string.Empty;
                    });

                    csvLines.Add(string.Join(separator, values));
                }

                // The footer is appended verbatim when not blank. File.WriteAllLines then ends
                // every line, the last included, with Environment.NewLine, and Encoding.UTF8
                // writes a byte-order mark.
                if (!string.IsNullOrWhiteSpace(footerLine))
                {
                    csvLines.Add(footerLine);
                }

                // 4. Guardar archivo
                File.WriteAllLines(outputCsvPath, csvLines, Encoding.UTF8);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes no header line. Each cell is fitted to its column width in bytes of the output
        /// encoding, with 10 used when columnOrder names a column absent from columnWidths.
        /// Encoding defaults to UTF-8.
        /// </summary>
        public bool ExportToFixedWidthText(
            string inputExcelPath,
            string outputTxtPath,
            Dictionary<string, int> columnWidths,
            List<string> columnOrder,
            List<ValidationRule> validationRules = null,
            int? maxRows = null,
            string footerLine = null,
            Encoding outputEncoding = null)
        {
            try
            {
                // 1. Leer el archivo Excel de origen consolidado
                var sourceFileInfo = new ExcelFileInfo
                {
                    FilePath = inputExcelPath,
                    HeaderRow = 1,
                    FirstDataRow = 2
                };

                using (var sourceWb = new XLWorkbook(inputExcelPath))
                {
                    sourceFileInfo.SelectedSheet = sourceWb.Worksheets.First().Name;
                }

                var sourceData = _excelService.ReadExcelData(sourceFileInfo);
                var txtLines = new List<string>();
                
                // Codificación de salida: UTF-8 por defecto
                var encoding = outputEncoding ?? Encoding.UTF8;

                // 2. Escribir filas con anchos fijos calculados en bytes reales
                var rowsToProcess = maxRows.HasValue ? sourceData.Take(maxRows.Value) : sourceData;
                foreach (var row in rowsToProcess)
                {
                    var sb = new StringBuilder();
                    
                    foreach (var col in columnOrder)
                    {
                        var value = row.ContainsKey(col) ? (row[col]?.ToString() ?? string.Empty) : string.Empty;
                        // The rule is looked up by column name for every cell. The first rule with
                        // that ColumnName wins, and a missing rule means the cell is padded as
                        // text.
                        var rule = validationRules?.FirstOrDefault(r => r.ColumnName == col);
                        var width = columnWidths.ContainsKey(col) ? columnWidths[col] : 10;
                        
                        sb.Append(PadValue(value, rule, width, encoding));
                    }

                    txtLines.Add(sb.ToString());
                }

                if (!string.IsNullOrWhiteSpace(footerLine))
                {
                    txtLines.Add(footerLine);
                }

                // 3. Guardar archivo con saltos de línea estilo Windows
                // Se escribe primero en un archivo temporal y luego se reemplaza el archivo final
                var tmpPath = outputTxtPath + ".tmp";

                // Lines are joined with CRLF and no terminator follows the last line. The default
                // UTF-8 encoding writes a byte-order mark at the start.
                using (var sw = new StreamWriter(tmpPath, false, encoding))
                {
                    for (int i = 0; i < txtLines.Count; i++)
                    {
                        sw.Write(txtLines[i]);
                        if (i < txtLines.Count - 1)
                        {
                            sw.Write("\r\n");
                        }
                    }
                }

                // Mover archivo temporal a la ubicación final
                if (File.Exists(outputTxtPath))
                {
                    // File.Move throws when the destination already exists, so the old output is
                    // deleted first. This leaves a moment where neither file sits at the final
                    // path.
                    File.Delete(outputTxtPath);
                }
                File.Move(tmpPath, outputTxtPath);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Truncates to the byte width, then pads with single-byte ASCII. For example, numeric
        /// width 6 with "-42" (3 bytes) gives "-" + "000" + "42" = "-00042". Text "Ñu" in UTF-8 is
        /// 3 bytes, so width 5 adds two spaces, giving 4 characters and 5 bytes. A width of zero or
        /// less returns the value unchanged.
        /// </summary>
        private static string PadValue(string value, ValidationRule rule, int width, Encoding encoding)
        {
            if (width <= 0) return value;

            // Identificar si es numérico (Integer, Decimal)
            bool isNumeric = rule != null && 
                             (rule.DataType == DataType.Numeric || 
                              rule.DataType == DataType.Number || 
                              rule.DataType == DataType.Integer ||
                              rule.DataType == DataType.NumericWithDecimalComma ||
                              rule.DataType == DataType.NumericWithDecimalPoint);

            // Truncar la cadena si excede el ancho en bytes (para evitar columnas desfasadas)
            var truncated = TruncateToByteWidth(value, width, encoding);
            
            int byteCount = encoding.GetByteCount(truncated);
            // Truncation never exceeds the width, so this branch only fires on an exact fit, where
            // no padding is needed.
            if (byteCount >= width)
            {
                return truncated;
            }

            // Calcular bytes de relleno restantes
            int remainingBytes = width - byteCount;

            // Se rellena con caracteres ASCII (1 byte cada uno): ceros a la izquierda para numéricos (tras el signo menos), espacios a la derecha para el resto
            var paddingStr = new string(isNumeric ? '0' : ' ', remainingBytes);

            // The minus sign stays in front so the zeros fall between the sign and the digits.
            if (isNumeric && truncated.StartsWith('-'))
                return "-" + paddingStr + truncated.Substring(1);

            return isNumeric ? paddingStr + truncated : truncated + paddingStr;
        }

        /// <summary>
        /// Adds characters one at a time, counting each one's byte length in the target encoding.
        /// It stops at the first character that would overflow, rather than skipping it. With UTF-8
        /// and maxBytes 3, "aÑb" gives a (1) + Ñ (2) = 3, and b would make 4, so the result is
        /// "aÑ".
        /// </summary>
        private static string TruncateToByteWidth(string value, int maxBytes, Encoding encoding)
        {
            if (string.IsNullOrEmpty(value) || maxBytes <= 0)
                return string.Empty;

            var sb = new StringBuilder(value.Length);
            int currentBytes = 0;

            foreach (var c in value)
            {
                string cStr = c.ToString();
                int charBytes = encoding.GetByteCount(cStr);

                if (currentBytes + charBytes > maxBytes)
                {
                    break;
                }

                sb.Append(c);
                currentBytes += charBytes;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Mapeo automático de columnas Excel a Reglas
        /// </summary>
        public List<ColumnMapping> AutoMapColumns(
            List<string> sourceColumns,
            List<ValidationRule> destinationRules)
        {
            // Creates one mapping per destination rule, in rule order. A source column matches
            // when equal ignoring case, or equal once spaces are removed, so "Codigo Postal"
            // matches "codigopostal". The first matching source column wins, and rules with no
            // match keep an unset SourceColumn, which the processing methods read as a null value.
            var mappings = new List<ColumnMapping>();

            foreach (var rule in destinationRules)
            {
                var mapping = new ColumnMapping
                {
                    DestinationColumn = rule.ColumnName,
                    ValidationRule = rule
                };

                // Buscar columna origen exacta (ignorando mayúsculas/minúsculas y espacios)
                string match = sourceColumns.FirstOrDefault(sc => 
                    sc.Equals(rule.ColumnName, StringComparison.OrdinalIgnoreCase) ||
                    sc.Replace(" ", "").Equals(rule.ColumnName.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));

                if (match != null)
                {
                    mapping.SourceColumn = match;
                }

                mappings.Add(mapping);
            }

            return mappings;
        }
    }
}
