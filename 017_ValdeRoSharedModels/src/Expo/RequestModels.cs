/*
 * Request bodies for editing Expo hotspots, masters, artboards, zoom and platform, with property
 * names matching lower camel JSON fields. When Json.NET reads these bodies, hotspot settings go
 * through ActionSettingConverter and the platform goes through PlatformConverter. Only
 * EditHotspotRequest has behavior: its Apply writes the target, hotspot, setting and bottom offset
 * into an existing ExpoAction.
 */
using ValdeRo.Model.NH.Expo;
using System;
using Newtonsoft.Json;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Expo.Typings;

namespace ValdeRo.Shared.Models.Expo
{
    public class AddHotspotRequest
    {
        public string tag { get; set; }
        public Guid? artboardId { get; set; }
        public Guid? masterId { get; set; }

        public Hotspot hotspot { get; set; }
        public ActionType type { get; set; }
        /// <summary>
        /// The attribute picks the converter for this property alone, whatever serializer settings
        /// are in use.
        /// </summary>
        [JsonConverter(typeof(ActionSettingConverter))]
        public ActionSetting setting { get; set; }

        public int? relativeToBottom { get; set; }

        /// <summary>
        /// These defaults let a body that omits fields still produce an empty tag, no artboard or
        /// master, a default Hotspot and NavigateTo.
        /// </summary>
        public AddHotspotRequest()
        {
            tag = "";
            artboardId = null;
            masterId = null;
            hotspot = new Hotspot();
            type = ActionType.NavigateTo;
            setting = null;
            relativeToBottom = null;
        }
    }
    
    public class ArchiveArtboardRequest 
    {
        public string artboardId { get; set; }
    }

    public class CreateMasterRequest
    {
        public string name { get; set; }
        public string artboardId { get; set; }

        /// <summary>
        /// Fields start as empty strings rather than null.
        /// </summary>
        public CreateMasterRequest ()
        {
            this.name = "";
            this.artboardId = "";
        }
    }

    public class DeleteArtboardRequest
    {
        public string artboardId { get; set; }
    }

    public class DeleteArtboardsRequest
    {
        public string[] artboardIds { get; set; }
    }

    public class DeleteHotspotRequest
    {
        public bool isMaster { get; set; }
        public string sourceId { get; set; }
        public string actionId { get; set; }
    }

    public class EditHotspotRequest
    {
        public Guid sourceId { get; set; }
        public Guid targetId { get; set; }
        public Guid actionId { get; set; }

        public Hotspot hotspot { get; set; }
        public ActionType type { get; set; }
        [JsonConverter(typeof(ActionSettingConverter))]
        public ActionSetting setting { get; set; }
        public int? relativeToBottom { get; set; }
        public bool isSourceMaster { get; set; }
        public bool isTargetMaster { get; set; }

        /// <summary>
        /// Applies the target first, then the hotspot, then the setting, then the bottom offset. It
        /// does not read type, sourceId, actionId or isSourceMaster.
        /// </summary>
        public void Apply(ExpoAction action)
        {
            // EditTargetAction
            if (targetId != Guid.Empty)
            {
                // Exactly one of the two ids ends up set: with isTargetMaster true, ExpoMasterId
                // becomes targetId and ExpoArtboardId is cleared, and the reverse otherwise.
                if (isTargetMaster)
                {
                    action.ExpoMasterId = targetId;
                    action.ExpoArtboardId = null;
                }
                else
                {
                    action.ExpoMasterId = null;
                    action.ExpoArtboardId = targetId;
                }
            }

            // EditHotspotAction
            hotspot.Apply(action);
            // setting defaults to null, so a request sent without it keeps the existing setting.
            setting?.Apply(action);
            // Always overwritten, so a request that omits relativeToBottom clears the stored value
            // to null.
            action.RelativeToBottom = relativeToBottom;
        }

        /// <summary>
        /// A Guid.Empty target makes Apply leave the action's target alone. The default Hotspot
        /// means hotspot.Apply has an instance even when the body has no hotspot.
        /// </summary>
        public EditHotspotRequest()
        {
            sourceId = Guid.Empty;
            targetId = Guid.Empty;
            actionId = Guid.Empty;
            hotspot = new Hotspot();
            type = ActionType.NavigateTo;
            setting = null;
            relativeToBottom = null;
            isSourceMaster = false;
            isTargetMaster = false;
        }
    }

    public class ModifyMasterRequest
    {
        public string artboardId { get; set; }
        public string masterId { get; set; }
        public string name { get; set; }

        /// <summary>
        /// Fields start as empty strings rather than null.
        /// </summary>
        public ModifyMasterRequest()
        {
            this.artboardId = "";
            this.masterId = "";
            this.name = "";
        }
    }

    public class ReorderArtboardRequest 
    {
        public string targetAbId { get; set; }
        public string tailAbId { get; set; }
        public bool fullResequence { get; set; }
    }

    public class SetHeaderFooterHeightRequest
    {
        public string artboardId { get; set; }
        public int height { get; set; }
        public bool isHeader { get; set; }
    }

    public class SetZoomRequest
    {
        public int zoom { get; set; }
    }

    public class UpdatePlatformRequest
    {
        /// <summary>
        /// The null! initializer only silences the nullable warning; the value stays null until the
        /// converter fills it during deserialization.
        /// </summary>
        [JsonConverter(typeof(PlatformConverter))]
        public Platform platform { get; set; } = null!;
    }
}
