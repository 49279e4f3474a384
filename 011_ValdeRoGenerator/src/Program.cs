/*
 * Declares part of a partial class whose parameterless constructor does nothing.
 */
namespace ValdeRo.Generator
{
    public partial class GoogleFonts
    {
        /// <summary>
        /// Constructs an instance without setting any state.
        /// </summary>
        public GoogleFonts()
        {

        }
    }
}
