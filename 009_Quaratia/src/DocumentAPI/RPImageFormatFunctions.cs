/*
 * Maps the public image format enum to the platform's AxImageFormat one-to-one for Bmp, Gif, Jpeg
 * and Png; any other value, such as an undefined integer cast to the enum, throws
 * ArgumentOutOfRangeException.
 */
using System;
using Quaratia.Platform;

namespace Quaratia.DocumentAPI {
    internal static class RPImageFormatFunctions {
        public static AxImageFormat ToAxImageFormat(this RPImageFormat format) {
            switch (format) {
                case RPImageFormat.Bmp: return AxImageFormat.Bmp;
                case RPImageFormat.Gif: return AxImageFormat.Gif;
                case RPImageFormat.Jpeg: return AxImageFormat.Jpeg;
                case RPImageFormat.Png: return AxImageFormat.Png;
                default:
                    throw new ArgumentOutOfRangeException("format");
            }
        }
    }
}
