using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using RALSALIA.Models;

namespace RALSALIA.Services
{
    /// <summary>
    /// Servicio para parsing inteligente de direcciones postales argentinas
    /// </summary>
    public class AddressParsingService
    {
        // Tipos de calle comunes en Argentina
        private static readonly string[] TiposCalle = new[]
        {
            "av\\.", "av", "avenida", "calle", "c\\.", "pasaje", "pje\\.", "pje",
            "bv\\.", "bv", "boulevard", "camino", "ruta", "autopista",
            "diagonal", "paseo", "circunvalacion", "circunvalación", "acceso"
        };

        // Patrones para piso/departamento
        private static readonly string[] PatronesPiso = new[]
        {
            @"(?:piso|\bp\.?|°)\s*(\d+)",
            @"(\d+)\s*(?:piso|p\b\.?|°)",
            @"(\d+)(?:er|do|ro|to|mo)\s*(?:piso)?"
        };

        private static readonly string[] PatronesDepartamento = new[]
        {
            @"(?:departamento|dto\.?|dpto\.?|depto\.?|dep\.?)\s*([a-zA-Z0-9]+)",
            @"\b(\d+)\s+([a-zA-Z])\s*$", // Número seguido de letra al final (ej: "455 B")
            @"unidad\s*([a-zA-Z0-9]+)"
        };

        /// <summary>
        /// Parsea una dirección completa y separa sus componentes
        /// </summary>
        public AddressComponents ParseAddress(string direccion)
        {
            // DireccionOriginal is never null, so callers can read it even when parsing stops
            // early.
            var resultado = new AddressComponents
            {
                DireccionOriginal = direccion ?? string.Empty
            };

            if (string.IsNullOrWhiteSpace(direccion))
            {
                resultado.MensajeParsing = "Dirección vacía";
                return resultado;
            }

            // Limpiar y normalizar
            string direccionLimpia = direccion.Trim();
            var componentesDetectados = new List<string>();

            try
            {
                // 1. Extraer Localidad (generalmente al final después de una coma)
                var matchLocalidad = Regex.Match(direccionLimpia, @",\s*([^,]+)$");
                if (matchLocalidad.Success)
                {
                    resultado.Localidad = matchLocalidad.Groups[1].Value.Trim();
                    direccionLimpia = direccionLimpia.Substring(0, matchLocalidad.Index).Trim();
                    componentesDetectados.Add("Localidad");
                }

                // 2. Extraer Piso
                foreach (var patron in PatronesPiso)
                {
                    // Only the first pattern that matches is used.
                    var matchPiso = Regex.Match(direccionLimpia, patron, RegexOptions.IgnoreCase);
                    if (matchPiso.Success)
                    {
                        resultado.Piso = matchPiso.Groups[1].Value;
                        // Replace removes every match of that pattern, not only the one whose
                        // digits were kept in Piso.
                        direccionLimpia = Regex.Replace(direccionLimpia, patron, " ", RegexOptions.IgnoreCase).Trim();
                        componentesDetectados.Add("Piso");
                        break;
                    }
                }

                // 3. Extraer Departamento
                foreach (var patron in PatronesDepartamento)
                {
                    // Runs after the floor has been removed, so floor digits cannot be read as a
                    // unit.
                    var matchDepto = Regex.Match(direccionLimpia, patron, RegexOptions.IgnoreCase);
                    if (matchDepto.Success)
                    {
                        // Si el patrón captura 2 grupos (número + letra), tomar la letra como departamento
                        if (matchDepto.Groups.Count > 2 && !string.IsNullOrEmpty(matchDepto.Groups[2].Value))
                        {
                            resultado.Departamento = matchDepto.Groups[2].Value.ToUpperInvariant();
                            // Remover solo la parte del departamento, dejando el número en la calle
                            direccionLimpia = direccionLimpia.Substring(0, matchDepto.Groups[2].Index).Trim();
                        }
                        else
                        {
                            resultado.Departamento = matchDepto.Groups[1].Value.ToUpperInvariant();
                            direccionLimpia = Regex.Replace(direccionLimpia, patron, " ", RegexOptions.IgnoreCase).Trim();
                        }
                        componentesDetectados.Add("Departamento");
                        break;
                    }
                }

                // 4. Extraer Calle y Número
                var parsedNumeric = ParseNumericStreet(direccionLimpia);
                if (parsedNumeric != null)
                {
                    resultado.Calle = parsedNumeric.Calle;
                    resultado.Numero = parsedNumeric.Numero;
                    // The review flag can only come from this numbered-street path.
                    resultado.RequiereRevisionManual = parsedNumeric.RequiereRevisionManual;
                    resultado.RazonRevisionManual = parsedNumeric.RazonRevisionManual;
                    
                    if (!string.IsNullOrEmpty(resultado.Calle))
                        componentesDetectados.Add("Calle");
                    if (!string.IsNullOrEmpty(resultado.Numero))
                        componentesDetectados.Add("Número");
                }
                else
                {
                    // Buscar el primer número de la dirección
                    var matchNumero = Regex.Match(direccionLimpia, @"\b(\d{1,5})\b");
                    if (matchNumero.Success)
                    {
                        resultado.Numero = matchNumero.Groups[1].Value;
                        // Remover el número para dejar solo la calle
                        direccionLimpia = direccionLimpia.Remove(matchNumero.Index, matchNumero.Length).Trim();
                        componentesDetectados.Add("Número");
                    }

                    // El resto es la calle
                    resultado.Calle = Regex.Replace(direccionLimpia, @"\s+", " ").Trim();
                    
                    if (!string.IsNullOrEmpty(resultado.Calle))
                        componentesDetectados.Add("Calle");
                }

                // 5. Evaluar si el parsing fue exitoso
                resultado.ParsingExitoso = ValidarComponentes(resultado); // Mínimo calle y número
                resultado.ComponentesDetectados = string.Join(", ", componentesDetectados);
                
                if (resultado.ParsingExitoso)
                {
                    // The review message takes precedence over the success message.
                    if (resultado.RequiereRevisionManual)
                    {
                        resultado.MensajeParsing = $"⚠ REVISIÓN MANUAL REQUERIDA: {resultado.RazonRevisionManual}";
                    }
                    else
                    {
                        resultado.MensajeParsing = $"Parsing exitoso: detectados {componentesDetectados.Count} componentes";
                    }
                }
                else
                {
                    resultado.MensajeParsing = $"Parsing parcial: solo se detectaron {componentesDetectados.Count} componentes";
                }
            }
            catch (Exception ex)
            {
                resultado.ParsingExitoso = false;
                resultado.MensajeParsing = $"Error en parsing: {ex.Message}";
                resultado.Calle = direccion; // Fallback: todo en calle
            }

            return resultado;
        }

