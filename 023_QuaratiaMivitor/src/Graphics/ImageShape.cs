namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// When IsHash is set, Data is a key into Root.ImageMap.
    /// </summary>
    internal class ImageShape : Shape {
        public string Data { get; set; }

        /// <summary>
        /// Data is actually canonical hash; needs
        /// to be eventually mapped to valid data URI.
        /// </summary>
        public bool IsHash { get; set; }
        public double[] Corners { get; set; }
    }
}
