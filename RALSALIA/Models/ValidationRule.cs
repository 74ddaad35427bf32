using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace RALSALIA.Models
{
    public class ValidationRule
    {
        public string ColumnName { get; set; } = string.Empty;
        public DataType DataType { get; set; }
        public bool IsRequired { get; set; }
        public int MaxLength { get; set; }       // 0 = no constraint. For decimals, this is total length.
        public int DecimalPlaces { get; set; }
        public string RegexPattern { get; set; } // For advanced users to enter regex
        public List<string> AllowedValues { get; set; } = new List<string>();
        public string AllowedValuesDisplay { get; set; }
        public string DefaultValue { get; set; }
        public bool AllowAlphanumeric { get; set; } = true;
        public bool AllowSpecialChars { get; set; } = true;
        public bool AllowOnlyLetters { get; set; } = false;
        public bool AllowOnlyNumbers { get; set; } = false;
        public string NumericDecimalSeparator { get; set; } = ",";
        public string DateFormat { get; set; }

        /// <summary>
        /// Returns the decimal separator to use for output.
        /// If DataType is explicitly NumericWithDecimalComma/NumericWithDecimalPoint, returns the corresponding separator.
        /// Otherwise, uses NumericDecimalSeparator if not null/empty, otherwise the provided decimalSeparator.
        /// </summary>
        private string GetOutputDecimalSeparator(string decimalSeparator)
        {
            // Side effect: the two explicit decimal types also overwrite NumericDecimalSeparator,
            // so the property and the returned separator agree afterwards.
            if (DataType == DataType.NumericWithDecimalComma)
            {
                NumericDecimalSeparator = ",";
                return ",";
            }
            if (DataType == DataType.NumericWithDecimalPoint)
            {
                NumericDecimalSeparator = ".";
                return ".";
            }
            // Any configured separator other than "," or "." is ignored; the argument is used
            // instead, and "," when that is blank too.
            if (!string.IsNullOrWhiteSpace(NumericDecimalSeparator))
            {
                if (NumericDecimalSeparator == "," || NumericDecimalSeparator == ".")
                    return NumericDecimalSeparator;
            }
            if (!string.IsNullOrWhiteSpace(decimalSeparator))
                return decimalSeparator;
            return ",";
        }

        /// <summary>
        /// Extracts the value code from a formatted string (e.g., "01: Mercado interno" -> "01")
        /// </summary>
        public static string ExtractValueCode(string value)
        {
            // Null, empty and whitespace-only input is returned unchanged, not trimmed.
            if (string.IsNullOrWhiteSpace(value))
                return value;

            // Check if it's in "CODE: Description" format
            var separatorIndex = value.IndexOf(": ");
            // Only the first ": " splits, and not at index 0: "A: B: C" gives "A", while ": X"
            // stays whole.
            if (separatorIndex > 0)
            {
                return value.Substring(0, separatorIndex).Trim();
            }

            return value.Trim();
        }

        /// <summary>
        /// Finds a full value by its code from the AllowedValues list
        /// </summary>
        public string FindFullValueByCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code) || !AllowedValues.Any())
                return code;

            // Takes the first entry whose code matches, ignoring case; with no match the code
            // comes back as given.
            return AllowedValues.FirstOrDefault(v => ExtractValueCode(v).Equals(code, StringComparison.OrdinalIgnoreCase)) ?? code;
        }

        /// <summary>
        /// Validates the input value against the rule.
        /// </summary>
        public (bool IsValid, string Error, string Value) Validate(object value, string decimalSeparator = ",")
        {
            // Null becomes empty, and surrounding whitespace never reaches any later check.
            var stringValue = value?.ToString()?.Trim() ?? string.Empty;

            // Check required
            if (IsRequired && string.IsNullOrWhiteSpace(stringValue))
            {
                // Required is checked before the default, so a required empty field fails even
                // when DefaultValue is set.
                return (false, $"Campo requerido '{ColumnName}' está vacío", stringValue);
            }

            // If value is empty and not required, apply default if available
            if (string.IsNullOrWhiteSpace(stringValue))
            {
                if (!string.IsNullOrEmpty(DefaultValue))
                {
                    // The default only gets padding or truncation; it is not type-transformed,
                    // matched against AllowedValues or tested by RegexPattern.
                    var defaultTransformed = ApplyLengthFormatting(DefaultValue, DataType);
                    return (true, string.Empty, defaultTransformed);
                }
                return (true, string.Empty, string.Empty);
            }

            // Check AllowedValues first (if specified, this has priority over data type)
            if (AllowedValues.Any())
            {
                // Try to match by code first (for "CODE: Description" format)
                string extractedCode = ExtractValueCode(stringValue);

                // Check if the value matches any allowed value
                string? matchedValue = null;
                // Match order is code, then description, then full text; the first stage that hits
                // wins, and within a stage the earliest list entry.
                bool found = false;

                // First, try to match by extracted code (case-insensitive)
                matchedValue = AllowedValues.FirstOrDefault(av =>
                    ExtractValueCode(av).Equals(extractedCode, StringComparison.OrdinalIgnoreCase));
                if (matchedValue != null)
                    found = true;

                // If not found by code, try to match by description part (for descriptions)
                if (!found)
                {
                    matchedValue = AllowedValues.FirstOrDefault(av =>
                    {
                        var sepIdx = av.IndexOf(": ");
                        // Requires at least one character after ": ", so entries ending in the
                        // separator never match by description.
                        if (sepIdx > 0 && sepIdx < av.Length - 2)
                        {
                            var desc = av.Substring(sepIdx + 2).Trim();
                            return desc.Equals(stringValue, StringComparison.OrdinalIgnoreCase);
                        }
                        return false;
                    });
                    if (matchedValue != null)
                        found = true;
                }

                // Also check if the user typed the exact full value
                if (!found)
                {
                    matchedValue = AllowedValues.FirstOrDefault(av =>
                        av.Equals(stringValue, StringComparison.OrdinalIgnoreCase));
                    if (matchedValue != null)
                        found = true;
                }

                if (!found)
                {
                    return (false, $"Valor '{stringValue}' no está en la lista de valores permitidos", stringValue);
                }

                // Returns the whole list entry, such as the full "CODE: Description", and skips
                // type transformation, regex and length formatting.
                return (true, string.Empty, matchedValue);
            }

            // Transform the value according to its data type
            var transformed = TransformByDataType(stringValue, decimalSeparator);

            // Validate against regex if specified
            if (!string.IsNullOrEmpty(RegexPattern) && !Regex.IsMatch(transformed, RegexPattern))
            {
                // The pattern is tested on the transformed value before padding, so filler zeros
                // or spaces never affect the match.
                return (false, $"Valor '{transformed}' no cumple con el patrón esperado", transformed);
            }

            // Apply length formatting based on data type
            transformed = ApplyLengthFormatting(transformed, DataType);

            return (true, string.Empty, transformed);
        }

        /// <summary>
        /// Applies length formatting based on data type (padding, folding, truncation).
        /// Special handling for decimal times: treat MaxLength as total length including separator and decimals.
        /// </summary>
        private string ApplyLengthFormatting(string value, DataType dataType)
        {
            // Zero or negative MaxLength leaves the value as transformed.
            if (MaxLength <= 0)
            {
                // No constraint specified - no transformation
                return value;
            }

            // Types that should be treated as numeric-fixed behavior
            if (dataType == DataType.Numeric || dataType == DataType.Number || dataType == DataType.Integer ||
                dataType == DataType.NumericWithDecimalComma || dataType == DataType.NumericWithDecimalPoint)
            {
                // If DecimalPlaces specified, treat MaxLength as total fixed length including decimals and separator
                if (DecimalPlaces > 0)
                {
                    // Use the helper to determine the correct output separator
                    var outputSep = GetOutputDecimalSeparator(NumericDecimalSeparator);
                    // Here MaxLength counts integer digits, separator and decimals together.
                    return FormatDecimalFixedLength(value, MaxLength, DecimalPlaces, outputSep);
                }

                // Non-decimal numeric: preserve leading zeros by left-padding with '0' or truncating
                if (value.Length > MaxLength)
                {
                    // Numeric values keep their rightmost characters: MaxLength 4 turns "12345"
                    // into "2345" and "7" into "0007".
                    value = value.Substring(value.Length - MaxLength);
                }
                else if (value.Length < MaxLength)
                {
                    value = value.PadLeft(MaxLength, '0');
                }
            }
            else
            {
                // Non-numeric: simple truncation/padding
                if (value.Length > MaxLength)
                {
                    // Text keeps its leftmost characters and is padded right with spaces:
                    // MaxLength 4 gives "ABCDEF" -> "ABCD", "AB" -> "AB  ".
                    value = value.Substring(0, MaxLength);
                }
                else if (value.Length < MaxLength)
                {
                    value = value.PadRight(MaxLength, ' ');
                }
            }

            return value;
        }

        /// <summary>
        /// Transforms the value according to its data type
        /// </summary>
        private string TransformByDataType(string value, string decimalSeparator)
        {
            // Numeric-like types share one path; String uses character filtering.
            return DataType switch
            {
                DataType.Numeric or DataType.Number or DataType.Integer
                    or DataType.NumericWithDecimalComma or DataType.NumericWithDecimalPoint
                    => TransformNumeric(value, decimalSeparator),
                DataType.Date or DataType.DateTime
                    => TransformDate(value),
                DataType.DateDDMMYYYY
                    => TransformDateDDMMYYYY(value),
                DataType.DateYYYYMMDD
                    => TransformDateYYYYMMDD(value),
                DataType.Email
                    => TransformEmail(value),
                DataType.Phone
                    => TransformPhone(value),
                DataType.CUIT or DataType.DNI or DataType.ID
                    => TransformIdentifier(value),
                _ => TransformString(value)
            };
        }

        /// <summary>
        /// Transforms string value - removes invalid characters based on rules
        /// </summary>
        private string TransformString(string value)
        {
            // Flags are checked in the order letters, numbers, alphanumeric; the first true one
            // decides and the rest are ignored.
            if (AllowOnlyLetters)
            {
                return new string(value.Where(char.IsLetter).ToArray());
            }

            if (AllowOnlyNumbers)
            {
                return new string(value.Where(char.IsDigit).ToArray());
            }

            if (AllowAlphanumeric && !AllowSpecialChars)
            {
                // Whitespace is kept here alongside letters and digits.
                return new string(value.Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c)).ToArray());
            }
            return value;
        }

        /// <summary>
        /// Transforms numeric value - ensures proper format.
        /// If a decimal separator is specified (either via DataType or NumericDecimalSeparator), output will use that separator.
        /// Otherwise, converts decimal separator: if decimalSeparator is ',', set culture to comma;
        /// if '.', remove thousand separators.
        /// </summary>
        private string TransformNumeric(string value, string decimalSeparator)
        {
            // Extract only digits and decimal separators
            var cleanValue = new string(value.Where(c => char.IsDigit(c) || c == '.' || c == ',').ToArray());

            // Only digits, '.' and ',' survive, so signs and other symbols are dropped before
            // parsing; with none of these the input is returned as given.
            if (string.IsNullOrWhiteSpace(cleanValue))
            {
                return value;
            }

            // Normalize numeric value based on input decimalSeparator
            if (decimalSeparator == ",")
            {
                // With "," as input separator every comma becomes a point, so "12,5" parses as
                // 12.5. Input holding both marks then fails to parse and is returned as given.
                cleanValue = cleanValue.Replace(',', '.');
            }
            else // "."
            {
                // With "." commas are thousands marks and removed: "1,234.5" becomes "1234.5".
                cleanValue = cleanValue.Replace(",", "");
            }

            if (decimal.TryParse(cleanValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var numericValue))
            {
                if (DecimalPlaces > 0)
                {
                    // Determine desired output separator based on DataType or NumericDecimalSeparator
                    var outputSep = GetOutputDecimalSeparator(decimalSeparator);
                    // Default midpoint rounding is to even: 2.345 at two places gives 2.34, not
                    // 2.35.
                    var rounded = Math.Round(numericValue, DecimalPlaces);
                    return rounded.ToString($"F{DecimalPlaces}", CultureInfo.InvariantCulture).Replace(".", outputSep);
                }
                else
                {
                    // Integer parsing with floor for positive, ceiling for negative
                    var intValue = decimal.Truncate(numericValue);
                    // The fraction is dropped: 12.9 becomes "12".
                    return intValue.ToString("0", CultureInfo.InvariantCulture);
                }
            }

            return value;
        }

        /// <summary>
        /// Formats a decimal value to a fixed total length including decimals and separator.
        /// totalLength: total length of the resulting string (including digits, separator and decimals)
        /// decimalPlaces: number of decimals
        /// decimalSeparator: "," or "."
        /// </summary>
        private string FormatDecimalFixedLength(string value, int totalLength, int decimalPlaces, string decimalSeparator)
        {
            // Example: totalLength 8, 2 decimals, ",": "1234,5" -> 1234.50 -> integer part padded
            // to 5 digits -> "01234,50".
            if (totalLength <= 0)
                return value;

            // Normalize input to invariant decimal string (invariant expects '.')
            var normalized = value.Replace(",", ".");

            // Unparsable input is returned untouched; parsed values round midpoints away from
            // zero, unlike TransformNumeric.
            if (!decimal.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out var numeric))
            {
                return value; // cannot parse
            }

            // Round to required decimal places (round, don't truncate/fold)
            var rounded = Math.Round(numeric, decimalPlaces, MidpointRounding.AwayFromZero);

            // Format maintaining decimals
            var formatted = rounded.ToString($"F{decimalPlaces}", CultureInfo.InvariantCulture);
            // Convert to desired separator string
            formatted = formatted.Replace(".", decimalSeparator);

            // Now ensure total length by left padding integer part with zeros
            int requiredIntDigits = Math.Max(0, totalLength - decimalPlaces - 1); // minus separator
            if (decimalPlaces == 0)
            {
                requiredIntDigits = totalLength; // no separator when no decimals
            }

            // Splits on the separator's first character; the F format emits at most one separator,
            // so parts[1] holds the decimals.
            var parts = formatted.Split(decimalSeparator[0]);
            var intPart = parts[0];
            var decPart = decimalPlaces > 0 ? parts[1] : string.Empty;

            // If required length is zero or negative, force only decimal part
            if (requiredIntDigits == 0)
            {
                // When totalLength leaves no room for integer digits the integer part is dropped:
                // totalLength 3 with 2 decimals turns 7.5 into ",50".
                intPart = string.Empty;
            }
            else
            {
                // If integer part is longer than required, keep rightmost digits
                if (intPart.Length > requiredIntDigits)
                {
                    // Oversized integers keep their rightmost digits: 123456.78 at totalLength 8
                    // becomes "23456,78".
                    intPart = intPart.Substring(intPart.Length - requiredIntDigits);
                }

                // Pad integer part with zeros to required length
                if (requiredIntDigits > 0 && intPart.Length < requiredIntDigits)
                {
                    intPart = intPart.PadLeft(requiredIntDigits, '0');
                }
            }

            // Ensure decimal part has exactly decimalPlaces and include separator only when decimalPlaces > 0
            if (decimalPlaces > 0)
            {
                decPart = decPart.PadRight(decimalPlaces, '0');
                decPart = decPart.Substring(0, decimalPlaces);

                var result = intPart + decimalSeparator + decPart;
                // If result shorter than totalLength, left-pad the whole string with zeros
                if (result.Length < totalLength)
                {
                    result = result.PadLeft(totalLength, '0');
                }
                return result;
            }
            else
            {
                // No decimals: ensure leading zeros to reach totalLength
                return intPart.PadLeft(totalLength, '0');
            }
        }

        /// <summary>
        /// Transforms date value - attempts to parse and formats
        /// </summary>
        private string TransformDate(string value)
        {
            // Parsing uses the current culture, so the day/month order of ambiguous input follows
            // machine settings; unparsable text is returned unchanged.
            if (DateTime.TryParse(value, out var date))
            {
                if (!string.IsNullOrEmpty(DateFormat))
                {
                    return date.ToString(DateFormat);
                }

                // Without DateFormat the output is year-month-day with hyphens.
                return date.ToString("yyyy-MM-dd");
            }

            return value;
        }

        private string TransformDateDDMMYYYY(string value)
        {
            return TransformStrictEightDigitDate(value, "ddMMyyyy", yearFirst: false);
        }

        private string TransformDateYYYYMMDD(string value)
        {
            return TransformStrictEightDigitDate(value, "yyyyMMdd", yearFirst: true);
        }

        private string TransformStrictEightDigitDate(string value, string outputFormat, bool yearFirst)
        {
            // An eight-digit value that forms a real calendar date is returned exactly as typed,
            // with no reformatting.
            if (value.Length == 8 && value.All(char.IsDigit))
            {
                int year, month, day;
                if (yearFirst)
                {
                    year = int.Parse(value.Substring(0, 4));
                    month = int.Parse(value.Substring(4, 2));
                    day = int.Parse(value.Substring(6, 2));
                }
                else
                {
                    day = int.Parse(value.Substring(0, 2));
                    month = int.Parse(value.Substring(2, 2));
                    year = int.Parse(value.Substring(4, 4));
                }

                try
                {
                    // Throws for impossible parts such as month 13; such input then goes through
                    // the general parse.
                    _ = new DateTime(year, month, day);
                    return value;
                }
                catch
                {
                    // Fallback to generic parse below
                }
            }

            // Other forms are parsed with the current culture and rewritten as eight digits;
            // unparsable input is returned unchanged.
            if (DateTime.TryParse(value, out var date))
            {
                return date.ToString(outputFormat);
            }

            return value;
        }

        /// <summary>
        /// Transforms email value - lowercase
        /// </summary>
        private string TransformEmail(string value)
        {
            // Lowercasing follows the current culture; the address format is not checked here,
            // only RegexPattern can reject it.
            return value.ToLower().Trim();
        }

        /// <summary>
        /// Transforms phone value - keeps only digits, dashes, parentheses and spaces
        /// </summary>
        private string TransformPhone(string value)
        {
            // A leading '+' and any letters are removed with the other symbols.
            return new string(value.Where(c => char.IsDigit(c) || c == '(' || c == ')' || c == '-' || c == ' ').ToArray());
        }

        /// <summary>
        /// Transforms identifier (CUIT, DNI, ID) - keeps only digits, 'K'/'k' and hyphens
        /// </summary>
        private string TransformIdentifier(string value)
        {
            // Only 'K'/'k' survives among letters; digits are not checked against any checksum.
            return new string(value.Where(c => char.IsDigit(c) || c == 'K' || c == 'k' || c == '-').ToArray());
        }

        /// <summary>
        /// Checks if value is numeric
        /// </summary>
        private bool IsNumericValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // Permite separador decimal por comas o puntos, pero no separadores de miles
            // Primero, normaliza las comas a punto
            value = value.Replace(',', '.');

            // Ahora busca solo dígitos y opcionalmente un punto decimal
            return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out _);
        }
    }
}