        /// <summary>
        /// Intenta interpretar formatos comunes de calles numeradas, ej: "Calle 15 1114" o "Calle 19 y 36 837" o "Calle 44 entre 16 y 15 1006"
        /// </summary>
        private AddressComponents ParseNumericStreet(string text)
        {
            // Returns a result with an empty Numero and the review flag set when the street is
            // numbered but ambiguous. Returns null when the text is not of this form at all.
            if (string.IsNullOrWhiteSpace(text))
                return null;

            // Verificar si comienza con la palabra "Calle" o "calle"
            var matchStart = Regex.Match(text, @"^(calle|Calle)\s+(.+)$", RegexOptions.IgnoreCase);
            if (!matchStart.Success)
                return null;

            string remainder = matchStart.Groups[2].Value.Trim();
            var comp = new AddressComponents();

            // Patrón 1: <número_de_calle> <altura>
            var matchSimple = Regex.Match(remainder, @"^(\d{1,5})\s+(\d{1,5})$");
            if (matchSimple.Success)
            {
                comp.Calle = "Calle " + matchSimple.Groups[1].Value;
                comp.Numero = matchSimple.Groups[2].Value;
                return comp;
            }

            // Patrón 2: con formato "23 y 56 123" (Calle de esquina 1, y de esquina 2, y altura)
            var matchEsquina = Regex.Match(remainder, @"^(\d{1,5})\s+y\s+(\d{1,5})\s+(\d{1,5})$", RegexOptions.IgnoreCase);
            if (matchEsquina.Success)
            {
                comp.Calle = "Calle " + matchEsquina.Groups[1].Value + " y " + matchEsquina.Groups[2].Value;
                comp.Numero = matchEsquina.Groups[3].Value;
                return comp;
            }

            // Patrón 3: con formato "23 entre 22 y 24 123" (Calle original, cruzada 1, cruzada 2, altura)
            var matchEntre = Regex.Match(remainder, @"^(\d{1,5})\s+entre\s+(\d{1,5})\s+y\s+(\d{1,5})\s+(\d{1,5})$", RegexOptions.IgnoreCase);
            if (matchEntre.Success)
            {
                comp.Calle = $"Calle {matchEntre.Groups[1].Value} entre {matchEntre.Groups[2].Value} y {matchEntre.Groups[3].Value}";
                comp.Numero = matchEntre.Groups[4].Value;
                return comp;
            }

            // Si comienza con números pero no coincide con ningún formato conocido, requiere revisión manual
            if (Regex.Match(remainder, @"^\d+").Success)
            {
                comp.RequiereRevisionManual = true;
                comp.RazonRevisionManual = "Calle numerada con formato ambiguo. No se puede determinar automáticamente qué número es la altura.";
                comp.Calle = "Calle " + remainder;
                comp.Numero = string.Empty;
                return comp;
            }

            // A named street such as "Calle Mitre 850" ends here and is split by the caller's
            // generic path.
            return null;
        }

