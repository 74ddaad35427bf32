/*
 * Manages the Excel workbooks that define column validation rules, kept under a Resources folder
 * next to the application, with rule files in REGLAS and lookup tables in TABLAS.
 * LoadRulesFromFile turns each data row of a rules sheet into a ValidationRule, reading its type,
 * length, decimals, date format, allowed values and required flag, then ConfigureRuleByDataType
 * sets character flags from the type. Allowed values can be written inline or point to a table
 * workbook, which is read from the tables folder. SaveRulesToFile writes rules back in the same
 * eight-column layout, using type names that ParseDataType maps back to the same type. Problems
 * are returned as message lists instead of being thrown, so callers show them and carry on.
 */
using RALSALIA.Models;
using ClosedXML.Excel;
using System.IO;

namespace RALSALIA.Services
{
    public class RulesFileService
    {
        private readonly string _resourcesFolder;
        private readonly string _rulesFolder;
        private readonly string _tablesFolder;

        /// <summary>
        /// Builds the three folder paths from the application base directory and creates any that
        /// are missing, so later reads, copies and listings can assume the folders exist.
        /// </summary>
        public RulesFileService()
        {
            _resourcesFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
            _rulesFolder = Path.Combine(_resourcesFolder, "REGLAS");
            _tablesFolder = Path.Combine(_resourcesFolder, "TABLAS");

            if (!Directory.Exists(_resourcesFolder))
                Directory.CreateDirectory(_resourcesFolder);
            if (!Directory.Exists(_rulesFolder))
                Directory.CreateDirectory(_rulesFolder);
            if (!Directory.Exists(_tablesFolder))
                Directory.CreateDirectory(_tablesFolder);
        }

        public string ResourcesFolder => _resourcesFolder;
        public string RulesFolder => _rulesFolder;
        public string TablesFolder => _tablesFolder;

