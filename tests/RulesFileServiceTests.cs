/*
 * Tests RulesFileService, which reads, writes, checks and copies rule workbooks whose eight
 * columns (A to H) are listed in Headers. It also tests TemplateGenerator, which writes a sample
 * rules template and its value tables into the service's RulesFolder and TablesFolder. The
 * template tests load what the generator just wrote, so any change to the template rules or the
 * provinces table shows up here. Some tests write into the application's folders and delete their
 * own files afterwards.
 */
using RALSALIA.Models;
using RALSALIA.Services;
using RALSALIA.Utilities;

namespace RALSALIA.Tests
{
    public class RulesFileServiceTests
    {
        /// <summary>
        /// Column order A to H. The narrow-file test takes only the first five.
        /// </summary>
        private static readonly string[] Headers = { "Orden", "Nombre Columna", "Tipo de Dato", "Longitud", "Decimales", "Formato", "Valores Permitidos", "Requerido" };

        private static (List<ValidationRule> Rules, List<string> Errors) LoadGeneratedTemplate()
        {
            var service = new RulesFileService();
            // Templates are generated first, so the load does not depend on files already in the
            // folders.
            TemplateGenerator.GenerateAllTemplates(service.RulesFolder, service.TablesFolder);
            return service.LoadRulesFromFile(Path.Combine(service.RulesFolder, "PLANTILLA_REGLAS.xlsx"));
        }

        [Fact]
        public void Generated_rules_template_loads_its_ten_rules_with_the_province_table()
        {
            var (rules, errors) = LoadGeneratedTemplate();

            Assert.Empty(errors);
            Assert.Equal(new[] { "Codigo_Cliente", "Nombre_Cliente", "Estado", "Provincia", "Monto", "Email", "Telefono", "CUIT", "DNI", "Fecha_Alta" }, rules.Select(r => r.ColumnName));
            var provincia = rules.Single(r => r.ColumnName == "Provincia");
            // Column G reads "Según tabla: provincias.xlsx", so the allowed values are loaded from
            // that table: 23 "code: description" entries. The original text is kept as
            // AllowedValuesDisplay.
            Assert.Equal(23, provincia.AllowedValues.Count);
            Assert.Equal("BA: Buenos Aires", provincia.AllowedValues[0]);
            Assert.Equal("Según tabla: provincias.xlsx", provincia.AllowedValuesDisplay);
            Assert.Equal("dd/MM/yyyy", rules.Single(r => r.ColumnName == "Fecha_Alta").DateFormat);
        }

        [Fact]
        public void Template_state_code_is_accepted_and_exported_as_its_code()
        {
            var estado = LoadGeneratedTemplate().Rules.Single(r => r.ColumnName == "Estado");

            // "A" matches the code of "A: Activo", and Validate returns the whole entry.
            var (isValid, error, value) = estado.Validate("A");

            Assert.True(isValid, error);
            Assert.Equal("A: Activo", value);
            // ExtractValueCode takes the code before ": " back out of the entry.
            Assert.Equal("A", ValidationRule.ExtractValueCode(value));
        }

        [Fact]
        public void Saved_rules_load_back_the_same_for_every_type_label()
        {
            using var folder = new TempFolder();
            var service = new RulesFileService();
            // One rule per DataType value. Length, decimals (cycling 0, 1, 2) and required
            // (alternating) vary with the index, so the rows differ.
            var rules = Enum.GetValues<DataType>()
                .Select((t, i) => new ValidationRule { ColumnName = $"Col{i}", DataType = t, MaxLength = 10 + i, DecimalPlaces = i % 3, IsRequired = i % 2 == 0 })
                .ToList();
            rules[0].AllowedValues = new List<string> { "01: Uno", "02: Dos" };
            rules.Single(r => r.DataType == DataType.Date).DateFormat = "dd/MM/yyyy";
            var path = folder.PathOf("reglas.xlsx");

            service.SaveRulesToFile(path, rules);
            var (loaded, errors) = service.LoadRulesFromFile(path);

            Assert.Empty(errors);
            // Every type reads back unchanged except Number, which loads as Numeric.
            Assert.Equal(rules.Select(r => (r.ColumnName, r.DataType == DataType.Number ? DataType.Numeric : r.DataType, r.MaxLength, r.DecimalPlaces, r.IsRequired, r.DateFormat)),
                         loaded.Select(r => (r.ColumnName, r.DataType, r.MaxLength, r.DecimalPlaces, r.IsRequired, r.DateFormat)));
            Assert.Equal(rules[0].AllowedValues, loaded[0].AllowedValues);
        }

        [Fact]
        public void Rules_file_problems_are_reported()
        {
            using var folder = new TempFolder();
            var service = new RulesFileService();

            // Only five header columns are present, so the single error is about width and no rows
            // are checked.
            var narrow = folder.Workbook("angosto.xlsx", "Reglas", Headers.Take(5).ToArray<object?>());
            var (narrowValid, narrowErrors) = service.ValidateRulesFileStructure(narrow);
            Assert.False(narrowValid);
            Assert.Equal("El archivo debe tener al menos 8 columnas (A-H). Encontradas: 5", Assert.Single(narrowErrors));

            // Data starts at sheet row 2. Row 2's unknown type and non-numeric length are reported
            // in that order, and row 3 names a missing table file. "Letras" on row 4 raises no
            // error.
            var wrong = folder.Workbook("errores.xlsx", "Reglas", Headers.ToArray<object?>(),
                new object?[] { 1, "Codigo", "Desconocido", "abc", 0, "", "", "Sí" },
                new object?[] { 2, "Provincia", "Texto", 2, 0, "", "Según tabla: no_existe.xlsx", "No" },
                new object?[] { 3, "Nombre", "Letras", 20, 0, "", "", "No" });
            var (wrongValid, wrongErrors) = service.ValidateRulesFileStructure(wrong);
            Assert.False(wrongValid);
            Assert.Equal(new[]
            {
                "Fila 2: Tipo de dato no reconocido 'Desconocido'.",
                "Fila 2: Longitud inválida 'abc'. Debe ser un número.",
                "Fila 3: Archivo de valores permitidos no encontrado: 'no_existe.xlsx'"
            }, wrongErrors);

            // A unique name keeps an earlier copy from interfering.
            var name = $"copia_{Guid.NewGuid():N}.xlsx";
            try
            {
                // The copy does not check structure, so the invalid file copies. A second copy
                // under the same name is refused even though its source differs.
                Assert.True(service.CopyFileToResources(wrong, name).Success);
                var (copied, message) = service.CopyFileToResources(narrow, name);
                Assert.False(copied);
                Assert.StartsWith("Ya existe un archivo", message);
                Assert.Contains(name, service.GetAvailableRulesFiles());
            }
            finally
            {
                // The copy lives in RulesFolder, outside the temp folder, so it is removed here.
                File.Delete(Path.Combine(service.RulesFolder, name));
            }
        }
    }
}
