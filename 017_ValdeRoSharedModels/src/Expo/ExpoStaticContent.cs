using ValdeRo.Model.NH.Expo;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Expo.Typings;

namespace ValdeRo.Shared.Models.Expo
{
    public class ExpoStaticContent
    {
        /// <summary>
        /// Lower-case names match the JSON property names the client reads.
        /// </summary>
        public Project project { get; set; }

        public Dictionary<Guid, Master> masters { get; set; }

        //Key = Artboard.Id
        public Dictionary<string, Artboard> artboards { get; set; }

        //Key = Asset.LayerID
        public Dictionary<string, Asset> assets { get; set; }

        // Key = Name, Value = Full Image URL
        public Dictionary<string, string> images { get; set; }

        // Full image url of the thumbnails
        public Dictionary<string, string> thumbnails { get; set; }

        // Background image url (main-bg-image)
        public string bgImgLink { get; set; }
    }
}
