using System;
using System.Collections.Generic;
using System.Text;
using Quaratia.Constants;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Interaction;
using Quaratia.Platform;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.ObjectPersistanceContext.Annotations;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.View;
using Quaratia.Document.Widgets;
using Quaratia.DocumentAPI;
using Quaratia.DocumentAPI.Widgets;
using Quaratia.Linq;

namespace Quaratia.Document
{
    /// <summary>
    /// Represents an event on a widget (e.g.:  OnClick)
    /// </summary>
    public class RPInteraction : RPObject
    {
        /// <summary>
        /// Filled on the first read of Events and reused afterwards, so later changes to the tree
        /// map's events are not reflected here.
        /// </summary>
        private List<RPEvent> _Events = null;

        internal RPInteraction(IxTreeMap i)
            : base(i)
        { }


        public IEnumerable<RPEvent> Events
        {
            get
            {
                // The list is built once per wrapper. Hidden event types are left out, so Events
                // can hold fewer entries than the tree map.
                if (_Events == null)
                {
                    var treeMap = GetObjectTypedAs<IxTreeMap>();
                    _Events = new List<RPEvent>();

                    // Each event wrapper gets this interaction as its owner.
                    foreach (var e in treeMap.GetEvents().WhereNot(e => e.EventType.IsHidden()))
                        _Events.Add(new RPEvent(e, this));
                }

                return _Events;
            }
        }


        public string InteractionDescription
        {
            get
            {
                var tree = GetObjectTypedAs<IxTreeMap>();

                return tree.GetFullTreeMapDescription();
            }
        }


        /// <summary>
        /// Hidden event types count as absent, as they do in Events. Callers get null, not a
        /// wrapper, for both cases.
        /// </summary>
        RPEvent GetEvent(IxEventType eventType)
        {
            var _event = GetObjectTypedAs<IxTreeMap>().GetEvent(eventType);
            if (_event == null || _event.EventType.IsHidden())
                return null;

            // A new wrapper is created on every call, separate from the ones cached in _Events.
            return new RPEvent(_event, this);
        }



        /// <summary>
        /// Returns an empty list rather than null when the event is missing or hidden, so callers
        /// can always enumerate the result.
        /// </summary>
        internal IEnumerable<DocumentAPI.Interactions.RPCase> GetCases(IxEventType eventType)
        {
            var e = GetEvent(eventType);
            if (e != null)
                return e.GetCases();

            return new List<DocumentAPI.Interactions.RPCase>();
        }
    }

    /// <summary>
    /// A representation of a value/key pairing.  This is a struct so that comparison can be done by value.
    /// </summary>
    /// <typeparam name="TFirst"></typeparam>
    /// <typeparam name="TSecond"></typeparam>
    public struct Pair<TFirst, TSecond>
    {
        /// <summary>
        /// Chaining to this() sets every field to its default before the two readonly fields are
        /// assigned.
        /// </summary>
        public Pair(TFirst first, TSecond second) : this()
        {
            First = first;
            Second = second;
        }

        public readonly TFirst First;
        public readonly TSecond Second;
    }


    /// <summary>
    /// Annotation of a Widget
    /// </summary>
    public class RPAnnotation : RPObject
    {
        /// <summary>
        /// Widget that owns annotation
        /// Returns null if it belongs to a page
        /// </summary>
        public RPWidget Owner { get; }

        /// <summary>
        /// Annotation 
        /// </summary>
        public string Footnote { get; }

        /// <summary>
        /// The annotation is null only for RPDummyAnnotation, which passes null together with an
        /// empty footnote.
        /// </summary>
        internal RPAnnotation(Annotation ann, RPWidget owner = null, string footnote = null)
            : base(ann)
        {
            Owner = owner;
            Footnote = footnote;
        }

