using System;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Media;

namespace UtilidadesValidacion
{
    /// <summary>
    /// Validaciones: Clase para validar campos de entrada de texto según un tipo de dato, longitud y formato.
    /// Utiliza expresiones regulares y valida datos en campos comunes como correos, CUIT, números y más.
    /// </summary>
    public static class Validaciones
    {
        /// <summary>
        /// Valida el contenido de un <see cref="TextBox"/> según reglas de formato, tipo y longitud.
        /// </summary>
        /// <param name="txt">El control TextBox a validar.</param>
        /// <param name="tipoDato">Tipo de dato esperado (texto, numero, fecha, email, cuit, etc.).</param>
        /// <param name="decimales">Cantidad de decimales permitidos si es un número.</param>
        /// <param name="min">Longitud mínima permitida.</param>
        /// <param name="max">Longitud máxima permitida.</param>
        /// <param name="formato">Formato para validación de fechas (por ejemplo: yyyy-MM-dd).</param>
        /// <returns>Devuelve <c>true</c> si el valor es válido; de lo contrario, <c>false</c>.</returns>
        public static bool ValidarTextBox(TextBox txt, string tipoDato, int decimales = 0, int min = 0, int max = int.MaxValue, string formato = "")
        {
            string valor = txt.Text.Trim();
            bool valido = false;

            // The length check runs on the trimmed text, so surrounding spaces never count toward
            // min or max.
            if (valor.Length < min || valor.Length > max)
            {
                valido = false;
            }
            else
            {
                // An unrecognised type matches no case and leaves valido false, so the field is
                // always marked invalid.
                switch (tipoDato.ToLower())
                {
                    case "texto":
                        valido = true;
                        break;

                    case "alfanumspc":
                        valido = Regex.IsMatch(valor, @"^[a-zA-Z0-9ñÑáéíóúÁÉÍÓÚ\s]+$");
                        break;

                    case "alfanum":
                        valido = Regex.IsMatch(valor, @"^[a-zA-Z0-9ñÑáéíóúÁÉÍÓÚ]+$");
                        break;

                    case "entero":
                        valido = Regex.IsMatch(valor, @"^-?\d+$");
                        break;

                    case "numero":
                        // With decimales 2, "12.5" and "-3.75" pass but "12." and "1,5" fail; only
                        // a dot is accepted as separator.
                        valido = decimales > 0
                            ? Regex.IsMatch(valor, $@"^-?\d+(\.\d{{1,{decimales}}})?$")
                            : Regex.IsMatch(valor, @"^-?\d+$");
                        break;

                    case "cuit":
                        valido = Regex.IsMatch(valor, @"^\d{11}$");
                        break;

                    case "email":
                        valido = Regex.IsMatch(valor, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
                        break;

                    case "nombre":
                        valido = Regex.IsMatch(valor, "^[a-zA-ZñÑáéíóúÁÉÍÓÚ\\s]+$");
                        break;

                    case "licencia":
                        // Here decimales is reused as the block length: with 4, "AB12-CD34" passes
                        // but "AB1-CD34" fails. With 0 every block is empty, so only an empty
                        // value would match, and min and the + quantifiers elsewhere do not apply.
                        string chars = $"^([a-zA-Z0-9]{{{decimales}}})(-[a-zA-Z0-9]{{{decimales}}})*$";
                        valido = Regex.IsMatch(valor, chars) && valor.Length <= max;
                        break;

                    case "fecha":
                        DateTime fecha;
                        // Parsing uses the invariant culture, so month names in formato must be
                        // English.
                        valido = DateTime.TryParseExact(valor, formato, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out fecha);
                        break;
                }
            }

            if (!valido)
            {
                txt.BorderBrush = Brushes.Red;
                txt.BorderThickness = new System.Windows.Thickness(2);
            }
            else
            {
                // ClearValue restores the style or default border instead of fixing a colour, so a
                // valid field looks as it did before any error.
                txt.ClearValue(Control.BorderBrushProperty);
                txt.ClearValue(Control.BorderThicknessProperty);
            }

            return valido;
        }
    }
}
