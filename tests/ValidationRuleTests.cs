/*
 * Checks ValidationRule.Validate, which returns whether an input passes, an error message, and the
 * value as it would be stored. Check runs one case. It compares the stored value when a pass is
 * expected and the message when a failure is expected, using a comma as the default decimal
 * separator.
 */
using RALSALIA.Models;

namespace RALSALIA.Tests
{
    public class ValidationRuleTests
    {
        private static void Check(ValidationRule rule, string input, bool valid, string expected, string decimalSeparator = ",")
        {
            var (isValid, error, value) = rule.Validate(input, decimalSeparator);
            // Puts the error text in the failure message, so an unexpected result shows the
            // reason.
            Assert.True(valid == isValid, $"'{input}': {error}");
            Assert.Equal(expected, valid ? value : error);
        }

        [Fact]
        public void Empty_values_are_required_or_take_the_default()
        {
            // Whitespace-only input counts as empty, and a required rule fails even when a default
            // is set.
            Check(new ValidationRule { ColumnName = "Codigo", IsRequired = true, DefaultValue = "X" }, "  ", false, "Campo requerido 'Codigo' está vacío");
            // The default replaces the empty input and is space-padded to MaxLength, so "AR"
            // becomes "AR  ".
            Check(new ValidationRule { ColumnName = "Pais", DefaultValue = "AR", MaxLength = 4 }, "", true, "AR  ");
            Check(new ValidationRule { ColumnName = "Pais" }, "", true, "");
        }

        [Theory]
        [InlineData("a", true, "A: Activo")]
        [InlineData("inactivo", true, "I: Inactivo")]
        [InlineData("p: pendiente", true, "P: Pendiente")]
        [InlineData("X", false, "Valor 'X' no está en la lista de valores permitidos")]
        public void Allowed_values_match_by_code_description_or_full_text(string input, bool valid, string expected)
        {
            // Matching ignores case and accepts the code, the description or the full entry. The
            // whole entry comes back even though it is longer than MaxLength 1.
            var rule = new ValidationRule { ColumnName = "Estado", MaxLength = 1, AllowedValues = { "A: Activo", "I: Inactivo", "P: Pendiente" } };
            Check(rule, input, valid, expected);
        }

        [Fact]
        public void Numbers_are_padded_truncated_and_given_a_fixed_length_with_decimals()
        {
            var integer = new ValidationRule { DataType = DataType.Numeric, MaxLength = 5 };
            // 42 is zero-padded to 5 characters. 1234567 keeps its rightmost 5 digits, 34567. The
            // decimals of 12,9 are dropped rather than rounded.
            Check(integer, "42", true, "00042");
            Check(integer, "1234567", true, "34567");
            Check(integer, "12,9", true, "00012");

            var amount = new ValidationRule { DataType = DataType.Numeric, MaxLength = 8, DecimalPlaces = 2 };
            // With 2 decimals, the width of 8 is 5 integer digits, a comma and 2 decimals. With
            // "." as the separator, the comma in "1,234.5" is read as a thousands mark, and the
            // output still uses a comma.
            Check(amount, "1234,5", true, "01234,50");
            Check(amount, "1,234.5", true, "01234,50", ".");
            // This type writes a point. 7,25 is cut to one decimal as 7.2, then zero-padded to 6
            // characters.
            Check(new ValidationRule { DataType = DataType.NumericWithDecimalPoint, MaxLength = 6, DecimalPlaces = 1 }, "7,25", true, "0007.2");
        }

        [Theory]
        [InlineData(DataType.DateDDMMYYYY, "31122024", "31122024")]
        [InlineData(DataType.DateDDMMYYYY, "2024-12-31", "31122024")]
        [InlineData(DataType.DateYYYYMMDD, "20241231", "20241231")]
        [InlineData(DataType.DateYYYYMMDD, "2024-12-31", "20241231")]
        public void Eight_digit_dates_are_kept_or_rewritten(DataType type, string input, string expected)
        {
            // An eight-digit input is kept as is, and an ISO date is rewritten in the rule's digit
            // order.
            Check(new ValidationRule { DataType = type }, input, true, expected);
        }

        [Fact]
        public void Text_filters_regex_and_type_transforms_apply()
        {
            // Letters-only drops digits and the hyphen. No special characters keeps letters,
            // digits and spaces. A regex mismatch is an error. CUIT strips dots, slash and spaces
            // but keeps the letter's case. Phone drops "+". Email is trimmed and lowercased.
            Check(new ValidationRule { AllowOnlyLetters = true }, "Ab1-c", true, "Abc");
            Check(new ValidationRule { AllowSpecialChars = false }, "A-b 1!", true, "Ab 1");
            Check(new ValidationRule { RegexPattern = @"^\d+$" }, "12a", false, "Valor '12a' no cumple con el patrón esperado");
            Check(new ValidationRule { DataType = DataType.CUIT }, "20.12345678/6 k", true, "20123456786k");
            Check(new ValidationRule { DataType = DataType.Phone }, "+54 (11) 4444-5555", true, "54 (11) 4444-5555");
            Check(new ValidationRule { DataType = DataType.Email }, " Ana@Mail.COM ", true, "ana@mail.com");
        }
    }
}
