/*
 * Checks that the generated Google Fonts lookup has the same face names, in the same order, as the
 * local one. Each face maps to an @import of its family, with the weight number and, for italic
 * faces, an "italic" suffix.
 */
using ValdeRo.Generator;
using Xunit;

namespace ValdeRoGenerator.Tests
{
    public class GoogleFontsTests
    {
        [Fact]
        public void EachLocalFaceLoadsItsFamilyWeightAndStyleFromGoogleFonts()
        {
            Assert.Equal(GoogleFontsLocal.GoogleFontLookup.Keys, GoogleFonts.GoogleFontLookup.Keys);
            Assert.Equal("@import url('https://fonts.googleapis.com/css?family=Lato:100italic');", GoogleFonts.GoogleFontLookup["Lato Thin Italic"]);
            // Spaces in the family name become '+' in the URL, and "Regular" maps to weight 400.
            Assert.Equal("@import url('https://fonts.googleapis.com/css?family=Source+Sans+Pro:400');", GoogleFonts.GoogleFontLookup["Source Sans Pro Regular"]);
            Assert.Equal("@import url('https://fonts.googleapis.com/css?family=Montserrat:600');", GoogleFonts.GoogleFontLookup["Montserrat SemiBold"]);
        }
    }
}