        /// <summary>
        /// Estructura del archivo de reglas:
        /// Columna A: Nro. Orden
        /// Columna B: Nombre de Columna
        /// Columna C: Tipo de Dato (Numérico, Letras, Alfanumérico, Fecha, Email, etc.)
        /// Columna D: Longitud (opcional)
        /// Columna E: Cantidad de Decimales (opcional)
        /// Columna F: Formato de Fecha (ej: AAAAMMDD)
        /// Columna G: Valores Permitidos (opcional, separados por coma)
        /// Columna H: Requerido (Sí/No)
        /// </summary>
        public (List<ValidationRule> Rules, List<string> Errors) LoadRulesFromFile(string filePath)
        {
            // Both lists are returned together; a non-empty error list does not mean the rule list
            // is empty, because a row with a bad value is still added with a fallback.
            var rules = new List<ValidationRule>();
            var errors = new List<string>();

            try
            {
                // Only the first worksheet is read and column A (order) is never used, so rules
                // keep the order in which their rows appear.
                using var workbook = new XLWorkbook(filePath);
                var worksheet = workbook.Worksheet(1);
                
                // Saltar primera fila (encabezado)
                var dataRows = worksheet.RowsUsed()
                    .Skip(1)
                    .ToList();

                // Used only as the row label in messages: it starts at 2 for the row after the
                // header and goes up by one per used row, so it matches the sheet row only when
                // the used rows have no blank rows between them.
                int rowNumber = 2;
                foreach (var row in dataRows)
                {
                    try
                    {
                        // Leer datos de la fila
                        string columnName = row.Cell(2).GetString().Trim(); // Columna B
                        
                        // Validar que el nombre de columna no esté vacío
                        if (string.IsNullOrWhiteSpace(columnName))
                        {
                            // A row without a column name yields no rule; the counter is advanced
                            // here because continue skips the increment at the end of the loop.
                            errors.Add($"Fila {rowNumber}: Nombre de columna vacío.");
                            rowNumber++;
                            continue;
                        }

                        string dataTypeStr = row.Cell(3).GetString().Trim(); // Columna C
                        // ParseDataType returns String both for text aliases and for anything it
                        // does not know, so the check below tells the two apart.
                        var dataType = ParseDataType(dataTypeStr);
                        
                        // Validar tipo de dato si se especificó uno
                        if (dataType == DataType.String && 
                            !string.IsNullOrWhiteSpace(dataTypeStr) && 
                            !new[] { "letras", "alfabético", "alfabetico", "alfanumérico", "alfanumerico", "alphanumeric", "string", "texto", "text" }.Contains(dataTypeStr.ToLower()))
                        {
                            // The rule is still built as String; for example "Moneda" gives this
                            // error and a text rule, while "Texto" or an empty cell gives no
                            // error.
                            errors.Add($"Fila {rowNumber}: Tipo de dato no reconocido '{dataTypeStr}'.");
                        }

                        string maxLengthStr = row.Cell(4).GetString().Trim(); // Columna D
                        int maxLength = 0;
                        if (!string.IsNullOrWhiteSpace(maxLengthStr))
                        {
                            // On a failed parse TryParse leaves maxLength at 0, so a value like
                            // "diez" records an error and the rule gets length 0.
                            if (!int.TryParse(maxLengthStr, out maxLength))
                            {
                                errors.Add($"Fila {rowNumber}: Longitud inválida '{maxLengthStr}'. Debe ser un número.");
                            }
                        }

                        string decimalPlacesStr = row.Cell(5).GetString().Trim(); // Columna E
                        int decimalPlaces = 0;
                        if (!string.IsNullOrWhiteSpace(decimalPlacesStr))
                        {
                            // Same fallback as the length: invalid text records an error and
                            // leaves 0 decimals.
                            if (!int.TryParse(decimalPlacesStr, out decimalPlaces))
                            {
                                errors.Add($"Fila {rowNumber}: Cantidad de decimales inválida '{decimalPlacesStr}'. Debe ser un número.");
                            }
                        }

                        string dateFormat = row.Cell(6).GetString().Trim(); // Columna F

                        string allowedValuesStr = row.Cell(7).GetString().Trim(); // Columna G
                        // Allowed-value errors, including those from a referenced table file, are
                        // merged into this row's errors but do not stop the rule from being added.
                        var (allowedValues, allowedValuesErrors) = ParseAllowedValues(allowedValuesStr, rowNumber);
                        errors.AddRange(allowedValuesErrors);

                        string requiredStr = row.Cell(8).GetString().Trim(); // Columna H
                        // Only these four words count as required, ignoring case; an empty cell,
                        // "No" or any other text gives false.
                        bool isRequired = requiredStr.Equals("Sí", StringComparison.OrdinalIgnoreCase) || 
                                         requiredStr.Equals("Si", StringComparison.OrdinalIgnoreCase) ||
                                         requiredStr.Equals("Yes", StringComparison.OrdinalIgnoreCase) ||
                                         requiredStr.Equals("True", StringComparison.OrdinalIgnoreCase);

                        // AllowedValuesDisplay keeps the raw cell text, so a "Según tabla:"
                        // reference is saved back as the reference and not as the expanded list of
                        // codes.
                        var rule = new ValidationRule
                        {
                            ColumnName = columnName,
                            DataType = dataType,
                            IsRequired = isRequired,
                            MaxLength = maxLength,
                            DecimalPlaces = decimalPlaces,
                            AllowedValues = allowedValues,
                            AllowedValuesDisplay = allowedValuesStr,
                            DateFormat = !string.IsNullOrWhiteSpace(dateFormat) && 
                                       (dataType == DataType.Date || dataType == DataType.DateTime) 
                                       ? dateFormat 
                                       : null
                        };

                        // Configurar reglas automáticamente según el tipo de dato
                        ConfigureRuleByDataType(rule);

                        rules.Add(rule);
                    }
                    catch (Exception ex)
                    {
                        // A failure in one row is recorded and the loop goes on to the next row;
                        // the counter below still advances, so labels stay in step.
                        errors.Add($"Fila {rowNumber}: Error al procesar - {ex.Message}");
                    }
                    rowNumber++;
                }

                return (rules, errors);
            }
            catch (Exception ex)
            {
                // Reached when the workbook cannot be opened or read outside the per-row handler;
                // the rule list returned here holds whatever was collected before the failure.
                errors.Add($"Error al abrir el archivo: {ex.Message}");
                return (rules, errors);
            }
        }

