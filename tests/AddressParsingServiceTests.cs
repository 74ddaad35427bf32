/*
 * Checks AddressParsingService on sample addresses: a full named-street address, numbered streets
 * where the last number is the house number, an ambiguous numbered street sent to manual review,
 * floor and unit words, and an address with no number. It also covers the postal code, street name
 * and confidence helpers. Each case compares several parsed parts as one tuple, so a single
 * assertion covers them all.
 */
using RALSALIA.Services;

namespace RALSALIA.Tests
{
    public class AddressParsingServiceTests
    {
        private readonly AddressParsingService _service = new();

        [Fact]
        public void A_named_street_splits_into_street_number_floor_unit_and_locality()
        {
            var parts = _service.ParseAddress("Av. Corrientes 1234 Piso 5 Dto B, Palermo");

            Assert.Equal(("Av. Corrientes", "1234", "5", "B", "Palermo"), (parts.Calle, parts.Numero, parts.Piso, parts.Departamento, parts.Localidad));
            Assert.True(parts.ParsingExitoso);
            Assert.False(parts.RequiereRevisionManual);
            Assert.Equal("Parsing exitoso: detectados 5 componentes", parts.MensajeParsing);
            // All five parts were found, so the confidence is 100.
            Assert.Equal(100, _service.CalcularConfianza(parts));
            Assert.True(_service.ValidarComponentes(parts));
        }

        [Theory]
        [InlineData("Calle 15 1114", "Calle 15", "1114")]
        [InlineData("calle 19 y 36 837", "Calle 19 y 36", "837")]
        [InlineData("Calle 44 entre 16 y 15 1006", "Calle 44 entre 16 y 15", "1006")]
        public void Numbered_streets_take_the_last_number_as_height(string address, string street, string number)
        {
            var parts = _service.ParseAddress(address);

            Assert.Equal((street, number), (parts.Calle, parts.Numero));
            Assert.False(parts.RequiereRevisionManual);
            // Only street and number are found here, which scores 70.
            Assert.Equal(70, _service.CalcularConfianza(parts));
        }

        [Fact]
        public void An_ambiguous_numbered_street_requires_manual_review()
        {
            var parts = _service.ParseAddress("Calle 7 50 1200");

            Assert.True(parts.RequiereRevisionManual);
            Assert.StartsWith("Calle numerada con formato ambiguo", parts.RazonRevisionManual);
            // Nothing is split: the whole text stays in Calle and Numero stays empty.
            Assert.Equal(("Calle 7 50 1200", ""), (parts.Calle, parts.Numero));
            Assert.False(parts.ParsingExitoso);
            // Despite the manual review flag, the confidence is 40, not 0.
            Assert.Equal(40, _service.CalcularConfianza(parts));
            Assert.False(_service.ValidarComponentes(parts));
        }

        /// <summary>
        /// In the PB case that word stays in the street name and Piso stays empty, while the number
        /// is still found.
        /// </summary>
        [Theory]
        [InlineData("Av. Corrientes 1234 Departamento 4", "Av. Corrientes", "1234", "", "4")]
        [InlineData("Mitre 850 Dep 4", "Mitre", "850", "", "4")]
        [InlineData("Mitre 850 PB", "Mitre PB", "850", "", "")]
        public void Unit_and_floor_words_leave_the_house_number_alone(string address, string street, string number, string floor, string unit)
        {
            var parts = _service.ParseAddress(address);

            Assert.Equal((street, number, floor, unit), (parts.Calle, parts.Numero, parts.Piso, parts.Departamento));
        }

        [Fact]
        public void An_address_without_house_number_is_only_partly_parsed()
        {
            var parts = _service.ParseAddress("Mitre, Olivos");

            Assert.Equal(("Mitre", "Olivos"), (parts.Calle, parts.Localidad));
            // The street and locality are found, but without a house number the parse does not
            // count as successful.
            Assert.False(parts.ParsingExitoso);
        }

        [Fact]
        public void Postal_code_and_street_name_helpers()
        {
            Assert.Equal("B1636", _service.ExtractCodigoPostal("Av. Maipú 742, B1636 Olivos"));
            Assert.Equal("B1636AAB", _service.ExtractCodigoPostal("Av. Maipú 742, B1636AAB Olivos"));
            Assert.Equal(string.Empty, _service.ExtractCodigoPostal("Mitre 850"));
            // Four bare digits after a comma are not taken as a postal code. Only the letter-led
            // forms above are.
            Assert.Equal(string.Empty, _service.ExtractCodigoPostal("Mitre 1234, Olivos"));
            Assert.Equal("Av Corrientes Norte", _service.NormalizarCalle("  av   CORRIENTES norte "));
            // A number with no street scores 0.
            Assert.Equal(0, _service.CalcularConfianza(new RALSALIA.Models.AddressComponents { Numero = "12" }));
        }
    }
}
