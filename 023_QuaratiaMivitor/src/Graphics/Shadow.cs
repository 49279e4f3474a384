namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// TextShadows are in ARGB format, with some wiggle room.
    /// </summary>
    internal class Shadow : Effect {
        /// <summary>
        /// Offset, blur and spread are in the same units as the shape.
        /// </summary>
        public ShadowType ShadowType { get; set; }
        public Point Offset { get; set; }
        public double Blur { get; set; }
        public double Spread { get; set; }
        public Color Color { get; set; }
    }
}
