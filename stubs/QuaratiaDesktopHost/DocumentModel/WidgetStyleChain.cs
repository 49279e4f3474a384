// Stand-in for the desktop application's widget style chain (not in this repository): the style
// properties the vector-scene converter (023) sets and reads, by name (PName) or as typed
// properties. A property that was never set reads as its default.
using System;
using System.Collections.Generic;
using Quaratia.Constants;
using Quaratia.Platform;
using Quaratia.Platform.Controls;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.DocumentModel
{
    public partial class StyleProp
    {
        public StyleProp(PName name, object value)
        {
            Name = name;
            ValueAsObject = value;
        }

        public PName Name { get; }
        public object ValueAsObject { get; }
    }

    public partial class StyleProp<T> : StyleProp
    {
        public StyleProp(PName name, T value) : base(name, value)
        {
        }

        public T Value => (T)ValueAsObject;
    }

    public partial class WidgetStyleChain
    {
        private readonly Dictionary<PName, object> _Overrides = new Dictionary<PName, object>();

        /// <summary>The property's value, or null when a property kept by name was never set.</summary>
        public StyleProp this[PName name]
        {
            get
            {
                switch (name)
                {
                    case PName.fill: return new StyleProp(name, Fill);
                    case PName.borderFill: return new StyleProp(name, BorderFill);
                    case PName.borderWidth: return new StyleProp(name, BorderWidth);
                    case PName.verticalAlignment: return new StyleProp(name, VerticalAlignment);
                    case PName.linePattern: return new StyleProp(name, LinePattern);
                    case PName.fontSize: return new StyleProp(name, FontSize);
                }
                return _Overrides.TryGetValue(name, out object value) ? new StyleProp(name, value) : null;
            }
        }

        public void SetPropOverride(PName name, object value)
        {
            switch (name)
            {
                case PName.fill: Fill = (Fill)value; break;
                case PName.borderFill: BorderFill = (Fill)value; break;
                case PName.borderWidth: BorderWidth = Convert.ToDouble(value); break;
                case PName.verticalAlignment: VerticalAlignment = (AxStringAlignment)value; break;
                case PName.linePattern: LinePattern = (LineStyle)value; break;
                case PName.fontSize: FontSize = Convert.ToDouble(value); break;
                default: _Overrides[name] = value; break;
            }
        }

        private T Get<T>(PName name, T defaultValue) => _Overrides.TryGetValue(name, out object value) ? (T)value : defaultValue;

        public double PaddingTop { get => Get(PName.paddingTop, 2.0); set => _Overrides[PName.paddingTop] = value; }
        public double PaddingRight { get => Get(PName.paddingRight, 2.0); set => _Overrides[PName.paddingRight] = value; }
        public double PaddingBottom { get => Get(PName.paddingBottom, 2.0); set => _Overrides[PName.paddingBottom] = value; }
        public double PaddingLeft { get => Get(PName.paddingLeft, 2.0); set => _Overrides[PName.paddingLeft] = value; }
        public double Opacity { get => Get(PName.opacity, 1.0); set => _Overrides[PName.opacity] = value; }
        public double CornerRadius { get => Get(PName.cornerRadius, 0.0); set => _Overrides[PName.cornerRadius] = value; }
        public Position BorderVisibility { get => Get(PName.borderVisibility, Position.All); set => _Overrides[PName.borderVisibility] = value; }
        public Position CornerVisibility { get => Get(PName.cornerVisibility, Position.All); set => _Overrides[PName.cornerVisibility] = value; }
        public LetterCasing LetterCase { get => Get(PName.letterCase, LetterCasing.Normal); set => _Overrides[PName.letterCase] = value; }
        public Shadow TextShadow { get => Get(PName.textShadow, NoShadow()); set => _Overrides[PName.textShadow] = value; }
        public Shadow InnerShadow { get => Get(PName.innerShadow, NoShadow()); set => _Overrides[PName.innerShadow] = value; }
        public Shadow OuterShadow { get => Get(PName.outerShadow, NoShadow()); set => _Overrides[PName.outerShadow] = value; }
        public Blur WidgetBlur { get => Get(PName.widgetBlur, new Blur()); set => _Overrides[PName.widgetBlur] = value; }
        public Blur BackdropBlur { get => Get(PName.backdropBlur, new Blur()); set => _Overrides[PName.backdropBlur] = value; }
        public Position PinHorizontal { get => Get(PName.pinHorizontal, Position.None); set => _Overrides[PName.pinHorizontal] = value; }
        public Position PinVertical { get => Get(PName.pinVertical, Position.None); set => _Overrides[PName.pinVertical] = value; }
        public bool FixedWidth { get => Get(PName.fixedWidth, false); set => _Overrides[PName.fixedWidth] = value; }
        public bool FixedHeight { get => Get(PName.fixedHeight, false); set => _Overrides[PName.fixedHeight] = value; }
        public HashedImageRef Image { get => Get(PName.image, HashedImageRef.EMPTY_IMAGE); set => _Overrides[PName.image] = value; }
        public LayoutAlignmentInfo ImageAlignment { get => Get(PName.imageAlignment, LayoutAlignmentInfo.Default); set => _Overrides[PName.imageAlignment] = value; }
        public ImageRepeat ImageRepeat { get => Get(PName.imageRepeat, ImageRepeat.None); set => _Overrides[PName.imageRepeat] = value; }

        public StyleProp<ImageRepeat> ImageRepeatProp => new StyleProp<ImageRepeat>(PName.imageRepeat, ImageRepeat);
        public StyleProp<double> BorderWidthProp => new StyleProp<double>(PName.borderWidth, BorderWidth);
        public StyleProp<Fill> BorderFillProp => new StyleProp<Fill>(PName.borderFill, BorderFill);
        public StyleProp<Position> BorderVisibilityProp => new StyleProp<Position>(PName.borderVisibility, BorderVisibility);

        /// <summary>Line height that text in this style gets when its paragraphs set none.</summary>
        public double GetAutoLineSpacing() => Math.Round(FontSize * 1.2, 2);

        private static Shadow NoShadow() => new Shadow(false, 0, 0, 0, 0, AxColor.Black);
    }
}