        /// <summary>
        /// Gets the name of the properties that provide annotation data.
        /// </summary>
        /// <returns></returns>
        public virtual IEnumerable<string> PropertyNames
        {
            get
            {
                var ann = GetObjectTypedAs<Annotation>();

                // Names come from the annotation's effective property key, and each is read lazily
                // as the sequence is enumerated.
                foreach (PropertyName p in ann.EffectivePropertyKey.PropertyNames)
                    yield return p.Name;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the specified property is empty.
        /// </summary>
        /// <param name="propertyName">The property name.</param>
        /// <returns>True if the specified property is empty; otherwise, false.</returns>
        public bool IsPropertyEmpty(string propertyName)
        {
            var ann = GetObjectTypedAs<Annotation>();
            return ann.IsPropertyEmpty(propertyName);
        }

        /// <summary>
        /// Gets the value of the specified property.
        /// </summary>
        /// <param name="propertyName">The name of the property.</param>
        /// <returns>The value of the property.</returns>
        public System.Object GetPropertyValue(string propertyName)
        {
            var ann = GetObjectTypedAs<Annotation>();
            return ann.GetPropertyValue(propertyName);
        }

        /// <summary>
        /// Gets the text contents of the specified property.
        /// </summary>
        /// <param name="propertyName">The property name.</param>
        /// <returns>The text of the property value.</returns>
        /// <remarks>If the property value is a rich text, the formatted text is returned as plain text.</remarks>
        public virtual string GetPropertyTextValue(string propertyName)
        {
            var ann = GetObjectTypedAs<Annotation>();
            return ann.GetPropertyTextValue(propertyName);
        }

        /// <summary>
        /// checks if the property value is console rich text string
        /// </summary>
        /// <param name="propName"></param>
        /// <returns></returns>
        public bool IsRichTextValue(string propName)
        {
            return true;
        }

        public bool AllowText()
        {
            return GetObjectTypedAs<Annotation>().StaticFields.Text();
        }

        public bool AllowIx()
        {
            return GetObjectTypedAs<Annotation>().StaticFields.Ix();
        }

        /// <summary>
        /// Lets a widget without a real annotation still be handed an RPAnnotation owned by it.
        /// </summary>
        public static RPAnnotation GetDummy(RPWidget owner)
        {
            return new RPDummyAnnotation(owner);
        }

        /// <summary>
        /// Only PropertyNames and GetPropertyTextValue are overridden. They answer with an empty
        /// array and an empty string without reading the null wrapped annotation.
        /// </summary>
        class RPDummyAnnotation : RPAnnotation
        {
            public RPDummyAnnotation(RPWidget owner)
                : base(null, owner, "")
            {

            }

            public override IEnumerable<string> PropertyNames
            {
                get
                {
                    return new string[0];
                }
            }

            public override string GetPropertyTextValue(string propertyName)
            {
                return "";
            }
        }
    }

    internal static class RPColorFunctions
    {
        public static RPColor ToRPColor(this AxColor color)
        {
            return new RPColor { A = color.A, B = color.B, G = color.G, R = color.R };
        }
    }

    /// <summary>
    /// RPColor is a public interface for AxColor.  RPColor represents a color in the Quaratia Document Model.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("RPColor: ARGB = ({A}, {R}, {G}, {B})")]
    public struct RPColor
    {
        /// <summary>
        /// Channels are stored as bytes but exposed as int, so every value read back is in 0..255.
        /// </summary>
        private byte _A, _R, _G, _B;

        /// <summary>
        /// Gets the Alpha value of the color.
        /// </summary>
        public int A
        {
            get { return _A; }
            // The int is narrowed to a byte in the default unchecked context, so it wraps: 256
            // becomes 0, 300 becomes 44, and -1 becomes 255.
            set { _A = (byte)value; }
        }

        /// <summary>
        /// Gets the Red value of the color.
        /// </summary>
        public int R
        {
            get { return _R; }
            set { _R = (byte)value; }
        }

        /// <summary>
        /// Gets the Green value of the color.
        /// </summary>
        public int G
        {
            get { return _G; }
            set { _G = (byte)value; }
        }

        /// <summary>
        /// Gets the Blue value of the color.
        /// </summary>
        public int B
        {
            get { return _B; }
            set { _B = (byte)value; }
        }

        /// <summary>
        /// The byte casts here wrap out-of-range arguments the same way the property setters do.
        /// </summary>
        public static RPColor FromArgb(int a, int r, int g, int b)
        {
            return new RPColor() { A = (byte)a, R = (byte)r, G = (byte)g, B = (byte)b };
        }

        public static RPColor FromArgb(int a, RPColor color)
        {
            return FromArgb(a, color.R, color.G, color.B);
        }

        public static RPColor FromArgb(int r, int g, int b)
        {
            // The three-argument form is always fully opaque (alpha 255).
            return FromArgb(255, r, g, b);
        }

        /// <summary>
        /// The uint-to-int cast keeps the bit pattern. 0xFF000000 becomes a negative int but yields
        /// the same A, R, G and B bytes.
        /// </summary>
        public static RPColor FromArgb(uint value)
        {
            return FromArgb((int)value);
        }

        /// <summary>
        /// The value is read as 0xAARRGGBB. BitConverter uses the machine's byte order, and on
        /// little-endian machines bytes[0] is the low byte (blue). For example, 0x80FF4000 gives
        /// A=0x80, R=0xFF, G=0x40, B=0x00.
        /// </summary>
        public static RPColor FromArgb(int value)
        {
            var bytes = BitConverter.GetBytes(value);

            // The byte indices assume little-endian order; on a big-endian machine the channels
            // would come out reversed.
            return new RPColor() { A = bytes[3], R = bytes[2], G = bytes[1], B = bytes[0] };
        }

        public override string ToString()
        {
            return "Color(argb) = (" + A + ", " + R + ", " + G + ", " + B + ")";
        }

        public string ToHtmlColor()
        {
            // Opaque colors give six hex digits, such as #FF4000. Any other alpha is prefixed,
            // with alpha first, as #80FF4000. This is the same ARGB order as ToArgb.
            string s = A != 255 ? $"{A:X2}{R:X2}{G:X2}{B:X2}" : $"{R:X2}{G:X2}{B:X2}";
            return "#" + s;
        }

        /// <summary>
        /// This is the inverse of FromArgb(int): the bytes are laid out blue-first so that, on
        /// little-endian machines, A ends up in the high byte. (0x80, 0xFF, 0x40, 0x00) gives
        /// 0x80FF4000.
        /// </summary>
        public int ToArgb()
        {
            byte[] colorBytes = new byte[] { (byte)B, (byte)G, (byte)R, (byte)A };

            return BitConverter.ToInt32(colorBytes, 0);
        }

        /// <summary>
        /// Equality compares all four channels, including alpha, so an opaque color and a
        /// translucent one never compare equal even when their RGB values match.
        /// </summary>
        public static bool operator ==(RPColor c1, RPColor c2)
        {
            return c1.A == c2.A && c1.R == c2.R && c1.G == c2.G && c1.B == c2.B;
        }

        public static bool operator !=(RPColor c1, RPColor c2)
        {
            return !(c1 == c2);
        }

        public bool Equals(RPColor other)
        {
            return this == other;
        }

        public override bool Equals(object obj)
        {
            // The type test already fails for null, so the null check only short-circuits early.
            return obj != null
                    && obj is RPColor
                    && Equals((RPColor)obj);
        }

        public override int GetHashCode()
        {
            // Avoid overflow
            unchecked
            {
                // Each channel is folded in with the multiplier 397 so that channel order affects
                // the hash. unchecked lets the multiplication wrap instead of throwing in checked
                // builds.
                int hashCode = this.A;
                hashCode = (hashCode * 397) ^ this.R;
                hashCode = (hashCode * 397) ^ this.G;
                hashCode = (hashCode * 397) ^ this.B;
                return hashCode;
            }
        }
    }

    internal static class RPLineEndingFunctions
    {
        /// <summary>
        /// Arrow styles with no case here fall through to None rather than throwing.
        /// </summary>
        public static RPLineEnding GetLineEnding(this ArrowStyle arrow)
        {
            switch (arrow)
            {
                case ArrowStyle.Diamond:
                    return RPLineEnding.Diamond;
                case ArrowStyle.FilledTriangle:
                    return RPLineEnding.FilledTriangle;
                case ArrowStyle.ReverseCrow:
                    return RPLineEnding.ReverseCrow;
                case ArrowStyle.SkinnyTriangle:
                    return RPLineEnding.SkinnyTriangle;
                case ArrowStyle.CrossBar:
                    return RPLineEnding.CrossBar;
            }

            return RPLineEnding.None;
        }
    }

    internal static class RPLinePatternFunctions
    {
        /// <summary>
        /// Unlisted line styles, including any added to LineStyle later, map to None.
        /// </summary>
        public static RPLinePattern GetLinePattern(this LineStyle ls)
        {
            switch (ls)
            {
                case LineStyle.Solid:
                    return RPLinePattern.Solid;
                case LineStyle.LongDash:
                    return RPLinePattern.LongDash;
                case LineStyle.MediumDash:
                    return RPLinePattern.MediumDash;
                case LineStyle.ShortDash:
                    return RPLinePattern.ShortDash;
                case LineStyle.DashDot:
                    return RPLinePattern.DashDot;
                case LineStyle.DashDotDot:
                    return RPLinePattern.DashDotDot;
                case LineStyle.LongDashShortDash:
                    return RPLinePattern.LongDashShortDash;
                case LineStyle.Dot:
                    return RPLinePattern.Dot;
            }

            return RPLinePattern.None;
        }
    }

    /// <summary>
    /// Represents a package with document model type of Master.
    /// </summary>
    public class RPMasterPackageInfo : RPPackageInfo
    {
        internal RPMasterPackageInfo(MasterPackageInfo mpi)
            : base(mpi)
        { }


        /// <summary>
        /// Any master mode other than CustomWidget and Background is reported as Normal.
        /// </summary>
        RPMasterMode GetMode(MasterMode mm)
        {
            switch (mm)
            {
                case MasterMode.CustomWidget:
                    return RPMasterMode.CustomWidget;
                case MasterMode.Background:
                    return RPMasterMode.Background;
            }

            return RPMasterMode.Normal;
        }


        /// <summary>
        /// This is computed on every read and is not cached.
        /// </summary>
        public bool HasCircularReference => GetObjectTypedAs<MasterPackageInfo>().HasCircularChain();


        public RPMasterMode Mode
        {
            get
            {
                var mpi = GetObjectTypedAs<MasterPackageInfo>();
                return GetMode(mpi.Mode);
            }
        }
    }

    /// <summary>
    /// Interface to PersistableObject.
    /// </summary>
    public partial class RPObject
    {
        /// <summary>
        /// Every wrapper holds exactly one model object. Equality and hashing below depend only on
        /// that object.
        /// </summary>
        internal RPObject(PersistableObject obj)
        {
            WrappedObject = obj;
        }

        /// <summary>
        /// The underneath document model object that's wrapped by the current RPObject instance.
        /// </summary>
        internal PersistableObject WrappedObject { get; }

        /// <summary>
        /// Gets the handle to the object which uniquely identifies the object.
        /// </summary>
        public RPObjectHandle ObjectHandle => new RPObjectHandle(WrappedObject.UniqueIdentifier);

        /// <summary>
        /// Two wrappers around the same model object are equal and hash the same, even though they
        /// are separate instances.
        /// </summary>
        public override int GetHashCode() => WrappedObject.GetHashCode();

        /// <summary>
        /// Equality holds across RPObject subclasses whenever the wrapped objects are equal.
        /// </summary>
        public override bool Equals(object other) => other is RPObject rpObject && WrappedObject.Equals(rpObject.WrappedObject);
    }    

    /// <summary>
    /// A reference to an object
    /// </summary>
    public class RPObjectHandle
    {
        internal RPObjectHandle(Guid val)
        {
            Value = val;
        }

        public Guid Value { get; }


        public override bool Equals(object obj)
        {
            // Handles compare by Guid value, not by reference.
            return obj is RPObjectHandle && ((RPObjectHandle)obj).Value == Value;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }


        /// <summary>
        /// The call goes through Equals on the left operand, so the left operand is dereferenced.
        /// </summary>
        public static bool operator ==(RPObjectHandle rph1, RPObjectHandle rph2)
        {
            return rph1.Equals(rph2);
        }

        public static bool operator !=(RPObjectHandle rph1, RPObjectHandle rph2)
        {
            return !rph1.Equals(rph2);
        }
    }

    /// <summary>
    /// A reference to an object
    /// </summary>
    public struct RPPackageHandle
    {
        public RPPackageHandle(Guid val)
        {
            Value = val;
        }

        public Guid Value { get; }

        /// <summary>
        /// Only boxed RPPackageHandle values can be equal. Any other type, and null, gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is RPPackageHandle)
                return ((RPPackageHandle)obj).Value == Value;
            return false;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        /// <summary>
        /// As a struct, a default handle carries Guid.Empty and compares equal to any other default
        /// handle.
        /// </summary>
        public static bool operator ==(RPPackageHandle rph1, RPPackageHandle rph2)
        {
            return rph1.Equals(rph2);
        }

        public static bool operator !=(RPPackageHandle rph1, RPPackageHandle rph2)
        {
            return !rph1.Equals(rph2);
        }
    }


    /// <summary>
    /// Interface to PageInfo and MasterPageInfo.
    /// </summary>
    public class RPPackageInfo : RPObject
    {
        internal RPPackageInfo(PackageInfo info) : base(info)
        { }


        public RPPackageHandle PackageHandle => new RPPackageHandle(GetObjectTypedAs<PackageInfo>().PackageId);
        public string PackageName => GetObjectTypedAs<PackageInfo>().PackageName;


        /// <summary>
        /// Only ids whose package info exists and whose type name is exactly "Quaratia:Master" are
        /// yielded. Ids with no package info are skipped.
        /// </summary>
        public IEnumerable<RPPackageHandle> UsedMasters
        {
            get
            {
                var info = GetObjectTypedAs<PackageInfo>();
                // This is evaluated lazily: the document is queried again every time the sequence
                // is enumerated.
                foreach (var masterId in info.GetLoadedPackageIds(true, false))
                {
                    var mi = info.ParentDocument.GetPackageInfo(masterId);
                    if (mi != null && mi.PackageTypeName.Equals("Quaratia:Master"))
                        yield return new RPPackageHandle(masterId);
                }
            }
        }
    }

    /// <summary>
    /// RPPoint is a public interface for Point.  RPPoint represents a 2-D coordinate.
    /// </summary>
    public struct RPPoint
    {
        /// <summary>
        /// Point is copied in and out by value, so the X and Y setters change only this RPPoint.
        /// </summary>
        private Point _InnerPoint;

        public RPPoint(double x, double y)
        {
            _InnerPoint = new Point(x, y);
        }

        /// <summary>
        /// Returns whether this structure point is emty.  A structure point is empty when both of its x and y coordinates are NaN(Not A Number).
        /// </summary>
        public bool IsEmpty => _InnerPoint.IsEmptyPoint;

        /// <summary>
        /// The X component of the structure point.  If the structure point is empty, this property returns NaN.
        /// </summary>
        public double X
        {
            get { return _InnerPoint.X; }
            set { _InnerPoint.X = value; }
        }

        /// <summary>
        /// A structure Point.Empty which may be used as a default value in case initial value be an structure point is needed.
        /// </summary>
        public static RPPoint Empty => Convert(Point.EMPTY);

        /// <summary>
        /// The Y component of the structure point.  If the structure point is empty, this property returns NaN.
        /// </summary>
        public double Y
        {
            get { return _InnerPoint.Y; }
            set { _InnerPoint.Y = value; }
        }

        /// <summary>
        /// Returns the string representation of this object.
        /// </summary>
        /// <returns>Returns the string representation of this object.</returns>
        public override string ToString() => _InnerPoint.ToString();

        internal static RPPoint Convert(Point pf)
        {
            return new RPPoint(pf.X, pf.Y);
        }

        /// <summary>
        /// This operator makes summation of two point structures.
        /// </summary>
        /// <param name="p1">An first component of summation operation.</param>
        /// <param name="p2">A second component of summation operation.</param>
        /// <returns>The summation of p1 and p2 point structures.</returns>
        public static RPPoint operator +(RPPoint p1, RPPoint p2)
            => new RPPoint(p1.X + p2.X, p1.Y + p2.Y);

        /// <summary>
        /// This operator makes substraction of two point structures.
        /// </summary>
        /// <param name="p1">An first component of substraction operation.</param>
        /// <param name="p2">A second component of substraction operation.</param>
        /// <returns>The substraction of p1 and p2 point structures.</returns>
        public static RPPoint operator -(RPPoint p1, RPPoint p2)
            => new RPPoint(p1.X - p2.X, p1.Y - p2.Y);

        /// <summary>
        /// Tests two given point structures for equality.
        /// </summary>
        /// <param name="o">The given object for test.</param>
        /// <returns>True if this two point structures are equal, false otherwise.</returns>
        public override bool Equals(object o)
        {
            // Unboxing throws for null and for any other type. The catch turns both cases into
            // false.
            try
            {
                RPPoint p2 = (RPPoint)o;
                // Equality is delegated to Point's own == operator, including however that
                // operator treats NaN.
                return this._InnerPoint == p2._InnerPoint;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Returns the hash code associated with this point.
        /// </summary>
        /// <returns>The hash codde of this point.</returns>
        public override int GetHashCode() => _InnerPoint.GetHashCode();


        /// <summary>
        /// A shortcut for point being equal operation overload.
        /// </summary>
        /// <param name="p1">An first point object which is component of point being equal operation.</param>
        /// <param name="p2">A second point object which is component of point being equal operation.</param>
        /// <returns>Returns true if p1 and p2 are equal, false otherwise.</returns>
        public static bool operator ==(RPPoint p1, RPPoint p2) => p1._InnerPoint == p2._InnerPoint;

        /// <summary>
        /// A shortcut for point not being equal operation overload.
        /// </summary>
        /// <param name="p1">An first point object which is component of point not being equal operation.</param>
        /// <param name="p2">A second point object which is component of point not being equal operation.</param>
        /// <returns>Returns true if p1 and p2 are not equal, false otherwise.</returns>
        public static bool operator !=(RPPoint p1, RPPoint p2) => p1._InnerPoint != p2._InnerPoint;
    }

    /// <summary>
    /// RPRectangle is a public interface for Rect.  RPRectangle stores the coordinates, width, and height of a rectangle.
    /// </summary>
    public struct RPRectangle
    {
        /// <summary>
        /// Location and size are stored separately. Right and Bottom are derived from them rather
        /// than stored.
        /// </summary>
        private Point _InnerLocation;
        private Size _InnerSize;

        public RPRectangle(double x, double y, double width, double height)
        {
            _InnerLocation = new Point(x, y);
            _InnerSize = new Size(width, height);
        }

        /// <summary>
        /// The x coordinate of this rectangle
        /// </summary>
        public double X
        {
            get { return _InnerLocation.X; }
            set { _InnerLocation.X = value; }
        }

        /// <summary>
        /// The y coordinate of this rectangle
        /// </summary>
        public double Y
        {
            get { return _InnerLocation.Y; }
            set { _InnerLocation.Y = value; }
        }

        /// <summary>
        /// The width of this rectangle
        /// </summary>
        public double Width
        {
            get { return _InnerSize.Width; }
            set { _InnerSize.Width = value; }
        }

        /// <summary>
        /// The height of this rectangle
        /// </summary>
        public double Height
        {
            get { return _InnerSize.Height; }
            set { _InnerSize.Height = value; }
        }

        /// <summary>
        /// The location point of this rectangle
        /// </summary>
        public Point Location
        {
            // This returns the platform Point type, not RPPoint, and it is a copy: changing it
            // does not move the rectangle.
            get { return new Point(X, Y); }
        }

        /// <summary>
        /// The Left of this rectangle
        /// </summary>
        public double Left
        {
            get { return X; }
        }

        /// <summary>
        /// The Right of this rectangle
        /// </summary>
        public double Right
        {
            // Right is X + Width, so X=10 and Width=30 give 40. A negative width puts Right to the
            // left of Left.
            get { return X + Width; }
        }

        /// <summary>
        /// The Top of this rectangle
        /// </summary>
        public double Top
        {
            get { return Y; }
        }

        /// <summary>
        /// The Bottom edge of this rectangle
        /// </summary>
        public double Bottom
        {
            // Bottom is Y + Height, so Y=5 and Height=20 give 25.
            get { return Y + Height; }
        }

        /// <summary>
        /// Empty is the all-zero rectangle at the origin. It is a fresh value on each read.
        /// </summary>
        public static RPRectangle Empty => new RPRectangle(0, 0, 0, 0);


        /// <summary>
        /// The string representation of a Rectangle using slashes
        /// </summary>        
        public override string ToString() => new Rect(_InnerLocation, _InnerSize).ToString();

        internal static RPRectangle Convert(Quaratia.Platform.Drawing.Rect rf)
        {
            return new RPRectangle(rf.X, rf.Y, rf.Width, rf.Height);
        }

        public override bool Equals(object o)
        {
            // Unboxing throws for null and for any other type, and the catch turns both into
            // false.
            try
            {
                RPRectangle comp = (RPRectangle)o;
                return this == comp;
            }
            catch
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            // The hash comes from an equivalent Rect, while equality compares location and size
            // directly.
            return new Rect(_InnerLocation, _InnerSize).GetHashCode();
        }

        public static bool operator ==(RPRectangle r1, RPRectangle r2)
        {
            // Both location and size must match. Two empty rectangles at different origins are
            // therefore not equal.
            return r1._InnerLocation == r2._InnerLocation && r1._InnerSize == r2._InnerSize;
        }

        public static bool operator !=(RPRectangle r1, RPRectangle r2)
        {
            return r1._InnerLocation != r2._InnerLocation || r1._InnerSize != r2._InnerSize;
        }
    }

    /// <summary>
    /// RPSize is a public interface for Size. RPSize stores a pair of double values, conventionally width and height.
    /// </summary>
    public struct RPSize
    {
        /// <summary>
        /// Size is held by value, so the setters affect only this copy.
        /// </summary>
        private Size _InnerSize;

        public RPSize(double width, double height)
        {
            _InnerSize = new Size(width, height);
        }

        /// <summary>
        /// The height component of the size
        /// </summary>
        public double Height
        {
            get { return _InnerSize.Height; }
            set { _InnerSize.Height = value; }
        }

        /// <summary>
        /// The width component of the size
        /// </summary>
        public double Width
        {
            get { return _InnerSize.Width; }
            set { _InnerSize.Width = value; }
        }

        /// <summary>
        /// Returns whether the size is empty. The Size is empty if the width and height are 0
        /// </summary>
        public bool IsEmpty => _InnerSize.IsEmptySize;

        /// <summary>
        /// A structure Size.Empty which may be used as a default value in case initial value be an structure size is needed. (both width and height are set to zero)
        /// </summary>
        public static RPSize Empty => Convert(Size.EMPTY);

        /// <summary>
        /// The string representation of Width and Height
        /// </summary>
        public override string ToString() => _InnerSize.ToString();

        internal static RPSize Convert(Size sf)
        {
            return new RPSize(sf.Width, sf.Height);
        }

        /// <summary>
        /// This operator makes summation of two size structures.
        /// </summary>
        /// <param name="p1">An first component of summation operation.</param>
        /// <param name="p2">A second component of summation operation.</param>
        /// <returns>The summation of p1 and p2 size structures.</returns>
        public static RPSize operator +(RPSize p1, RPSize p2)
            => new RPSize(p1.Width + p2.Width, p1.Height + p2.Height);

        /// <summary>
        /// This operator makes substraction of two size structures.
        /// </summary>
        /// <param name="p1">An first component of substraction operation.</param>
        /// <param name="p2">A second component of substraction operation.</param>
        /// <returns>The substraction of p1 and p2 size structures.</returns>
        public static RPSize operator -(RPSize p1, RPSize p2)
            => new RPSize(p1.Width - p2.Width, p1.Height - p2.Height);

        public override int GetHashCode() => _InnerSize.GetHashCode();

        /// <summary>
        /// Tests two given size structures for equality.
        /// </summary>
        /// <param name="o">The given object for test.</param>
        /// <returns>True if this two size structures are equal, false otherwise.</returns>
        public override bool Equals(object o)
        {
            // Unboxing throws for null and for other types, and the catch turns both into false.
            try
            {
                RPSize p2 = (RPSize)o;
                return this._InnerSize == p2._InnerSize;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A shortcut for size being equal operation overload.
        /// </summary>
        /// <param name="s1">An first size object which is component of size being equal operation.</param>
        /// <param name="s2">A second size object which is component of size being equal operation.</param>
        /// <returns>Returns true if p1 and p2 are equal, false otherwise.</returns>
        public static bool operator ==(RPSize s1, RPSize s2) => s1._InnerSize == s2._InnerSize;


        /// <summary>
        /// A shortcut for size not being equal operation overload.
        /// </summary>
        /// <param name="s1">An first size object which is component of size not being equal operation.</param>
        /// <param name="s2">A second size object which is component of size not being equal operation.</param>
        /// <returns>Returns true if p1 and p2 are not equal, false otherwise.</returns>
        public static bool operator !=(RPSize s1, RPSize s2) => s1._InnerSize != s2._InnerSize;
    }



    internal static class RPStringAlignmentFunctions
    {
        /// <summary>
        /// This is a plain numeric cast. It relies on AxStringAlignment and RPStringAlignment using
        /// the same underlying values, and any value with no matching member passes through
        /// unchanged.
        /// </summary>
        public static RPStringAlignment ToRPStringAlignment(this AxStringAlignment a)
        {
            return (RPStringAlignment)a;
        }
    }


    internal class RPStyle : RPObject
    {       

        
        public RPStyle(DesignDocument doc)
            : base(doc)
        { }
    }


    /// <summary>
    /// Represents a target of an IxEvent (an OnClick event can have a target target of 'Open Reference'
    /// </summary>
    public class RPTarget : RPObject
    {
        internal RPTarget(IxTarget t) : base(t)
        { }


        /// <summary>
        /// Target types other than BackUrl, Page and ReloadPage are all reported as WebUrl.
        /// </summary>
        public RPTargetType TargetType
        {
            get
            {
                switch (GetObjectTypedAs<IxTarget>().TargetType)
                {
                    case IxTargetType.BackUrl:
                        return RPTargetType.BackUrl;

                    case IxTargetType.Page:
                        return RPTargetType.Page;

                    case IxTargetType.ReloadPage:
                        return RPTargetType.ReloadPage;

                    default:
                        return RPTargetType.WebUrl;
                }
            }
        }


        /// <summary>
        /// This is meaningful only for Page targets. For other target types it carries whatever id
        /// the model holds.
        /// </summary>
        public RPPackageHandle TargetPageHandle => new RPPackageHandle(GetObjectTypedAs<IxTarget>().TargetPagePackageId);
        public string TargetUrl => GetObjectTypedAs<IxTarget>().Hyperlink;
    }

    /// <summary>
    /// A wrapper object for the document model sitemap.
    /// </summary>
    public class RPTreeMap : RPObject
    {
        /// <summary>
        /// Built on the first read of RootNodes and reused afterwards, so later sitemap changes are
        /// not seen through this wrapper.
        /// </summary>
        private List<RPTreeMapNode> _RootNodes = null;

        internal RPTreeMap(TreeMap tm)
            : base(tm)
        { }


        public IEnumerable<RPTreeMapNode> RootNodes
        {
            get
            {
                if (_RootNodes == null)
                {
                    _RootNodes = new List<RPTreeMapNode>();
                    // Roots are the children of the tree's top node; the top node itself is never
                    // exposed.
                    foreach (var child in GetObjectTypedAs<TreeMap>().Tree.Children)
                        _RootNodes.Add(new RPTreeMapNode(child, this));
                }

                return _RootNodes;
            }
        }
    }


    /// <summary>
    /// Represents a node in the tree map.
    /// </summary>
    public class RPTreeMapNode : RPObject
    {
        /// <summary>
        /// The owning tree map is kept because node values can only be resolved through it.
        /// </summary>
        private readonly RPTreeMap _Tree;
        private List<RPTreeMapNode> _ChildNodes;

        internal RPTreeMapNode(Node n, RPTreeMap parentTree)
            : base(n)
        {
            // Every node, however deep, shares the one RPTreeMap it was created from.
            _Tree = parentTree;
        }

        public IEnumerable<RPTreeMapNode> ChildNodes
        {
            get
            {
                // Children are wrapped once, on first access, and cached like the root nodes.
                if (_ChildNodes == null)
                {
                    _ChildNodes = new List<RPTreeMapNode>();
                    foreach (var child in GetObjectTypedAs<Node>().Children)
                        _ChildNodes.Add(new RPTreeMapNode(child, _Tree));
                }

                return _ChildNodes;
            }
        }


        public RPTreeMapNodeType NodeType
        {
            get
            {
                var unwrapped = GetUnwrappedNodeValue();
                if (unwrapped is MasterTreeFolder)
                    return RPTreeMapNodeType.Folder;

                if (unwrapped is Guid)
                    return RPTreeMapNodeType.PackageHandle;

                // A value that is neither a folder nor a Guid yields -1, which matches no
                // RPTreeMapNodeType member.
                return (RPTreeMapNodeType)(-1);
            }
        }

        /// <summary>
        /// Either a String or a PackageHandle
        /// </summary>
        public object NodeValue
        {
            get
            {
                var unwrapped = GetUnwrappedNodeValue();
                // Guids are returned wrapped as RPPackageHandle, never as a raw Guid.
                if (unwrapped is Guid)
                {
                    var id = (Guid)unwrapped;
                    return new RPPackageHandle(id);
                }

                var mf = unwrapped as MasterTreeFolder;
                if (mf != null)
                    return mf.Name;

                // Anything else, including null, is returned exactly as the tree map gave it.
                return unwrapped;
            }
        }

        private object GetUnwrappedNodeValue()
        {
            var node = GetObjectTypedAs<Node>();
            // The node alone does not carry its value; the tree map resolves it from the node.
            return _Tree.GetObjectTypedAs<TreeMap>().GetObjectFromNode(node);
        }
    }


    public class ScreenShotOptions
    {
        public ScreenShotOptions()
        {
        }
    }
}
