/*
 * Enumerations of prototype presentation options: platform, alignment, foreground color, image
 * repeat, transitions, interactions, animation curves, actions, device presets and orientation.
 */
namespace ValdeRo.Model.NH.Expo.Typings
{
    /// <summary>
    /// Members are numbered implicitly from zero, so inserting one before Mobile or MobileApple
    /// would shift their integer values.
    /// </summary>
    public enum PlatformType {
        Web,
        Mobile,
        MobileApple,
    }

    public enum PageAlign {
        Left,
        Center,
    }

    public enum VerticalAlign {
        Top,
        Middle,
        Bottom,
    }

    public enum HorizontalAlign {
        Left,
        Center,
        Right,
    }

    public enum ForegroundColor {
        Light,
        Dark,
    }

    public enum ImageRepeat {
        NoRepeat,
        Repeat,
        RepeatX,
        RepeatY,
        StretchToCover,
        StretchToContain,
        StretchHorizontalAndVertical,
    }

    public enum EasingType {
        /// <summary>
        /// None is the zero value, so a field of this type that was never set reads as None.
        /// </summary>
        None,
        Fade,
        PushRight,
        PushLeft,
        SlideRight,
        SlideLeft,
        SlideUp,
        SlideDown,
        FlipRight,
        FlipLeft,
        FlipUp,
        FlipDown,
    }

    public enum InteractionType {
        Click,
        DoubleClick,
        SwipeRight,
        SwipeLeft,
        SwipeUp,
        SwipeDown,
    }

    public enum AnimationType {
        /// <summary>
        /// None is also the zero, default value here.
        /// </summary>
        None,
        Swing,
        Linear,
        EaseInCubic,
        EaseOutCubic,
        EaseInOutCubic,
        Bounce,
        Elastic,
    }

    public enum ActionType {
        SetPanelState,
        PreviousScreen,
        NextScreen,
        PreviousHistoryScreen,
        PointOnScreen,
        ExternalUrl,
        NavigateTo,
        ScrollPosition,
        ScrollGlobally,
        ScrollIntoView,
    }

    /// <summary>
    /// Values are explicit and have gaps, so each member is identified by its number rather than
    /// its position; a new device needs an unused number, for example not 10 or 12, which are
    /// taken.
    /// </summary>
    public enum DeviceType {
        iPhone8 = 0,
        iPhone8Plus = 1,
        iPhoneSE = 2,
        iPhone13Mini = 3,
        iPadMini8_3 = 10,
        iPadPro11 = 12,
        iPadPro12_9 = 13,
        AndroidSmall = 17,
        Custom = 20,
        Web = 21,
        Auto = 22,
        AndroidLarge = 31,
        SurfacePro8 = 32,
        iPhone13And14 = 33,
        iPhone14Plus = 34,
        iPhone14And15Pro = 35,
        iPhone14And15ProMax = 36,
    }

    public enum Orientation {
        Portrait,
        Landscape,
    }
}