        /// <summary>
        /// Matching is on the lowercased, whole text, so "Numérico" and "numerico" both give
        /// Numeric, while extra words such as "numérico entero" fall through to String.
        /// </summary>
        private DataType ParseDataType(string? dataTypeStr)
        {
            if (string.IsNullOrWhiteSpace(dataTypeStr))
                return DataType.String;

            return dataTypeStr.ToLower() switch
            {
                "numérico" or "numerico" or "numeric" or "number" => DataType.Numeric,
                "números con decimales separados por comas" or "numeros con decimales separados por comas" or
                "numero con decimales separados por coma" or "número con decimales separados por coma" or
                "numeric decimal comma" => DataType.NumericWithDecimalComma,
                "numeric decimal point" or "números con decimales separados por puntos" or "numeros con decimales separados por puntos" or
                "numero con decimales separados por punto" or "número con decimales separados por punto" => DataType.NumericWithDecimalPoint,
                "integer" or "entero" => DataType.Integer,
                "letras" or "alfabético" or "alfabetico" => DataType.String,
                "alfanumérico" or "alfanumerico" or "alphanumeric" => DataType.String,
                "string" or "texto" or "text" => DataType.String,
                "fecha" or "date" => DataType.Date,
                "datetime" or "fechahora" => DataType.DateTime,
                "dateddmmyyyy" or "dateddmmaaaa" or "fecha ddmmaaaa" or "fecha ddmmyyyy" => DataType.DateDDMMYYYY,
                "dateyyyymmdd" or "dateaaaammdd" or "fecha aaaammdd" or "fecha yyyymmdd" => DataType.DateYYYYMMDD,
                "correo" or "email" => DataType.Email,
                "teléfono" or "telefono" or "phone" => DataType.Phone,
                "cuit" => DataType.CUIT,
                "dni" => DataType.DNI,
                "id" or "identificador" => DataType.ID,
                _ => DataType.String
            };
        }

        /// <summary>
        /// The row number is passed in only to prefix messages; an empty cell gives two empty
        /// lists.
        /// </summary>
        private (List<string> AllowedValues, List<string> Errors) ParseAllowedValues(string? allowedValuesStr, int rowNumber)
        {
            var allowedValues = new List<string>();
            var errors = new List<string>();

            if (string.IsNullOrWhiteSpace(allowedValuesStr))
                return (allowedValues, errors);

            // Verificar si es un archivo de referencia
            if (allowedValuesStr.StartsWith("Según tabla:", StringComparison.OrdinalIgnoreCase))
            {
                // The text after the prefix is the file name inside the tables folder, for example
                // "Según tabla: provincias.xlsx" reads TABLAS/provincias.xlsx.
                string fileName = allowedValuesStr.Substring("Según tabla:".Length).Trim();
                string filePath = Path.Combine(_tablesFolder, fileName);

                if (!File.Exists(filePath))
                {
                    // A missing table gives an error and no allowed values for the rule.
                    errors.Add($"Fila {rowNumber}: Archivo de valores permitidos no encontrado: '{fileName}'");
                    return (allowedValues, errors);
                }

                try
                {
                    var (externalValues, externalErrors) = LoadAllowedValuesFromExternalFile(filePath);
                    allowedValues.AddRange(externalValues);
                    // Errors from the table reader carry no row, so each is prefixed with this
                    // rule's row here.
                    errors.AddRange(externalErrors.Select(e => $"Fila {rowNumber}: {e}"));
                }
                catch (Exception ex)
                {
                    errors.Add($"Fila {rowNumber}: Error al cargar archivo '{fileName}': {ex.Message}");
                }
            }
            else
            {
                // Separar por coma y limpiar espacios
                var values = allowedValuesStr.Split(',');
                // Splits on every comma and drops blank pieces: "A, B,,C" gives A, B and C;
                // duplicates are kept, and a value cannot itself contain a comma.
                foreach (var value in values)
                {
                    var trimmedValue = value.Trim();
                    if (!string.IsNullOrWhiteSpace(trimmedValue))
                    {
                        allowedValues.Add(trimmedValue);
                    }
                }
            }

            return (allowedValues, errors);
        }

