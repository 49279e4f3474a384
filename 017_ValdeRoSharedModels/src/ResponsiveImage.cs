/*
 * Holds an image URL with its pixel density; both can be set only through the constructors.
 */
namespace ValdeRo.Shared.Models
{
    public class ResponsiveImage
    {
        public ResponsiveImage() { }

        public ResponsiveImage(string url)
        {
            Url = url;
        }
        public ResponsiveImage(string url, int density) : this(url)
        {
            Density = density;
        }

        public string Url { get; private set; }

        private const int DEFAULT_DENSITY = 1;
        /// <summary>
        /// The initializer runs before any constructor body, so the parameterless and url-only
        /// constructors leave Density at 1.
        /// </summary>
        public int Density { get; private set; } = DEFAULT_DENSITY;
    }
}
