/*
 * Builds two example Excel workbooks with ClosedXML. The first is a rules workbook: a "Reglas"
 * sheet with eight-column column definitions and an "Instrucciones" sheet that explains each
 * column. The second is a lookup table of code/description pairs. GenerateAllTemplates creates
 * both target folders when needed, writes the rules template as PLANTILLA_REGLAS.xlsx, and writes
 * the table as provincias.xlsx, the same file name the fourth example rule refers to. The two
 * generator methods share no state: each builds its workbook in memory and writes nothing until
 * its final SaveAs call.
 */
using ClosedXML.Excel;
using System;
using System.IO;

namespace RALSALIA.Utilities
{
    public static class TemplateGenerator
    {
        /// <summary>
        /// Writes the headers in row 1, ten example rules in rows 2 to 11 and the help sheet, then
        /// saves everything to outputPath in one step.
        /// </summary>
        public static void GenerateRulesTemplate(string outputPath)
        {
            // The using declaration disposes the workbook when the method returns, after SaveAs
            // has run.
            using var wb = new XLWorkbook();

            var ws = wb.Worksheets.Add("Reglas");

            // Encabezados
            ws.Cell(1, 1).Value = "Orden";
            ws.Cell(1, 2).Value = "Nombre Columna";
            ws.Cell(1, 3).Value = "Tipo de Dato";
            ws.Cell(1, 4).Value = "Longitud";
            ws.Cell(1, 5).Value = "Decimales";
            ws.Cell(1, 6).Value = "Formato";
            ws.Cell(1, 7).Value = "Valores Permitidos";
            ws.Cell(1, 8).Value = "Requerido";

            // The range is exactly A1:H1, the eight header cells. If a ninth header is added, the
            // last column index here must change with it. OutsideBorder draws one box around the
            // whole range, not around each cell.
            var headerRange = ws.Range(1, 1, 1, 8);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightBlue;
            headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            // row is the shared cursor. Each example block writes columns 1 to 8 of the current
            // row and then increments it, so blocks can be added or reordered without touching row
            // numbers. The Orden value in column 1 is typed by hand and does not follow the
            // cursor.
            int row = 2;

            // Ejemplo 1: Código de Cliente - Obligatorio
            ws.Cell(row, 1).Value = 1;
            ws.Cell(row, 2).Value = "Codigo_Cliente";
            ws.Cell(row, 3).Value = "Numérico";
            ws.Cell(row, 4).Value = 8;
            ws.Cell(row, 5).Value = 0;
            ws.Cell(row, 6).Value = "";
            ws.Cell(row, 7).Value = "";
            ws.Cell(row, 8).Value = "Sí";
            row++;

            // Ejemplo 2: Nombre Cliente - Obligatorio
            ws.Cell(row, 1).Value = 2;
            ws.Cell(row, 2).Value = "Nombre_Cliente";
            ws.Cell(row, 3).Value = "Texto";
            ws.Cell(row, 4).Value = 50;
            ws.Cell(row, 5).Value = 0;
            ws.Cell(row, 6).Value = "";
            ws.Cell(row, 7).Value = "";
            ws.Cell(row, 8).Value = "Sí";
            row++;

            // Ejemplo 3: Estado - Obligatorio con valores permitidos
            ws.Cell(row, 1).Value = 3;
            ws.Cell(row, 2).Value = "Estado";
            ws.Cell(row, 3).Value = "Texto";
            ws.Cell(row, 4).Value = 1;
            ws.Cell(row, 5).Value = 0;
            ws.Cell(row, 6).Value = "";
            // Uses the comma-separated "code: description" list form that the help sheet describes
            // for column G. The length of 1 matches the single-letter codes.
            ws.Cell(row, 7).Value = "A: Activo, I: Inactivo, P: Pendiente";
            ws.Cell(row, 8).Value = "Sí";
            row++;

            // Ejemplo 4: Provincia - Usando tabla externa
            ws.Cell(row, 1).Value = 4;
            ws.Cell(row, 2).Value = "Provincia";
            ws.Cell(row, 3).Value = "Texto";
            ws.Cell(row, 4).Value = 3;
            ws.Cell(row, 5).Value = 0;
            ws.Cell(row, 6).Value = "";
            // Names an external table file instead of listing values inline.
            // GenerateAllowedValuesTemplate produces a file with this name.
            ws.Cell(row, 7).Value = "Según tabla: provincias.xlsx";
            ws.Cell(row, 8).Value = "Sí";
            row++;

            // Ejemplo 5: Monto - Opcional numérico con decimales
            ws.Cell(row, 1).Value = 5;
            ws.Cell(row, 2).Value = "Monto";
            ws.Cell(row, 3).Value = "Numérico";
            ws.Cell(row, 4).Value = 12;
            // Length 12 with 2 decimals shows the numeric case where column E matters; the other
            // numeric example uses 0.
            ws.Cell(row, 5).Value = 2;
            ws.Cell(row, 6).Value = "";
            ws.Cell(row, 7).Value = "";
            ws.Cell(row, 8).Value = "No";
            row++;

            // Ejemplo 6: Email - Campo opcional con tipo específico
            ws.Cell(row, 1).Value = 6;
            ws.Cell(row, 2).Value = "Email";
            ws.Cell(row, 3).Value = "Email"; // Tipo de dato específico para email
            ws.Cell(row, 4).Value = 100;
            ws.Cell(row, 5).Value = 0;
            ws.Cell(row, 6).Value = ""; // Sin formato específico
            ws.Cell(row, 7).Value = "";
            ws.Cell(row, 8).Value = "No";
            row++;

            // Ejemplo 7: Teléfono - Campo opcional con tipo específico
            ws.Cell(row, 1).Value = 7;
            ws.Cell(row, 2).Value = "Telefono";
            ws.Cell(row, 3).Value = "Teléfono"; // Tipo de dato específico para teléfono
            ws.Cell(row, 4).Value = 20;
            ws.Cell(row, 5).Value = 0;
            ws.Cell(row, 6).Value = ""; // Sin formato específico
            ws.Cell(row, 7).Value = "";
            ws.Cell(row, 8).Value = "No";
            row++;

            // Ejemplo 8: CUIT - Campo opcional con tipo específico
            ws.Cell(row, 1).Value = 8;
            ws.Cell(row, 2).Value = "CUIT";
            ws.Cell(row, 3).Value = "CUIT"; // Tipo de dato específico para CUIT
            ws.Cell(row, 4).Value = 13;
            ws.Cell(row, 5).Value = 0;
            ws.Cell(row, 6).Value = ""; // Sin formato específico
            ws.Cell(row, 7).Value = "";
            ws.Cell(row, 8).Value = "No";
            row++;

            // Ejemplo 9: DNI - Obligatorio
            ws.Cell(row, 1).Value = 9;
            ws.Cell(row, 2).Value = "DNI";
            ws.Cell(row, 3).Value = "DNI"; // Tipo de dato específico para DNI
            ws.Cell(row, 4).Value = 8;
            ws.Cell(row, 5).Value = 0;
            ws.Cell(row, 6).Value = ""; // Sin formato específico
            ws.Cell(row, 7).Value = "";
            ws.Cell(row, 8).Value = "Sí";
            row++;

            // Ejemplo 10: Fecha de Alta - Campo opcional con formato de fecha
            ws.Cell(row, 1).Value = 10;
            ws.Cell(row, 2).Value = "Fecha_Alta";
            ws.Cell(row, 3).Value = "Fecha";
            ws.Cell(row, 4).Value = 10;
            ws.Cell(row, 5).Value = 0;
            // The length of 10 equals the character count of this format: dd (2) + / (1) + MM (2)
            // + / (1) + yyyy (4) = 10.
            ws.Cell(row, 6).Value = "dd/MM/yyyy";
            ws.Cell(row, 7).Value = "";
            ws.Cell(row, 8).Value = "No";
            row++;

            // Ajustar ancho de columnas
            ws.Columns().AdjustToContents();

            // Hoja de instrucciones
            var wsHelp = wb.Worksheets.Add("Instrucciones");

            wsHelp.Cell(1, 1).Value = "INSTRUCCIONES PARA CREAR ARCHIVO DE REGLAS";
            wsHelp.Cell(1, 1).Style.Font.Bold = true;
            wsHelp.Cell(1, 1).Style.Font.FontSize = 14;

            // Starting at 3 leaves row 2 blank under the title. Each r++ writes to the current row
            // and then advances, so the eight column descriptions fill rows 3 to 10.
            int r = 3;
            wsHelp.Cell(r++, 1).Value = "Columna A - Orden: Número que indica la posición de la columna (1, 2, 3...)";
            wsHelp.Cell(r++, 1).Value = "Columna B - Nombre Columna: Nombre descriptivo de la columna de destino";
            wsHelp.Cell(r++, 1).Value = "Columna C - Tipo de Dato: Numérico, Texto, Email, Teléfono, CUIT, DNI, Fecha, etc.";
            wsHelp.Cell(r++, 1).Value = "Columna D - Longitud: Cantidad máxima de caracteres permitidos";
            wsHelp.Cell(r++, 1).Value = "Columna E - Decimales: Solo para tipos numéricos, cantidad de decimales";
            wsHelp.Cell(r++, 1).Value = "Columna F - Formato: Formato de fecha (ddMMyyyy) u otras observaciones para validación";
            wsHelp.Cell(r++, 1).Value = "Columna G - Valores Permitidos: Lista separada por comas (Valor: Descripción) o 'Según tabla: archivo.xlsx'";
            wsHelp.Cell(r++, 1).Value = "Columna H - Requerido: 'Sí' si el campo es obligatorio, 'No' si es opcional";
            // After the descriptions r is 11. Adding 2 leaves rows 11 and 12 blank, so the list
            // example starts at row 13. The same step later leaves rows 15 and 16 blank before the
            // table example.
            r += 2;

            wsHelp.Cell(r++, 1).Value = "EJEMPLO DE VALORES PERMITIDOS CON LISTA:";
            wsHelp.Cell(r++, 1).Value = "A: Activo, I: Inactivo, P: Pendiente";
            r += 2;

            wsHelp.Cell(r++, 1).Value = "EJEMPLO DE VALORES PERMITIDOS CON TABLA EXTERNA:";
            wsHelp.Cell(r++, 1).Value = "Según tabla: provincias.xlsx";
            wsHelp.Cell(r++, 1).Value = "(El archivo provincias.xlsx debe estar en la carpeta Resources)";

            wsHelp.Columns().AdjustToContents();

            // Saved only after both sheets exist. Sheets keep their creation order, so "Reglas"
            // comes before "Instrucciones".
            wb.SaveAs(outputPath);
        }

