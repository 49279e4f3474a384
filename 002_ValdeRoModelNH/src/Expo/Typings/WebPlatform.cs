/*
 * Describes a web project layout: the base device, size and background, plus page alignment and
 * background image placement. Constructors give defaults for a plain web page, for a device with
 * an explicit size, for given settings, or for a stored project. ApplyTo writes every field back
 * onto an ExpoProject without calling the base method.
 */
namespace ValdeRo.Model.NH.Expo.Typings
{
    public class WebPlatform : Platform
    {
        public PageAlign PageAlignment { get; set; }

        #region Background Image Variables
        public bool HasBackgroundImage { get; set; }

        public string BackgroundImageExt { get; set; }
        public string BackgroundImageName { get; set; }
        public int BackgroundImageWidth { get; set; }
        public int BackgroundImageHeight { get; set; }

        public HorizontalAlign HorizontalAlignment { get; set; }
        public VerticalAlign VerticalAlignment { get; set; }

        public ImageRepeat ImageRepeat { get; set; }
        #endregion

        public WebPlatform()
        {
            this.Type = PlatformType.Web;
            // Defaults: device Web, 300x600 in Portrait, background color off and null, no
            // background image.
            this.Device = DeviceType.Web;

            this.Settings = new PlatformSettings()
            {
                Orientation = Orientation.Portrait,
                Dimensions = new(width: 300, height: 600),
            };

            this.PageAlignment = PageAlign.Left;

            this.IsUsingBackgroundColor = false;
            this.BackgroundColor = null;

            this.HasBackgroundImage = false;
            this.BackgroundImageExt = null;
            this.BackgroundImageName = null;

            this.HorizontalAlignment = HorizontalAlign.Left;
            this.VerticalAlignment = VerticalAlign.Top;
            this.ImageRepeat = ImageRepeat.NoRepeat;
        }

        // Added as Custom Web, will be Web in all other cases
        public WebPlatform(DeviceType device, Dimensions dim, Orientation ori)
        {
            // Unlike the parameterless constructor, this one turns the background color on with
            // "FFFFFF". Device keeps the caller's value, so Type follows it; for example, Custom
            // gives Mobile.
            this.Type = PlatformType.Web;
            this.Device = device;

            this.Settings = new PlatformSettings()
            {
                Orientation = ori,
                Dimensions = dim,
            };

            this.PageAlignment = PageAlign.Left;

            this.IsUsingBackgroundColor = true;
            this.BackgroundColor = "FFFFFF";

            this.HasBackgroundImage = false;
            this.BackgroundImageExt = null;
            this.BackgroundImageName = null;

            this.HorizontalAlignment = HorizontalAlign.Left;
            this.VerticalAlignment = VerticalAlign.Top;
            this.ImageRepeat = ImageRepeat.NoRepeat;
        }

        public WebPlatform(PlatformSettings settings)
        {
            this.Type = PlatformType.Web;
            this.Device = DeviceType.Web;
            // The settings object is shared, not copied, so later changes made through the
            // caller's reference also change this platform.
            this.Settings = settings;

            this.PageAlignment = PageAlign.Left;

            this.IsUsingBackgroundColor = true;
            this.BackgroundColor = "FFFFFF";

            this.HasBackgroundImage = false;
            this.BackgroundImageExt = null;
            this.BackgroundImageName = null;

            this.HorizontalAlignment = HorizontalAlign.Left;
            this.VerticalAlignment = VerticalAlign.Top;
            this.ImageRepeat = ImageRepeat.NoRepeat;
        }

        /// <summary>
        /// BackgroundImageWidth and BackgroundImageHeight are set only here and by JSON population,
        /// so the other constructors leave them at 0.
        /// </summary>
        public WebPlatform(ExpoProject project) : base(project)
        {
            this.PageAlignment = project.PageAlignment;

            this.IsUsingBackgroundColor = project.IsUsingBackgroundColor;
            this.BackgroundColor = project.BackgroundColor;

            this.HasBackgroundImage = project.HasBackgroundImage;
            this.BackgroundImageWidth = project.BackgroundImageWidth;
            this.BackgroundImageHeight = project.BackgroundImageHeight;
            this.BackgroundImageExt = project.BackgroundImageExt;
            this.BackgroundImageName = project.BackgroundImageName;

            this.HorizontalAlignment = project.HorizontalAlignment;
            this.VerticalAlignment = project.VerticalAlignment;
            this.ImageRepeat = project.ImageRepeat;
        }


        public string GetBackgroundImgUrl()
        {
            return null;
        }


        /// <summary>
        /// Writes every column that the base ApplyTo would, plus the web columns, without calling
        /// base, so a field added to Platform.ApplyTo must be added here too. Status bar columns
        /// are left unchanged.
        /// </summary>
        public override void ApplyTo(ExpoProject project)
        {
            project.PageAlignment = this.PageAlignment;

            project.IsUsingBackgroundColor = this.IsUsingBackgroundColor;
            project.BackgroundColor = this.BackgroundColor;

            project.HasBackgroundImage = this.HasBackgroundImage;
            project.BackgroundImageExt = this.BackgroundImageExt;
            project.BackgroundImageName = this.BackgroundImageName;
            project.BackgroundImageWidth = this.BackgroundImageWidth;
            project.BackgroundImageHeight = this.BackgroundImageHeight;

            project.HorizontalAlignment = this.HorizontalAlignment;
            project.VerticalAlignment = this.VerticalAlignment;
            project.ImageRepeat = this.ImageRepeat;

            project.Height = this.Settings.Dimensions.Height;
            project.Width = this.Settings.Dimensions.Width;
            project.Orientation = this.Settings.Orientation;
            project.Device = this.Device;
        }
    }
}