        /// <summary>
        /// Reads the first sheet of a table workbook, skipping its header row, and returns each
        /// entry as "code" or "code: description".
        /// </summary>
        private (List<string> Values, List<string> Errors) LoadAllowedValuesFromExternalFile(string filePath)
        {
            var values = new List<string>();
            var errors = new List<string>();

            try
            {
                using var workbook = new XLWorkbook(filePath);
                var worksheet = workbook.Worksheet(1);
                
                // Saltar primera fila (encabezado)
                var dataRows = worksheet.RowsUsed()
                    .Skip(1)
                    .ToList();

                foreach (var row in dataRows)
                {
                    string code = row.Cell(1).GetString().Trim(); // Columna A
                    string description = row.Cell(2).GetString().Trim(); // Columna B

                    // Rows with an empty code are skipped even if they have a description; a code
                    // of 01 with description Activo becomes "01: Activo".
                    if (!string.IsNullOrWhiteSpace(code))
                    {
                        string displayValue = string.IsNullOrWhiteSpace(description) ? code : $"{code}: {description}";
                        values.Add(displayValue);
                    }
                }
            }
            catch (Exception ex)
            {
                // Read failures are caught here and returned as a message, so the caller gets no
                // values and one error.
                errors.Add($"Error al leer archivo de valores: {ex.Message}");
            }

            return (values, errors);
        }

        /// <summary>
        /// Sets character flags on an already built rule from its data type; flags not set in a
        /// case keep whatever value the rule already had.
        /// </summary>
        private void ConfigureRuleByDataType(ValidationRule rule)
        {
            switch (rule.DataType)
            {
                case DataType.Numeric:
                case DataType.Integer:
                case DataType.NumericWithDecimalComma:
                case DataType.NumericWithDecimalPoint:
                    // All four numeric types allow only digits; AllowSpecialChars is not changed
                    // in this case.
                    rule.AllowOnlyNumbers = true;
                    rule.AllowOnlyLetters = false;
                    rule.AllowAlphanumeric = false;
                    // Configurar el separador decimal según el tipo
                    rule.NumericDecimalSeparator = rule.DataType == DataType.NumericWithDecimalComma ? "," : ".";
                    break;

                case DataType.DateDDMMYYYY:
                case DataType.DateYYYYMMDD:
                    // Formatos de fecha específicos con solo números
                    rule.AllowOnlyNumbers = true;
                    rule.AllowOnlyLetters = false;
                    rule.AllowAlphanumeric = false;
                    rule.AllowSpecialChars = false;
                    // DDMMAAAA = 8 caracteres, YYYYMMDD = 8 caracteres
                    if (rule.MaxLength == 0)
                        rule.MaxLength = 8;
                    break;
                    
                case DataType.Email:
                case DataType.Phone:
                case DataType.CUIT:
                case DataType.DNI:
                    // Formatos que pueden requerir caracteres especiales
                    rule.AllowAlphanumeric = true;
                    rule.AllowSpecialChars = true;
                    break;

                default:
                    // Covers String, Date, DateTime, ID and any other type, which all accept any
                    // characters.
                    rule.AllowAlphanumeric = true;
                    rule.AllowSpecialChars = true;
                    break;
            }
        }