        /// <summary>
        /// Writes a Valor/Descripción header and the 23 code/name pairs below into rows 2 to 24, in
        /// array order.
        /// </summary>
        public static void GenerateAllowedValuesTemplate(string outputPath)
        {
            using var wb = new XLWorkbook();

            var ws = wb.Worksheets.Add("Valores");

            // Encabezados
            ws.Cell(1, 1).Value = "Valor";
            ws.Cell(1, 2).Value = "Descripción";

            // A1:B1 covers exactly the two headers written above.
            var headerRange = ws.Range(1, 1, 1, 2);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightGreen;
            headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            // Ejemplo: Provincias Argentinas
            var provincias = new[]
            {
                ("BA", "Buenos Aires"),
                ("CA", "Catamarca"),
                ("CH", "Chaco"),
                ("CT", "Chubut"),
                ("CB", "Córdoba"),
                ("CR", "Corrientes"),
                ("ER", "Entre Ríos"),
                ("FO", "Formosa"),
                ("JY", "Jujuy"),
                ("LP", "La Pampa"),
                ("LR", "La Rioja"),
                ("MZ", "Mendoza"),
                ("MI", "Misiones"),
                ("NQ", "Neuquén"),
                ("RN", "Río Negro"),
                ("SA", "Salta"),
                ("SJ", "San Juan"),
                ("SL", "San Luis"),
                ("SC", "Santa Cruz"),
                ("SF", "Santa Fe"),
                ("SE", "Santiago del Estero"),
                ("TF", "Tierra del Fuego"),
                ("TU", "Tucumán")
            };

            int row = 2;
            // Deconstructs each tuple, putting the code in column A and the name in column B.
            foreach (var (valor, descripcion) in provincias)
            {
                ws.Cell(row, 1).Value = valor;
                ws.Cell(row, 2).Value = descripcion;
                row++;
            }

            ws.Columns().AdjustToContents();
            wb.SaveAs(outputPath);
        }

        public static void GenerateAllTemplates(string rulesFolder, string tablesFolder)
        {
            // Crear carpetas si no existen
            if (!Directory.Exists(rulesFolder))
                Directory.CreateDirectory(rulesFolder);

            if (!Directory.Exists(tablesFolder))
                Directory.CreateDirectory(tablesFolder);

            // Generar plantilla de reglas
            string rulesPath = Path.Combine(rulesFolder, "PLANTILLA_REGLAS.xlsx");
            GenerateRulesTemplate(rulesPath);

            // Generar tabla de ejemplo
            string tablePath = Path.Combine(tablesFolder, "provincias.xlsx");
            GenerateAllowedValuesTemplate(tablePath);
        }
    }
}
