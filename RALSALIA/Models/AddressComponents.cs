/*
 * Carries one address through parsing: the text as given, each part found in it, and the outcome,
 * including whether a person must check the split and why. Every string starts empty, so a part
 * that was not detected reads as "" rather than null.
 */
namespace RALSALIA.Models
{
    /// <summary>
    /// Parts of a postal address as split by AddressParsingService.
    /// </summary>
    public class AddressComponents
    {
        public string DireccionOriginal { get; set; } = string.Empty;
        public string Calle { get; set; } = string.Empty;
        public string Numero { get; set; } = string.Empty;
        public string Piso { get; set; } = string.Empty;
        public string Departamento { get; set; } = string.Empty;
        public string Localidad { get; set; } = string.Empty;
        public string Provincia { get; set; } = string.Empty;
        public string CodigoPostal { get; set; } = string.Empty;
        public bool ParsingExitoso { get; set; }
        public string ComponentesDetectados { get; set; } = string.Empty;
        public string MensajeParsing { get; set; } = string.Empty;
        /// <summary>
        /// The tests show an ambiguous numbered street setting this, leaving the whole text in
        /// Calle and Numero empty.
        /// </summary>
        public bool RequiereRevisionManual { get; set; }
        public string RazonRevisionManual { get; set; } = string.Empty;
    }
}