        /// <summary>
        /// Writes a fresh workbook with one sheet in the same column layout that LoadRulesFromFile
        /// reads, so a saved file can be loaded again.
        /// </summary>
        public void SaveRulesToFile(string filePath, List<ValidationRule> rules)
        {
            using var workbook = new XLWorkbook();
            
            var worksheet = workbook.Worksheets.Add("Reglas");
            
            // Encabezados
            worksheet.Cell(1, 1).Value = "Orden";
            worksheet.Cell(1, 2).Value = "Nombre Columna";
            worksheet.Cell(1, 3).Value = "Tipo de Dato";
            worksheet.Cell(1, 4).Value = "Longitud";
            worksheet.Cell(1, 5).Value = "Decimales";
            worksheet.Cell(1, 6).Value = "Formato";
            worksheet.Cell(1, 7).Value = "Valores Permitidos";
            worksheet.Cell(1, 8).Value = "Requerido";
            
            // Header styling only; loading skips this row whatever it holds.
            var headerRange = worksheet.Range(1, 1, 1, 8);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
            
            // Datos
            int row = 2;
            int orden = 1;
            foreach (var rule in rules)
            {
                // The order column is renumbered from 1 in list order; it is not taken from the
                // rule.
                worksheet.Cell(row, 1).Value = orden++;
                worksheet.Cell(row, 2).Value = rule.ColumnName;
                worksheet.Cell(row, 3).Value = DataTypeToString(rule.DataType);
                // A length or decimals of 0 is written as 0, which loads back as 0, the same as an
                // empty cell.
                worksheet.Cell(row, 4).Value = rule.MaxLength;
                worksheet.Cell(row, 5).Value = rule.DecimalPlaces;
                // Written for every rule, but on reload it is kept only when the type is Date or
                // DateTime.
                worksheet.Cell(row, 6).Value = rule.DateFormat ?? "";
                
                // Usar AllowedValuesDisplay si tiene valor, sino convertir AllowedValues a string
                string allowedValuesStr;
                if (!string.IsNullOrWhiteSpace(rule.AllowedValuesDisplay))
                {
                    allowedValuesStr = rule.AllowedValuesDisplay;
                }
                else
                {
                    // Rules without the raw text are written as a comma-and-space list, which the
                    // comma split reads back as the same values.
                    allowedValuesStr = rule.AllowedValues.Any() 
                        ? string.Join(", ", rule.AllowedValues) 
                        : "";
                }
                worksheet.Cell(row, 7).Value = allowedValuesStr;
                // "Sí" is one of the words LoadRulesFromFile accepts as required, so the flag
                // survives a save and reload.
                worksheet.Cell(row, 8).Value = rule.IsRequired ? "Sí" : "No";
                
                row++;
            }
            
            worksheet.Columns().AdjustToContents();
            workbook.SaveAs(filePath);
        }

        /// <summary>
        /// Each text here lowercases to an alias that ParseDataType accepts, so types round-trip;
        /// Number is written as "Numérico" and therefore reloads as Numeric.
        /// </summary>
        private string DataTypeToString(DataType dataType)
        {
            return dataType switch
            {
                DataType.Numeric => "Numérico",
                DataType.Number => "Numérico",
                DataType.NumericWithDecimalComma => "Números con decimales separados por comas",
                DataType.NumericWithDecimalPoint => "Números con decimales separados por puntos",
                DataType.Integer => "Entero",
                DataType.String => "Texto",
                DataType.Date => "Fecha",
                DataType.DateTime => "FechaHora",
                DataType.DateDDMMYYYY => "Fecha DDMMAAAA",
                DataType.DateYYYYMMDD => "Fecha AAAAMMDD",
                DataType.Email => "Email",
                DataType.Phone => "Teléfono",
                DataType.CUIT => "CUIT",
                DataType.DNI => "DNI",
                DataType.ID => "ID",
                _ => "Texto"
            };
        }

        /// <summary>
        /// Valida la estructura del archivo de reglas
        /// </summary>
        public (bool IsValid, List<string> Errors) ValidateRulesFileStructure(string filePath)
        {
            // Checks run in order and the first structural failure returns at once; only after
            // they pass are row errors gathered.
            var errors = new List<string>();

            try
            {
                using var workbook = new XLWorkbook(filePath);
                
                if (workbook.Worksheets.Count == 0)
                {
                    errors.Add("El archivo no contiene hojas.");
                    return (false, errors);
                }

                var worksheet = workbook.Worksheet(1);
                var firstRow = worksheet.FirstRowUsed();
                
                if (firstRow == null)
                {
                    errors.Add("El archivo está vacío.");
                    return (false, errors);
                }

                // Verificar que tenga al menos 8 columnas (A-H)
                int expectedMinColumns = 8;
                // Counts non-empty cells in the first used row, taken as the header; eight headers
                // pass, while a header with blank cells among A to H may fall short.
                int actualColumns = firstRow.CellsUsed().Count();
                
                if (actualColumns < expectedMinColumns)
                {
                    errors.Add($"El archivo debe tener al menos {expectedMinColumns} columnas (A-H). Encontradas: {actualColumns}");
                    return (false, errors);
                }

                // Validar que se puedan cargar las reglas
                var (rules, loadErrors) = LoadRulesFromFile(filePath);
                
                if (loadErrors.Any())
                {
                    errors.AddRange(loadErrors);
                }

                return (errors.Count == 0, errors);
            }
            catch (Exception ex)
            {
                errors.Add($"Error al validar archivo: {ex.Message}");
                return (false, errors);
            }
        }

