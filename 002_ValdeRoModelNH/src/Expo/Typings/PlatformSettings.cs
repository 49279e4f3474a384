/*
 * Defines the size-and-orientation pair that each Platform carries, and the abstract Platform that
 * moves layout settings between the typed platform objects and the flat ExpoProject columns. A
 * Platform is built from a project through FromProject or a subclass constructor, and ApplyTo
 * writes it back. Type is derived from Device rather than stored.
 */
namespace ValdeRo.Model.NH.Expo.Typings
{
    /// <summary>
    /// A mutable value type read through properties returns copies, so to change a stored size,
    /// assign a whole new Dimensions.
    /// </summary>
    public struct Dimensions
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public Dimensions(int width, int height)
        {
            this.Width = width;
            this.Height = height;
        }
    }

    public class PlatformSettings
    {
        public Orientation Orientation { get; set; }
        public Dimensions Dimensions { get; set; }

        /// <summary>
        /// Defaults to the AndroidSmall entry, 360x640 in Portrait; an object initializer used
        /// after this constructor replaces both values.
        /// </summary>
        public PlatformSettings()
        {
            this.Orientation = Orientation.Portrait;
            this.Dimensions = PlatformInfo.DeviceSettings[DeviceType.AndroidSmall].Dims.Value;
        }

        public PlatformSettings(Dimensions dimensions)
        {
            // Example: 1024x768 gives Landscape, while 768x1024 or 500x500 gives Portrait.
            this.Orientation = dimensions.Width > dimensions.Height
                                ? Orientation.Landscape
                                : Orientation.Portrait;

            this.Dimensions = dimensions;
        }

        public PlatformSettings(Orientation orientation, Dimensions dimensions)
        {
            this.Orientation = orientation;
            this.Dimensions = dimensions;
        }
    }

    public abstract class Platform
    {
        #region Variables
        /// <summary>
        /// Reads always derive Type from Device through GetPlatformType. The empty setter accepts
        /// assignments from constructors and JSON population, but Type keeps following Device.
        /// </summary>
        public PlatformType Type { get => Device.GetPlatformType(); set { /* set to noop */ } }

        public DeviceType Device { get; set; }

        public PlatformSettings Settings { get; set; }
        #endregion

        #region Background Properties
        public string BackgroundColor { get; set; }
        public bool IsUsingBackgroundColor { get; set; }
        #endregion

        public Platform() { }
        /// <summary>
        /// Rebuilds the settings from the project's flat columns; subclass constructors add their
        /// own fields after this runs.
        /// </summary>
        public Platform(ExpoProject project)
        {
            this.Device = project.Device;
            this.Settings = new PlatformSettings
            {
                Dimensions = new(width: project.Width, height: project.Height),
                Orientation = project.Orientation,
            };

            this.BackgroundColor = project.BackgroundColor;
            this.IsUsingBackgroundColor = project.IsUsingBackgroundColor;
        }

        public static Platform FromProject(ExpoProject project)
        {
            // Web and Custom become WebPlatform; every other device, Auto included, becomes
            // MobilePlatform.
            if (project.Device == DeviceType.Web || project.Device == DeviceType.Custom)
                return new WebPlatform(project);

            return new MobilePlatform(project);
        }


        /// <summary>
        /// MobilePlatform calls this after writing its own columns, while WebPlatform assigns these
        /// same columns itself.
        /// </summary>
        public virtual void ApplyTo(ExpoProject project)
        {
            project.Device = this.Device;
            project.Width = this.Settings.Dimensions.Width;
            project.Height = this.Settings.Dimensions.Height;
            project.Orientation = this.Settings.Orientation;
            project.BackgroundColor = this.BackgroundColor;
            project.IsUsingBackgroundColor = this.IsUsingBackgroundColor;
        }
    }
}
