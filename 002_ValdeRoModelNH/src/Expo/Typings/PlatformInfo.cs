/*
 * Holds the device catalogue and the rules that sort devices into platform families.
 * DeviceSettings maps each device to a display name and, for fixed devices, a logical size. The
 * mobile constructor and PlatformSettings read sizes from it, and DeviceList turns it into
 * dropdown options. The extension methods classify a DeviceType as Apple, mobile or web, and pick
 * its PlatformType.
 */
namespace ValdeRo.Model.NH.Expo.Typings
{
    using System.Collections.Generic;

    public static class PlatformInfo
    {
        /// <summary>
        /// Custom, Web and Auto have a null size, so callers must not read Dims.Value for them;
        /// looking up a device absent from this table throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<DeviceType, (Dimensions? Dims, string Name)> DeviceSettings = new()
        {
            // Apple iPhones
            { DeviceType.iPhone14And15ProMax, (new Dimensions(width: 430, height: 932), "iPhone 14 & 15 Pro Max") },
            { DeviceType.iPhone14And15Pro, (new Dimensions(width: 393, height: 852), "iPhone 14 and 15 Pro") },
            { DeviceType.iPhone13And14, (new Dimensions(width: 390, height: 844), "iPhone 13 & 14") },
            { DeviceType.iPhone14Plus, (new Dimensions(width: 428, height: 926), "iPhone 14 Plus") },
            { DeviceType.iPhone13Mini, (new Dimensions(width: 375, height: 812), "iPhone 13 mini") },
            { DeviceType.iPhoneSE, (new Dimensions(width: 320, height: 568), "iPhone SE") },
            { DeviceType.iPhone8Plus, (new Dimensions(width: 414, height: 736), "iPhone 8 Plus") },
            { DeviceType.iPhone8, (new Dimensions(width: 375, height: 667), "iPhone 8") },

            // Android + Surface
            { DeviceType.AndroidSmall, (new Dimensions(width: 360, height: 640), "Android Small") },
            { DeviceType.AndroidLarge, (new Dimensions(width: 360, height: 800), "Android Large") },
            { DeviceType.SurfacePro8, (new Dimensions(width: 1440, height: 960), "Surface Pro 8") },

            // Apple iPads
            { DeviceType.iPadMini8_3, (new Dimensions(width: 744, height: 1133), "iPad mini 8.3\"") },
            { DeviceType.iPadPro11, (new Dimensions(width: 834, height: 1194), "iPad Pro 11\"") },
            { DeviceType.iPadPro12_9, (new Dimensions(width: 1024, height: 1366), "iPad Pro 12.9\"") },

            { DeviceType.Custom, (null, "Custom Device") },
            { DeviceType.Web, (null, "Desktop") },
            { DeviceType.Auto, (null, "Auto (Web)") },
        };

        /// <summary>
        /// Only DeviceType.Web counts; Auto is not web here, even though GetPlatformType maps it to
        /// Web.
        /// </summary>
        public static bool IsWeb(this DeviceType device)
        {
            if (device == DeviceType.Web)
                return true;

            return false;
        }

        /// <summary>
        /// Custom and SurfacePro8 count as mobile here; Web, Auto and any device not named return
        /// false.
        /// </summary>
        public static bool IsMobile(this DeviceType device)
        {
            if (device.IsApple() || device == DeviceType.AndroidSmall || device == DeviceType.AndroidLarge || device == DeviceType.Custom || device == DeviceType.SurfacePro8)
                return true;

            return false;
        }

        /// <summary>
        /// Lists the same eight iPhones and three iPads that GetPlatformType maps to MobileApple,
        /// so both switches must be changed together when a device is added.
        /// </summary>
        public static bool IsApple(this DeviceType device)
        {
            switch (device)
            {
                case DeviceType.iPhone8:
                case DeviceType.iPhone8Plus:
                case DeviceType.iPhoneSE:
                case DeviceType.iPhone13Mini:
                case DeviceType.iPadMini8_3:
                case DeviceType.iPadPro11:
                case DeviceType.iPadPro12_9:
                case DeviceType.iPhone13And14:
                case DeviceType.iPhone14Plus:
                case DeviceType.iPhone14And15Pro:
                case DeviceType.iPhone14And15ProMax:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Custom maps to Mobile here, while Platform.FromProject builds a WebPlatform for Custom;
        /// any unlisted device falls to Web.
        /// </summary>
        public static PlatformType GetPlatformType(this DeviceType device)
        {
            switch (device)
            {
                case DeviceType.iPhone8:
                case DeviceType.iPhone8Plus:
                case DeviceType.iPhoneSE:
                case DeviceType.iPhone13Mini:

                case DeviceType.iPhone13And14:
                case DeviceType.iPhone14Plus:
                case DeviceType.iPhone14And15Pro:
                case DeviceType.iPhone14And15ProMax:

                case DeviceType.iPadMini8_3:
                case DeviceType.iPadPro11:
                case DeviceType.iPadPro12_9:
                    return PlatformType.MobileApple;

                case DeviceType.AndroidSmall:
                case DeviceType.AndroidLarge:
                case DeviceType.Custom:
                case DeviceType.SurfacePro8:
                    return PlatformType.Mobile;

                case DeviceType.Web:
                case DeviceType.Auto:
                default:
                    return PlatformType.Web;
            }
        }


        /// <summary>
        /// Builds one option per table entry. Example: iPhoneSE gives Text "iPhone SE (320, 568)",
        /// while Custom gives "Custom Device " with a trailing space, because its size part is
        /// empty.
        /// </summary>
        public static List<DeviceDropDownOption> DeviceList()
        {
            var opts = new List<DeviceDropDownOption>();

            foreach (var x in DeviceSettings)
            {
                var dropDownText = x.Value.Dims is null
                    ? "" : $"({x.Value.Dims.Value.Width}, {x.Value.Dims.Value.Height})";

                opts.Add(new DeviceDropDownOption()
                {
                    Value = (int)x.Key,
                    Text = $"{x.Value.Name} {dropDownText}",
                    Device = x.Key,
                    DeviceName = x.Value.Name,
                    Dimensions = x.Value.Dims,
                });
            }

            return opts;
        }


        /// <summary>
        /// A struct, so each option is copied by value. Value holds Device as an int, and
        /// Dimensions is null for devices without a fixed size.
        /// </summary>
        public struct DeviceDropDownOption
        {
            public int Value { get; set; }
            public string Text { get; set; }

            public string DeviceName { get; set; }
            public DeviceType Device { get; set; }
            
            public Dimensions? Dimensions { get; set; }
        }

    }
}
