// Stand-in for the desktop application's style property names (not in this repository).
namespace Quaratia.Constants
{
    public enum PName
    {
        fill,
        image,
        imageAlignment,
        imageRepeat,
        borderFill,
        borderWidth,
        borderVisibility,
        cornerRadius,
        cornerVisibility,
        opacity,
        verticalAlignment,
        textShadow,
        letterCase,
        paddingTop,
        paddingRight,
        paddingBottom,
        paddingLeft,
        pinHorizontal,
        pinVertical,
        fixedWidth,
        fixedHeight,
        linePattern,
        innerShadow,
        outerShadow,
        widgetBlur,
        backdropBlur,
        fontSize,
    }
}