        /// <summary>
        /// Extrae el código postal de una dirección
        /// </summary>
        public string ExtractCodigoPostal(string direccion)
        {
            if (string.IsNullOrWhiteSpace(direccion))
                return string.Empty;

            // Buscar código postal argentino (letra de provincia y 4 dígitos, opcionalmente seguidos de 3 letras)
            var match = Regex.Match(direccion, @"\b([A-Z]\d{4}(?:[A-Z]{3})?)\b");
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// Normaliza el nombre de la calle (capitaliza correctamente)
        /// </summary>
        public string NormalizarCalle(string calle)
        {
            if (string.IsNullOrWhiteSpace(calle))
                return string.Empty;

            // Capitalizar cada palabra
            var palabras = calle.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < palabras.Length; i++)
            {
                if (palabras[i].Length > 0)
                {
                    palabras[i] = char.ToUpper(palabras[i][0]) + palabras[i].Substring(1).ToLower();
                }
            }

            return string.Join(" ", palabras);
        }

        /// <summary>
        /// Valida si la dirección parseada tiene los componentes mínimos necesarios
        /// </summary>
        public bool ValidarComponentes(AddressComponents componentes)
        {
            if (componentes == null)
                return false;

            // Debe tener al menos calle y número
            bool tieneCallePrincipal = !string.IsNullOrEmpty(componentes.Calle) && !string.IsNullOrEmpty(componentes.Numero);
            
            // No debe haber componentes "huérfanos" (piso sin número, etc.)
            bool pisoValido = string.IsNullOrEmpty(componentes.Piso) || !string.IsNullOrEmpty(componentes.Numero);
            bool deptoValido = string.IsNullOrEmpty(componentes.Departamento) || !string.IsNullOrEmpty(componentes.Numero);

            return tieneCallePrincipal && pisoValido && deptoValido;
        }

        /// <summary>
        /// Calcula un score de confianza del parsing (0-100)
        /// </summary>
        public int CalcularConfianza(AddressComponents componentes)
        {
            // With no street the score is 0, whatever else is set. Weights: Calle 40, Numero 30,
            // Piso, Departamento and Localidad 10 each. E.g. street, number and locality give 80.
            if (componentes == null || string.IsNullOrEmpty(componentes.Calle))
                return 0;

            int confianza = 0;

            // Puntos por cada componente detectado
            if (!string.IsNullOrEmpty(componentes.Calle)) confianza += 40;
            if (!string.IsNullOrEmpty(componentes.Numero)) confianza += 30;
            if (!string.IsNullOrEmpty(componentes.Piso)) confianza += 10;
            if (!string.IsNullOrEmpty(componentes.Departamento)) confianza += 10;
            if (!string.IsNullOrEmpty(componentes.Localidad)) confianza += 10;

            return Math.Min(confianza, 100);
        }
    }
}
