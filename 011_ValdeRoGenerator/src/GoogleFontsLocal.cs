/*
 * Maps a display name made of a font family plus a style, such as "Montserrat SemiBold", to a
 * complete CSS @font-face rule ready to be pasted into a stylesheet. Everything sits in one static
 * dictionary filled by a collection initializer when the type is first touched, so readers just
 * index it by key and never need an instance. Each rule tries two local() system font names first
 * and only then downloads a TrueType file from the root-relative /RPResources/Fonts/ path, so that
 * folder must be served by whatever host delivers the generated pages. Nothing here changes the
 * table after it is built.
 */
using System;
using System.Collections.Generic;

namespace ValdeRo.Generator
{
    /// <summary>
    /// Holds only the lookup table below. The instance constructor adds nothing, so callers read
    /// the static field directly through the type name, and every part of the program sees the same
    /// dictionary object.
    /// </summary>
    public class GoogleFontsLocal
    {
        /// <summary>
        /// Does no work: the dictionary is static and already built by the type initializer before
        /// any constructor body runs. So creating an instance gives no private copy of the font
        /// table and is not needed to read it.
        /// </summary>
        public GoogleFontsLocal()
        {
        }
        public static Dictionary<String, String> GoogleFontLookup = new Dictionary<string, string>()
        {
            {
                "Lato Thin",
                "@font-face {\r\n              font-family: 'Lato Thin';\r\n              font-style: normal;\r\n              font-weight: 100;\r\n              src: local('Lato Hairline'), local('Lato-Hairline'), url(/RPResources/Fonts/Lato-Hairline.ttf) format('truetype');\r\n            }"
            },
            {
                "Lato Thin Italic",
                "@font-face {\r\n              font-family: 'Lato Thin Italic';\r\n              font-style: italic;\r\n              font-weight: 100;\r\n              src: local('Lato Hairline Italic'), local('Lato-HairlineItalic'), url(/RPResources/Fonts/Lato-HairlineItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Lato Light",
                "@font-face {\r\n              font-family: 'Lato Light';\r\n              font-style: normal;\r\n              font-weight: 300;\r\n              src: local('Lato Light'), local('Lato-Light'), url(/RPResources/Fonts/Lato-Light.ttf) format('truetype');\r\n            }"
            },
            {
                "Lato Light Italic",
                "@font-face {\r\n              font-family: 'Lato Light Italic';\r\n              font-style: italic;\r\n              font-weight: 300;\r\n              src: local('Lato Light Italic'), local('Lato-LightItalic'), url(/RPResources/Fonts/Lato-LightItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Lato Regular",
                "@font-face {\r\n              font-family: 'Lato';\r\n              font-style: normal;\r\n              font-weight: 400;\r\n              src: local('Lato Regular'), local('Lato-Regular'), url(/RPResources/Fonts/Lato-Regular.ttf) format('truetype');\r\n            }"
            },
            {
                "Lato Italic",
                "@font-face {\r\n              font-family: 'Lato Italic';\r\n              font-style: italic;\r\n              font-weight: 400;\r\n              src: local('Lato Italic'), local('Lato-Italic'), url(/RPResources/Fonts/Lato-RegularItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Lato Bold",
                "@font-face {\r\n              font-family: 'Lato Bold';\r\n              font-style: normal;\r\n              font-weight: 700;\r\n              src: local('Lato Bold'), local('Lato-Bold'), url(/RPResources/Fonts/Lato-Bold.ttf) format('truetype');\r\n            }"
            },
            {
                "Lato Bold Italic",
                "@font-face {\r\n              font-family: 'Lato Bold Italic';\r\n              font-style: italic;\r\n              font-weight: 700;\r\n              src: local('Lato Bold Italic'), local('Lato-BoldItalic'), url(/RPResources/Fonts/Lato-BoldItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Lato Black",
                "@font-face {\r\n              font-family: 'Lato Black';\r\n              font-style: normal;\r\n              font-weight: 900;\r\n              src: local('Lato Black'), local('Lato-Black'), url(/RPResources/Fonts/Lato-Black.ttf) format('truetype');\r\n            }"
            },
            {
                "Lato Black Italic",
                "@font-face {\r\n              font-family: 'Lato Black Italic';\r\n              font-style: italic;\r\n              font-weight: 900;\r\n              src: local('Lato Black Italic'), local('Lato-BlackItalic'), url(/RPResources/Fonts/Lato-BlackItalic.ttf) format('truetype');\r\n            }"
            },

            {
                "Lora Regular",
                "@font-face {\r\n              font-family: 'Lora';\r\n              font-style: normal;\r\n              font-weight: 400;\r\n              src: local('Lora Regular'), local('Lora-Regular'), url(/RPResources/Fonts/Lora-Regular.ttf) format('truetype');\r\n            }"
            },
            {
                "Lora Italic",
                "@font-face {\r\n              font-family: 'Lora Italic';\r\n              font-style: italic;\r\n              font-weight: 400;\r\n              src: local('Lora Italic'), local('Lora-Italic'), url(/RPResources/Fonts/Lora-RegularItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Lora Bold",
                "@font-face {\r\n              font-family: 'Lora Bold';\r\n              font-style: normal;\r\n              font-weight: 700;\r\n              src: local('Lora Bold'), local('Lora-Bold'), url(/RPResources/Fonts/Lora-Bold.ttf) format('truetype');\r\n            }"
            },
            {
                "Lora Bold Italic",
                "@font-face {\r\n              font-family: 'Lora Bold Italic';\r\n              font-style: italic;\r\n              font-weight: 700;\r\n              src: local('Lora Bold Italic'), local('Lora-BoldItalic'), url(/RPResources/Fonts/Lora-BoldItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Merriweather Light",
                "@font-face {\r\n              font-family: 'Merriweather Light';\r\n              font-style: normal;\r\n              font-weight: 300;\r\n              src: local('Merriweather Light'), local('Merriweather-Light'), url(/RPResources/Fonts/Merriweather-Light.ttf) format('truetype');\r\n            }"
            },
            {
                "Merriweather Light Italic",
                "@font-face {\r\n              font-family: 'Merriweather Light Italic';\r\n              font-style: italic;\r\n              font-weight: 300;\r\n              src: local('Merriweather Light Italic'), local('Merriweather-LightItalic'), url(/RPResources/Fonts/Merriweather-LightItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Merriweather Regular",
                "@font-face {\r\n              font-family: 'Merriweather';\r\n              font-style: normal;\r\n              font-weight: 400;\r\n              src: local('Merriweather Regular'), local('Merriweather-Regular'), url(/RPResources/Fonts/Merriweather-Regular.ttf) format('truetype');\r\n            }"
            },
            {
                "Merriweather Italic",
                "@font-face {\r\n              font-family: 'Merriweather Italic';\r\n              font-style: italic;\r\n              font-weight: 400;\r\n              src: local('Merriweather Italic'), local('Merriweather-Italic'), url(/RPResources/Fonts/Merriweather-RegularItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Merriweather Bold",
                "@font-face {\r\n              font-family: 'Merriweather Bold';\r\n              font-style: normal;\r\n              font-weight: 700;\r\n              src: local('Merriweather Bold'), local('Merriweather-Bold'), url(/RPResources/Fonts/Merriweather-Bold.ttf) format('truetype');\r\n            }"
            },
            {
                "Merriweather Bold Italic",
                "@font-face {\r\n              font-family: 'Merriweather Bold Italic';\r\n              font-style: italic;\r\n              font-weight: 700;\r\n              src: local('Merriweather Bold Italic'), local('Merriweather-BoldItalic'), url(/RPResources/Fonts/Merriweather-BoldItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Merriweather Black",
                "@font-face {\r\n              font-family: 'Merriweather Black';\r\n              font-style: normal;\r\n              font-weight: 900;\r\n              src: local('Merriweather Black'), local('Merriweather-Black'), url(/RPResources/Fonts/Merriweather-Black.ttf) format('truetype');\r\n            }"
            },
            {
                "Merriweather Black Italic",
                "@font-face {\r\n              font-family: 'Merriweather Black Italic';\r\n              font-style: italic;\r\n              font-weight: 900;\r\n              src: local('Merriweather Black Italic'), local('Merriweather-BlackItalic'), url(/RPResources/Fonts/Merriweather-BlackItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Montserrat Thin",
                "@font-face {\r\n              font-family: 'Montserrat Thin';\r\n              font-style: normal;\r\n              font-weight: 100;\r\n              src: local('Montserrat Thin'), local('Montserrat-Thin'), url(/RPResources/Fonts/Montserrat-Thin.ttf) format('truetype');\r\n            }"
            },
            {
                "Montserrat Thin Italic",
                "@font-face {\r\n              font-family: 'Montserrat Thin Italic';\r\n              font-style: italic;\r\n              font-weight: 100;\r\n              src: local('Montserrat Thin Italic'), local('Montserrat-ThinItalic'), url(/RPResources/Fonts/Montserrat-ThinItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Montserrat ExtraLight",
                "@font-face {\r\n              font-family: 'Montserrat ExtraLight';\r\n              font-style: normal;\r\n              font-weight: 200;\r\n              src: local('Montserrat ExtraLight'), local('Montserrat-ExtraLight'), url(/RPResources/Fonts/Montserrat-ExtraLight.ttf) format('truetype');\r\n            }"
            },
            {
                "Montserrat ExtraLight Italic",
                "@font-face {\r\n              font-family: 'Montserrat ExtraLight Italic';\r\n              font-style: italic;\r\n              font-weight: 200;\r\n              src: local('Montserrat ExtraLight Italic'), local('Montserrat-ExtraLightItalic'), url(/RPResources/Fonts/Montserrat-ExtraLightItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Montserrat Light",
                "@font-face {\r\n              font-family: 'Montserrat Light';\r\n              font-style: normal;\r\n              font-weight: 300;\r\n              src: local('Montserrat Light'), local('Montserrat-Light'), url(/RPResources/Fonts/Montserrat-Light.ttf) format('truetype');\r\n            }"
            },
            {
                "Montserrat Light Italic",
                "@font-face {\r\n              font-family: 'Montserrat Light Italic';\r\n              font-style: italic;\r\n              font-weight: 300;\r\n              src: local('Montserrat Light Italic'), local('Montserrat-LightItalic'), url(/RPResources/Fonts/Montserrat-LightItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Montserrat Regular",
                "@font-face {\r\n              font-family: 'Montserrat';\r\n              font-style: normal;\r\n              font-weight: 400;\r\n              src: local('Montserrat Regular'), local('Montserrat-Regular'), url(/RPResources/Fonts/Montserrat-Regular.ttf) format('truetype');\r\n            }"
            },
            {
                "Montserrat Italic",
                "@font-face {\r\n              font-family: 'Montserrat Italic';\r\n              font-style: italic;\r\n              font-weight: 400;\r\n              src: local('Montserrat Italic'), local('Montserrat-Italic'), url(/RPResources/Fonts/Montserrat-RegularItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Montserrat Medium",
                "@font-face {\r\n              font-family: 'Montserrat Medium';\r\n              font-style: normal;\r\n              font-weight: 500;\r\n              src: local('Montserrat Medium'), local('Montserrat-Medium'), url(/RPResources/Fonts/Montserrat-Medium.ttf) format('truetype');\r\n            }"
            },
            {
                "Montserrat Medium Italic",
                "@font-face {\r\n              font-family: 'Montserrat Medium Italic';\r\n              font-style: italic;\r\n              font-weight: 500;\r\n              src: local('Montserrat Medium Italic'), local('Montserrat-MediumItalic'), url(/RPResources/Fonts/Montserrat-MediumItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Montserrat SemiBold",
                "@font-face {\r\n              font-family: 'Montserrat SemiBold';\r\n              font-style: normal;\r\n              font-weight: 600;\r\n              src: local('Montserrat SemiBold'), local('Montserrat-SemiBold'), url(/RPResources/Fonts/Montserrat-SemiBold.ttf) format('truetype');\r\n            }"
            },
            {
                "Montserrat SemiBold Italic",
                "@font-face {\r\n              font-family: 'Montserrat SemiBold Italic';\r\n              font-style: italic;\r\n              font-weight: 600;\r\n              src: local('Montserrat SemiBold Italic'), local('Montserrat-SemiBoldItalic'), url(/RPResources/Fonts/Montserrat-SemiBoldItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Montserrat Bold",
                "@font-face {\r\n              font-family: 'Montserrat Bold';\r\n              font-style: normal;\r\n              font-weight: 700;\r\n              src: local('Montserrat Bold'), local('Montserrat-Bold'), url(/RPResources/Fonts/Montserrat-Bold.ttf) format('truetype');\r\n            }"
            },
            {
                "Montserrat Bold Italic",
                "@font-face {\r\n              font-family: 'Montserrat Bold Italic';\r\n              font-style: italic;\r\n              font-weight: 700;\r\n              src: local('Montserrat Bold Italic'), local('Montserrat-BoldItalic'), url(/RPResources/Fonts/Montserrat-BoldItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Montserrat ExtraBold",
                "@font-face {\r\n              font-family: 'Montserrat ExtraBold';\r\n              font-style: normal;\r\n              font-weight: 800;\r\n              src: local('Montserrat ExtraBold'), local('Montserrat-ExtraBold'), url(/RPResources/Fonts/Montserrat-ExtraBold.ttf) format('truetype');\r\n            }"
            },
            {
                "Montserrat ExtraBold Italic",
                "@font-face {\r\n              font-family: 'Montserrat ExtraBold Italic';\r\n              font-style: italic;\r\n              font-weight: 800;\r\n              src: local('Montserrat ExtraBold Italic'), local('Montserrat-ExtraBoldItalic'), url(/RPResources/Fonts/Montserrat-ExtraBoldItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Montserrat Black",
                "@font-face {\r\n              font-family: 'Montserrat Black';\r\n              font-style: normal;\r\n              font-weight: 900;\r\n              src: local('Montserrat Black'), local('Montserrat-Black'), url(/RPResources/Fonts/Montserrat-Black.ttf) format('truetype');\r\n            }"
            },
            {
                "Montserrat Black Italic",
                "@font-face {\r\n              font-family: 'Montserrat Black Italic';\r\n              font-style: italic;\r\n              font-weight: 900;\r\n              src: local('Montserrat Black Italic'), local('Montserrat-BlackItalic'), url(/RPResources/Fonts/Montserrat-BlackItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Nunito Sans Regular",
                "@font-face {\r\n              font-family: 'Nunito Sans';\r\n              font-style: normal;\r\n              font-weight: 400;\r\n              src: local('Nunito Sans Regular'), local('NunitoSans-Regular'), url(/RPResources/Fonts/NunitoSans-Regular.ttf) format('truetype');\r\n            }"
            },
            {
                "Nunito Sans Bold",
                "@font-face {\r\n              font-family: 'Nunito Sans Bold';\r\n              font-style: normal;\r\n              font-weight: 700;\r\n              src: local('Nunito Sans Bold'), local('NunitoSans-Bold'), url(/RPResources/Fonts/NunitoSans-Bold.ttf) format('truetype');\r\n            }"
            },
            {
                "Open Sans Light",
                "@font-face {\r\n              font-family: 'Open Sans Light';\r\n              font-style: normal;\r\n              font-weight: 300;\r\n              src: local('Open Sans Light'), local('OpenSans-Light'), url(/RPResources/Fonts/OpenSans-Light.ttf) format('truetype');\r\n            }"
            },
            {
                "Open Sans Light Italic",
                "@font-face {\r\n              font-family: 'Open Sans Light Italic';\r\n              font-style: italic;\r\n              font-weight: 300;\r\n              src: local('Open Sans Light Italic'), local('OpenSans-LightItalic'), url(/RPResources/Fonts/OpenSans-LightItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Open Sans Regular",
                "@font-face {\r\n              font-family: 'Open Sans';\r\n              font-style: normal;\r\n              font-weight: 400;\r\n              src: local('Open Sans Regular'), local('OpenSans-Regular'), url(/RPResources/Fonts/OpenSans-Regular.ttf) format('truetype');\r\n            }"
            },
            {
                "Open Sans Italic",
                "@font-face {\r\n              font-family: 'Open Sans Italic';\r\n              font-style: italic;\r\n              font-weight: 400;\r\n              src: local('Open Sans Italic'), local('OpenSans-Italic'), url(/RPResources/Fonts/OpenSans-RegularItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Open Sans SemiBold",
                "@font-face {\r\n              font-family: 'Open Sans SemiBold';\r\n              font-style: normal;\r\n              font-weight: 600;\r\n              src: local('Open Sans SemiBold'), local('OpenSans-SemiBold'), url(/RPResources/Fonts/OpenSans-SemiBold.ttf) format('truetype');\r\n            }"
            },
            {
                "Open Sans SemiBold Italic",
                "@font-face {\r\n              font-family: 'Open Sans SemiBold Italic';\r\n              font-style: italic;\r\n              font-weight: 600;\r\n              src: local('Open Sans SemiBold Italic'), local('OpenSans-SemiBoldItalic'), url(/RPResources/Fonts/OpenSans-SemiBoldItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Open Sans Bold",
                "@font-face {\r\n              font-family: 'Open Sans Bold';\r\n              font-style: normal;\r\n              font-weight: 700;\r\n              src: local('Open Sans Bold'), local('OpenSans-Bold'), url(/RPResources/Fonts/OpenSans-Bold.ttf) format('truetype');\r\n            }"
            },
            {
                "Open Sans Bold Italic",
                "@font-face {\r\n              font-family: 'Open Sans Bold Italic';\r\n              font-style: italic;\r\n              font-weight: 700;\r\n              src: local('Open Sans Bold Italic'), local('OpenSans-BoldItalic'), url(/RPResources/Fonts/OpenSans-BoldItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Open Sans ExtraBold",
                "@font-face {\r\n              font-family: 'Open Sans ExtraBold';\r\n              font-style: normal;\r\n              font-weight: 800;\r\n              src: local('Open Sans ExtraBold'), local('OpenSans-ExtraBold'), url(/RPResources/Fonts/OpenSans-ExtraBold.ttf) format('truetype');\r\n            }"
            },
            {
                "Open Sans ExtraBold Italic",
                "@font-face {\r\n              font-family: 'Open Sans ExtraBold Italic';\r\n              font-style: italic;\r\n              font-weight: 800;\r\n              src: local('Open Sans ExtraBold Italic'), local('OpenSans-ExtraBoldItalic'), url(/RPResources/Fonts/OpenSans-ExtraBoldItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Poppins Thin",
                "@font-face {\r\n              font-family: 'Poppins Thin';\r\n              font-style: normal;\r\n              font-weight: 100;\r\n              src: local('Poppins Thin'), local('Poppins-Thin'), url(/RPResources/Fonts/Poppins-Thin.ttf) format('truetype');\r\n            }"
            },
            {
                "Poppins Thin Italic",
                "@font-face {\r\n              font-family: 'Poppins Thin Italic';\r\n              font-style: italic;\r\n              font-weight: 100;\r\n              src: local('Poppins Thin Italic'), local('Poppins-ThinItalic'), url(/RPResources/Fonts/Poppins-ThinItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Poppins ExtraLight",
                "@font-face {\r\n              font-family: 'Poppins ExtraLight';\r\n              font-style: normal;\r\n              font-weight: 200;\r\n              src: local('Poppins ExtraLight'), local('Poppins-ExtraLight'), url(/RPResources/Fonts/Poppins-ExtraLight.ttf) format('truetype');\r\n            }"
            },
            {
                "Poppins ExtraLight Italic",
                "@font-face {\r\n              font-family: 'Poppins ExtraLight Italic';\r\n              font-style: italic;\r\n              font-weight: 200;\r\n              src: local('Poppins ExtraLight Italic'), local('Poppins-ExtraLightItalic'), url(/RPResources/Fonts/Poppins-ExtraLightItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Poppins Light",
                "@font-face {\r\n              font-family: 'Poppins Light';\r\n              font-style: normal;\r\n              font-weight: 300;\r\n              src: local('Poppins Light'), local('Poppins-Light'), url(/RPResources/Fonts/Poppins-Light.ttf) format('truetype');\r\n            }"
            },
            {
                "Poppins Light Italic",
                "@font-face {\r\n              font-family: 'Poppins Light Italic';\r\n              font-style: italic;\r\n              font-weight: 300;\r\n              src: local('Poppins Light Italic'), local('Poppins-LightItalic'), url(/RPResources/Fonts/Poppins-LightItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Poppins Regular",
                "@font-face {\r\n              font-family: 'Poppins';\r\n              font-style: normal;\r\n              font-weight: 400;\r\n              src: local('Poppins Regular'), local('Poppins-Regular'), url(/RPResources/Fonts/Poppins-Regular.ttf) format('truetype');\r\n            }"
            },
            {
                "Poppins Italic",
                "@font-face {\r\n              font-family: 'Poppins Italic';\r\n              font-style: italic;\r\n              font-weight: 400;\r\n              src: local('Poppins Italic'), local('Poppins-Italic'), url(/RPResources/Fonts/Poppins-RegularItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Poppins Medium",
                "@font-face {\r\n              font-family: 'Poppins Medium';\r\n              font-style: normal;\r\n              font-weight: 500;\r\n              src: local('Poppins Medium'), local('Poppins-Medium'), url(/RPResources/Fonts/Poppins-Medium.ttf) format('truetype');\r\n            }"
            },
            {
                "Poppins Medium Italic",
                "@font-face {\r\n              font-family: 'Poppins Medium Italic';\r\n              font-style: italic;\r\n              font-weight: 500;\r\n              src: local('Poppins Medium Italic'), local('Poppins-MediumItalic'), url(/RPResources/Fonts/Poppins-MediumItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Poppins SemiBold",
                "@font-face {\r\n              font-family: 'Poppins SemiBold';\r\n              font-style: normal;\r\n              font-weight: 600;\r\n              src: local('Poppins SemiBold'), local('Poppins-SemiBold'), url(/RPResources/Fonts/Poppins-SemiBold.ttf) format('truetype');\r\n            }"
            },
            {
                "Poppins SemiBold Italic",
                "@font-face {\r\n              font-family: 'Poppins SemiBold Italic';\r\n              font-style: italic;\r\n              font-weight: 600;\r\n              src: local('Poppins SemiBold Italic'), local('Poppins-SemiBoldItalic'), url(/RPResources/Fonts/Poppins-SemiBoldItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Poppins Bold",
                "@font-face {\r\n              font-family: 'Poppins Bold';\r\n              font-style: normal;\r\n              font-weight: 700;\r\n              src: local('Poppins Bold'), local('Poppins-Bold'), url(/RPResources/Fonts/Poppins-Bold.ttf) format('truetype');\r\n            }"
            },
            {
                "Poppins Bold Italic",
                "@font-face {\r\n              font-family: 'Poppins Bold Italic';\r\n              font-style: italic;\r\n              font-weight: 700;\r\n              src: local('Poppins Bold Italic'), local('Poppins-BoldItalic'), url(/RPResources/Fonts/Poppins-BoldItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Poppins ExtraBold",
                "@font-face {\r\n              font-family: 'Poppins ExtraBold';\r\n              font-style: normal;\r\n              font-weight: 800;\r\n              src: local('Poppins ExtraBold'), local('Poppins-ExtraBold'), url(/RPResources/Fonts/Poppins-ExtraBold.ttf) format('truetype');\r\n            }"
            },
            {
                "Poppins ExtraBold Italic",
                "@font-face {\r\n              font-family: 'Poppins ExtraBold Italic';\r\n              font-style: italic;\r\n              font-weight: 800;\r\n              src: local('Poppins ExtraBold Italic'), local('Poppins-ExtraBoldItalic'), url(/RPResources/Fonts/Poppins-ExtraBoldItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Poppins Black",
                "@font-face {\r\n              font-family: 'Poppins Black';\r\n              font-style: normal;\r\n              font-weight: 900;\r\n              src: local('Poppins Black'), local('Poppins-Black'), url(/RPResources/Fonts/Poppins-Black.ttf) format('truetype');\r\n            }"
            },
            {
                "Poppins Black Italic",
                "@font-face {\r\n              font-family: 'Poppins Black Italic';\r\n              font-style: italic;\r\n              font-weight: 900;\r\n              src: local('Poppins Black Italic'), local('Poppins-BlackItalic'), url(/RPResources/Fonts/Poppins-BlackItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "PT Sans Regular",
                "@font-face {\r\n              font-family: 'PT Sans';\r\n              font-style: normal;\r\n              font-weight: 400;\r\n              src: local('PT Sans'), local('PTSans-Regular'), url(/RPResources/Fonts/PTSans-Regular.ttf) format('truetype');\r\n            }"
            },
            {
                "PT Sans Italic",
                "@font-face {\r\n              font-family: 'PT Sans Italic';\r\n              font-style: italic;\r\n              font-weight: 400;\r\n              src: local('PT Sans Italic'), local('PTSans-Italic'), url(/RPResources/Fonts/PTSans-RegularItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "PT Sans Bold",
                "@font-face {\r\n              font-family: 'PT Sans Bold';\r\n              font-style: normal;\r\n              font-weight: 700;\r\n              src: local('PT Sans Bold'), local('PTSans-Bold'), url(/RPResources/Fonts/PTSans-Bold.ttf) format('truetype');\r\n            }"
            },
            {
                "PT Sans Bold Italic",
                "@font-face {\r\n              font-family: 'PT Sans Bold Italic';\r\n              font-style: italic;\r\n              font-weight: 700;\r\n              src: local('PT Sans Bold Italic'), local('PTSans-BoldItalic'), url(/RPResources/Fonts/PTSans-BoldItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Raleway Thin",
                "@font-face {\r\n              font-family: 'Raleway Thin';\r\n              font-style: normal;\r\n              font-weight: 100;\r\n              src: local('Raleway Thin'), local('Raleway-Thin'), url(/RPResources/Fonts/Raleway-Thin.ttf) format('truetype');\r\n            }"
            },
            {
                "Raleway Thin Italic",
                "@font-face {\r\n              font-family: 'Raleway Thin Italic';\r\n              font-style: italic;\r\n              font-weight: 100;\r\n              src: local('Raleway Thin Italic'), local('Raleway-ThinItalic'), url(/RPResources/Fonts/Raleway-ThinItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Raleway ExtraLight",
                "@font-face {\r\n              font-family: 'Raleway ExtraLight';\r\n              font-style: normal;\r\n              font-weight: 200;\r\n              src: local('Raleway ExtraLight'), local('Raleway-ExtraLight'), url(/RPResources/Fonts/Raleway-ExtraLight.ttf) format('truetype');\r\n            }"
            },
            {
                "Raleway ExtraLight Italic",
                "@font-face {\r\n              font-family: 'Raleway ExtraLight Italic';\r\n              font-style: italic;\r\n              font-weight: 200;\r\n              src: local('Raleway ExtraLight Italic'), local('Raleway-ExtraLightItalic'), url(/RPResources/Fonts/Raleway-ExtraLightItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Raleway Light",
                "@font-face {\r\n              font-family: 'Raleway Light';\r\n              font-style: normal;\r\n              font-weight: 300;\r\n              src: local('Raleway Light'), local('Raleway-Light'), url(/RPResources/Fonts/Raleway-Light.ttf) format('truetype');\r\n            }"
            },
            {
                "Raleway Light Italic",
                "@font-face {\r\n              font-family: 'Raleway Light Italic';\r\n              font-style: italic;\r\n              font-weight: 300;\r\n              src: local('Raleway Light Italic'), local('Raleway-LightItalic'), url(/RPResources/Fonts/Raleway-LightItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Raleway Regular",
                "@font-face {\r\n              font-family: 'Raleway';\r\n              font-style: normal;\r\n              font-weight: 400;\r\n              src: local('Raleway'), local('Raleway-Regular'), url(/RPResources/Fonts/Raleway-Regular.ttf) format('truetype');\r\n            }"
            },
            {
                "Raleway Italic",
                "@font-face {\r\n              font-family: 'Raleway Italic';\r\n              font-style: italic;\r\n              font-weight: 400;\r\n              src: local('Raleway Italic'), local('Raleway-Italic'), url(/RPResources/Fonts/Raleway-RegularItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Raleway Medium",
                "@font-face {\r\n              font-family: 'Raleway Medium';\r\n              font-style: normal;\r\n              font-weight: 500;\r\n              src: local('Raleway Medium'), local('Raleway-Medium'), url(/RPResources/Fonts/Raleway-Medium.ttf) format('truetype');\r\n            }"
            },
            {
                "Raleway Medium Italic",
                "@font-face {\r\n              font-family: 'Raleway Medium Italic';\r\n              font-style: italic;\r\n              font-weight: 500;\r\n              src: local('Raleway Medium Italic'), local('Raleway-MediumItalic'), url(/RPResources/Fonts/Raleway-MediumItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Raleway SemiBold",
                "@font-face {\r\n              font-family: 'Raleway SemiBold';\r\n              font-style: normal;\r\n              font-weight: 600;\r\n              src: local('Raleway SemiBold'), local('Raleway-SemiBold'), url(/RPResources/Fonts/Raleway-SemiBold.ttf) format('truetype');\r\n            }"
            },
            {
                "Raleway SemiBold Italic",
                "@font-face {\r\n              font-family: 'Raleway SemiBold Italic';\r\n              font-style: italic;\r\n              font-weight: 600;\r\n              src: local('Raleway SemiBold Italic'), local('Raleway-SemiBoldItalic'), url(/RPResources/Fonts/Raleway-SemiBoldItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Raleway Bold",
                "@font-face {\r\n              font-family: 'Raleway Bold';\r\n              font-style: normal;\r\n              font-weight: 700;\r\n              src: local('Raleway Bold'), local('Raleway-Bold'), url(/RPResources/Fonts/Raleway-Bold.ttf) format('truetype');\r\n            }"
            },
            {
                "Raleway Bold Italic",
                "@font-face {\r\n              font-family: 'Raleway Bold Italic';\r\n              font-style: italic;\r\n              font-weight: 700;\r\n              src: local('Raleway Bold Italic'), local('Raleway-BoldItalic'), url(/RPResources/Fonts/Raleway-BoldItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Raleway ExtraBold",
                "@font-face {\r\n              font-family: 'Raleway ExtraBold';\r\n              font-style: normal;\r\n              font-weight: 800;\r\n              src: local('Raleway ExtraBold'), local('Raleway-ExtraBold'), url(/RPResources/Fonts/Raleway-ExtraBold.ttf) format('truetype');\r\n            }"
            },
            {
                "Raleway ExtraBold Italic",
                "@font-face {\r\n              font-family: 'Raleway ExtraBold Italic';\r\n              font-style: italic;\r\n              font-weight: 800;\r\n              src: local('Raleway ExtraBold Italic'), local('Raleway-ExtraBoldItalic'), url(/RPResources/Fonts/Raleway-ExtraBoldItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Raleway Black",
                "@font-face {\r\n              font-family: 'Raleway Black';\r\n              font-style: normal;\r\n              font-weight: 900;\r\n              src: local('Raleway Black'), local('Raleway-Black'), url(/RPResources/Fonts/Raleway-Black.ttf) format('truetype');\r\n            }"
            },
            {
                "Raleway Black Italic",
                "@font-face {\r\n              font-family: 'Raleway Black Italic';\r\n              font-style: italic;\r\n              font-weight: 900;\r\n              src: local('Raleway Black Italic'), local('Raleway-BlackItalic'), url(/RPResources/Fonts/Raleway-BlackItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Roboto Thin",
                "@font-face {\r\n              font-family: 'Roboto Thin';\r\n              font-style: normal;\r\n              font-weight: 100;\r\n              src: local('Roboto Thin'), local('Roboto-Thin'), url(/RPResources/Fonts/Roboto-Thin.ttf) format('truetype');\r\n            }"
            },
            {
                "Roboto Thin Italic",
                "@font-face {\r\n              font-family: 'Roboto Thin Italic';\r\n              font-style: italic;\r\n              font-weight: 100;\r\n              src: local('Roboto Thin Italic'), local('Roboto-ThinItalic'), url(/RPResources/Fonts/Roboto-ThinItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Roboto Light",
                "@font-face {\r\n              font-family: 'Roboto Light';\r\n              font-style: normal;\r\n              font-weight: 300;\r\n              src: local('Roboto Light'), local('Roboto-Light'), url(/RPResources/Fonts/Roboto-Light.ttf) format('truetype');\r\n            }"
            },
            {
                "Roboto Light Italic",
                "@font-face {\r\n              font-family: 'Roboto Light Italic';\r\n              font-style: italic;\r\n              font-weight: 300;\r\n              src: local('Roboto Light Italic'), local('Roboto-LightItalic'), url(/RPResources/Fonts/Roboto-LightItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Roboto Regular",
                "@font-face {\r\n              font-family: 'Roboto';\r\n              font-style: normal;\r\n              font-weight: 400;\r\n              src: local('Roboto'), local('Roboto-Regular'), url(/RPResources/Fonts/Roboto-Regular.ttf) format('truetype');\r\n            }"
            },
            {
                "Roboto Italic",
                "@font-face {\r\n              font-family: 'Roboto Italic';\r\n              font-style: italic;\r\n              font-weight: 400;\r\n              src: local('Roboto Italic'), local('Roboto-Italic'), url(/RPResources/Fonts/Roboto-RegularItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Roboto Medium",
                "@font-face {\r\n              font-family: 'Roboto Medium';\r\n              font-style: normal;\r\n              font-weight: 500;\r\n              src: local('Roboto Medium'), local('Roboto-Medium'), url(/RPResources/Fonts/Roboto-Medium.ttf) format('truetype');\r\n            }"
            },
            {
                "Roboto Medium Italic",
                "@font-face {\r\n              font-family: 'Roboto Medium Italic';\r\n              font-style: italic;\r\n              font-weight: 500;\r\n              src: local('Roboto Medium Italic'), local('Roboto-MediumItalic'), url(/RPResources/Fonts/Roboto-MediumItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Roboto Bold",
                "@font-face {\r\n              font-family: 'Roboto Bold';\r\n              font-style: normal;\r\n              font-weight: 700;\r\n              src: local('Roboto Bold'), local('Roboto-Bold'), url(/RPResources/Fonts/Roboto-Bold.ttf) format('truetype');\r\n            }"
            },
            {
                "Roboto Bold Italic",
                "@font-face {\r\n              font-family: 'Roboto Bold Italic';\r\n              font-style: italic;\r\n              font-weight: 700;\r\n              src: local('Roboto Bold Italic'), local('Roboto-BoldItalic'), url(/RPResources/Fonts/Roboto-BoldItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Roboto Black",
                "@font-face {\r\n              font-family: 'Roboto Black';\r\n              font-style: normal;\r\n              font-weight: 900;\r\n              src: local('Roboto Black'), local('Roboto-Black'), url(/RPResources/Fonts/Roboto-Black.ttf) format('truetype');\r\n            }"
            },
            {
                "Roboto Black Italic",
                "@font-face {\r\n              font-family: 'Roboto Black Italic';\r\n              font-style: italic;\r\n              font-weight: 900;\r\n              src: local('Roboto Black Italic'), local('Roboto-BlackItalic'), url(/RPResources/Fonts/Roboto-BlackItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Source Sans Pro ExtraLight",
                "@font-face {\r\n              font-family: 'Source Sans Pro ExtraLight';\r\n              font-style: normal;\r\n              font-weight: 200;\r\n              src: local('Source Sans Pro ExtraLight'), local('SourceSansPro-ExtraLight'), url(/RPResources/Fonts/SourceSansPro-ExtraLight.ttf) format('truetype');\r\n            }"
            },
            {
                "Source Sans Pro ExtraLight Italic",
                "@font-face {\r\n              font-family: 'Source Sans Pro ExtraLight Italic';\r\n              font-style: italic;\r\n              font-weight: 200;\r\n              src: local('Source Sans Pro ExtraLight Italic'), local('SourceSansPro-ExtraLightItalic'), url(/RPResources/Fonts/SourceSansPro-ExtraLightItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Source Sans Pro Light",
                "@font-face {\r\n              font-family: 'Source Sans Pro Light';\r\n              font-style: normal;\r\n              font-weight: 300;\r\n              src: local('Source Sans Pro Light'), local('SourceSansPro-Light'), url(/RPResources/Fonts/SourceSansPro-Light.ttf) format('truetype');\r\n            }"
            },
            {
                "Source Sans Pro Light Italic",
                "@font-face {\r\n              font-family: 'Source Sans Pro Light Italic';\r\n              font-style: italic;\r\n              font-weight: 300;\r\n              src: local('Source Sans Pro Light Italic'), local('SourceSansPro-LightItalic'), url(/RPResources/Fonts/SourceSansPro-LightItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Source Sans Pro Regular",
                "@font-face {\r\n              font-family: 'Source Sans Pro';\r\n              font-style: normal;\r\n              font-weight: 400;\r\n              src: local('Source Sans Pro Regular'), local('SourceSansPro-Regular'), url(/RPResources/Fonts/SourceSansPro-Regular.ttf) format('truetype');\r\n            }"
            },
            {
                "Source Sans Pro Italic",
                "@font-face {\r\n              font-family: 'Source Sans Pro Italic';\r\n              font-style: italic;\r\n              font-weight: 400;\r\n              src: local('Source Sans Pro Italic'), local('SourceSansPro-Italic'), url(/RPResources/Fonts/SourceSansPro-RegularItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Source Sans Pro SemiBold",
                "@font-face {\r\n              font-family: 'Source Sans Pro SemiBold';\r\n              font-style: normal;\r\n              font-weight: 600;\r\n              src: local('Source Sans Pro SemiBold'), local('SourceSansPro-SemiBold'), url(/RPResources/Fonts/SourceSansPro-SemiBold.ttf) format('truetype');\r\n            }"
            },
            {
                "Source Sans Pro SemiBold Italic",
                "@font-face {\r\n              font-family: 'Source Sans Pro SemiBold Italic';\r\n              font-style: italic;\r\n              font-weight: 600;\r\n              src: local('Source Sans Pro SemiBold Italic'), local('SourceSansPro-SemiBoldItalic'), url(/RPResources/Fonts/SourceSansPro-SemiBoldItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Source Sans Pro Bold",
                "@font-face {\r\n              font-family: 'Source Sans Pro Bold';\r\n              font-style: normal;\r\n              font-weight: 700;\r\n              src: local('Source Sans Pro Bold'), local('SourceSansPro-Bold'), url(/RPResources/Fonts/SourceSansPro-Bold.ttf) format('truetype');\r\n            }"
            },
            {
                "Source Sans Pro Bold Italic",
                "@font-face {\r\n              font-family: 'Source Sans Pro Bold Italic';\r\n              font-style: italic;\r\n              font-weight: 700;\r\n              src: local('Source Sans Pro Bold Italic'), local('SourceSansPro-BoldItalic'), url(/RPResources/Fonts/SourceSansPro-BoldItalic.ttf) format('truetype');\r\n            }"
            },
            {
                "Source Sans Pro Black",
                "@font-face {\r\n              font-family: 'Source Sans Pro Black';\r\n              font-style: normal;\r\n              font-weight: 900;\r\n              src: local('Source Sans Pro Black'), local('SourceSansPro-Black'), url(/RPResources/Fonts/SourceSansPro-Black.ttf) format('truetype');\r\n            }"
            },
            {
                "Source Sans Pro Black Italic",
                "@font-face {\r\n              font-family: 'Source Sans Pro Black Italic';\r\n              font-style: italic;\r\n              font-weight: 900;\r\n              src: local('Source Sans Pro Black Italic'), local('SourceSansPro-BlackItalic'), url(/RPResources/Fonts/SourceSansPro-BlackItalic.ttf) format('truetype');\r\n            }"
            }
        };
    }
}