        /// <summary>
        /// Valida la estructura de un archivo de valores permitidos externos
        /// </summary>
        public (bool IsValid, List<string> Errors) ValidateAllowedValuesFileStructure(string filePath)
        {
            // Checks only that a table workbook has a sheet, a first used row with a cell, and at
            // least one row after it.
            var errors = new List<string>();

            try
            {
                using var workbook = new XLWorkbook(filePath);
                
                if (workbook.Worksheets.Count == 0)
                {
                    errors.Add("El archivo no contiene hojas.");
                    return (false, errors);
                }

                var worksheet = workbook.Worksheet(1);
                var usedRows = worksheet.RowsUsed();
                
                if (!usedRows.Any())
                {
                    errors.Add("El archivo está vacío.");
                    return (false, errors);
                }

                // Verificar que tenga al menos 1 columna (A) con valores
                int expectedMinColumns = 1;
                int actualColumns = usedRows.First().CellsUsed().Count();
                
                if (actualColumns < expectedMinColumns)
                {
                    errors.Add("El archivo debe tener al menos la columna A (valores).");
                    return (false, errors);
                }

                // Verificar que tenga al menos una fila de datos además del encabezado
                if (usedRows.Count() < 2)
                {
                    errors.Add("El archivo debe tener al menos una fila de datos además del encabezado.");
                    return (false, errors);
                }

                return (true, errors);
            }
            catch (Exception ex)
            {
                errors.Add($"Error al validar archivo: {ex.Message}");
                return (false, errors);
            }
        }

        /// <summary>
        /// Copia un archivo de reglas a la carpeta de reglas
        /// </summary>
        public (bool Success, string Message) CopyFileToResources(string sourceFile, string destinationFileName)
        {
            try
            {
                // The file is placed directly in the rules folder under the given name.
                string destinationPath = Path.Combine(_rulesFolder, destinationFileName);
                
                if (File.Exists(destinationPath))
                {
                    // An existing file is never replaced; the caller gets a message and must
                    // choose another name.
                    return (false, $"Ya existe un archivo con el nombre '{destinationFileName}' en la carpeta de reglas.");
                }

                File.Copy(sourceFile, destinationPath);
                return (true, $"Archivo '{destinationFileName}' copiado exitosamente a la carpeta de reglas.");
            }
            catch (Exception ex)
            {
                // Copy errors, such as a missing source, become a failure message instead of an
                // exception.
                return (false, $"Error al copiar archivo: {ex.Message}");
            }
        }

        /// <summary>
        /// Copia un archivo de tabla a la carpeta de tablas
        /// </summary>
        public (bool Success, string Message) CopyTableFileToResources(string sourceFile, string destinationFileName)
        {
            try
            {
                // Same behaviour as CopyFileToResources, but the target is the tables folder read
                // by "Según tabla:" references.
                string destinationPath = Path.Combine(_tablesFolder, destinationFileName);
                
                if (File.Exists(destinationPath))
                {
                    return (false, $"Ya existe un archivo con el nombre '{destinationFileName}' en la carpeta de tablas.");
                }

                File.Copy(sourceFile, destinationPath);
                return (true, $"Archivo '{destinationFileName}' copiado exitosamente a la carpeta de tablas.");
            }
            catch (Exception ex)
            {
                return (false, $"Error al copiar archivo: {ex.Message}");
            }
        }

        /// <summary>
        /// Obtiene la lista de archivos de reglas disponibles
        /// </summary>
        public List<string> GetAvailableRulesFiles()
        {
            try
            {
                // Returns bare file names, without folders, for use with RulesFolder; any error,
                // such as a missing folder, gives an empty list.
                return Directory.GetFiles(_rulesFolder, "*.xlsx")
                    .Concat(Directory.GetFiles(_rulesFolder, "*.xls"))
                    .Select(f => Path.GetFileName(f))
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Obtiene la lista de archivos de tablas disponibles
        /// </summary>
        public List<string> GetAvailableTableFiles()
        {
            try
            {
                // Same listing for the tables folder; these names are what a "Según tabla:" cell
                // should contain.
                return Directory.GetFiles(_tablesFolder, "*.xlsx")
                    .Concat(Directory.GetFiles(_tablesFolder, "*.xls"))
                    .Select(f => Path.GetFileName(f))
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }
    }
}
