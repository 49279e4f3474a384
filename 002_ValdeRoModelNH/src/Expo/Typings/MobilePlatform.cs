/*
 * Describes a mobile project layout: the base device, size and background, plus status bar
 * settings. It can be created from a device choice with defaults, from a stored ExpoProject, or
 * empty for JSON population. ApplyTo writes its fields back onto a project.
 */
namespace ValdeRo.Model.NH.Expo.Typings
{
    public class MobilePlatform : Platform
    {
        public bool HasStatusBar { get; set; }
        public int StatusBarHeight { get; set; }
        public ForegroundColor ForegroundColor { get; set; }
        public bool ShowScreensBelowStatusBar { get; set; }


        public MobilePlatform()
        {
            // AndroidSmall keeps Device in line with the 360x640 Portrait size that the default
            // PlatformSettings picks on the next line.
            this.Type = PlatformType.Mobile;
            this.Device = DeviceType.AndroidSmall;

            this.Settings = new PlatformSettings();

            this.HasStatusBar = false;
            this.StatusBarHeight = 0;
            this.IsUsingBackgroundColor = false;
            this.BackgroundColor = "FFFFFF";
            this.ForegroundColor = ForegroundColor.Light;
            this.ShowScreensBelowStatusBar = false;
        }

        public MobilePlatform(DeviceType device, Dimensions? dim, Orientation? ori)
        {
            this.Type = PlatformInfo.GetPlatformType(device);
            this.Device = device;

            // A size from the caller is used only for Custom. Every other device takes its size
            // from DeviceSettings, and .Value throws for an entry with no size, such as Web or
            // Auto, or for Custom when dim is null.
            var dimensions = (dim != null && device == DeviceType.Custom) 
                ? dim.Value 
                : PlatformInfo.DeviceSettings[device].Dims.Value;

            // Without ori, orientation follows the shape. SurfacePro8 at 1440x960 gives Landscape,
            // iPhone8 at 375x667 gives Portrait, and a square size gives Portrait because the test
            // is strictly greater.
            this.Settings = new PlatformSettings()
            { 
                Dimensions = dimensions, 
                Orientation = ori 
                    ?? ((dimensions.Width > dimensions.Height) ? Orientation.Landscape : Orientation.Portrait),
            };

            this.HasStatusBar = false;
            this.StatusBarHeight = 0;
            this.IsUsingBackgroundColor = false;
            this.BackgroundColor = "FFFFFF";
            this.ForegroundColor = ForegroundColor.Light;
            this.ShowScreensBelowStatusBar = false;
        }

        /// <summary>
        /// base(project) first copies device, size, orientation and background; only the status bar
        /// fields are read here.
        /// </summary>
        public MobilePlatform(ExpoProject project) : base(project)
        {
            this.HasStatusBar = project.HasStatusBar;
            this.StatusBarHeight = project.StatusBarHeight;
            this.ForegroundColor = project.ForegroundColor;
            this.ShowScreensBelowStatusBar = project.ShowScreensBelowStatusBar;
        }


        public override void ApplyTo(ExpoProject project)
        {
            project.HasStatusBar = this.HasStatusBar;
            project.StatusBarHeight = this.StatusBarHeight;
            project.ForegroundColor = this.ForegroundColor;
            project.ShowScreensBelowStatusBar = this.ShowScreensBelowStatusBar;
            

            // The base call writes device, size, orientation and background color, so those also
            // come from this platform.
            base.ApplyTo(project);
        }


    }
}
