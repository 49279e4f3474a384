/*
 * Maps a stored ExpoAction row into the shared action model and back. Action.Get builds the
 * hotspot, the parent reference and an ActionSetting whose subclass follows ActionType, plus an
 * Interaction holding the interaction type and an optional in/out animation. ActionSetting.Apply
 * reverses the setting part: it clears every type-specific field on the row, then writes back only
 * the fields its type owns.
 */
using System;
using ValdeRo.Model.NH.Expo;
using ValdeRo.Model.NH.Expo.Typings;

namespace ValdeRo.Shared.Models.Expo
{
    public class Interaction
    {
        public InteractionType Type { get; set; }
        public Animation Animation { get; set; }

        /// <summary>
        /// Fills only Animation, which is null when the action has neither an in nor an out
        /// animation; Type keeps its default.
        /// </summary>
        public static Interaction Get(ExpoAction action)
        {
            var rtn = new Interaction()
            {
                Animation = Animation.Get(action)
            };
            return rtn;
        }
    }

    public class Action : IdObject
    {
        public string Name { get; set; }
        public Hotspot Hotspot { get; set; }
        public ActionType Type { get; set; }
        public ActionSetting Setting { get; set; }
        public Guid ParentId { get; set; }
        public bool IsMaster { get; set; }
        public int? RelativeToBottom { get; set; }

        public static Action Get(ExpoAction action)
        {
            // One of ExpoArtboardId or ExpoMasterId must be set, or .Value throws. The artboard id
            // wins when both are present, while IsMaster follows the master id alone. Name is
            // always empty here.
            var rtn = new Action()
            {
                Id = action.Id,
                Name = "",
                Hotspot = new Hotspot(action.X, action.Y, action.Width, action.Height),
                Type = action.ActionType,
                Setting = ActionSetting.Get(action),
                ParentId = action.ExpoArtboardId ?? action.ExpoMasterId.Value,
                IsMaster = action.ExpoMasterId.HasValue,
                RelativeToBottom = action.RelativeToBottom
            };
            return rtn;
        }
    }

    public class NavigationAction : ActionSetting
    {
        public Guid TargetArtboardId { get; set; }
    }
    public class ScrollPositionAction : ActionSetting
    {
        public Point Location { get; set; }
        public bool IsSmoothScroll { get; set; }
    }
    public class ExternalUrlAction : ActionSetting
    {
        public string Url { get; set; }
    }

    public class ActionSetting
    {
        public Interaction Interaction { get; set; }
        public ActionType Type { get; set; }

        /// <summary>
        /// The subclass follows ActionType. ScrollPosition needs ScrollX, ScrollY and
        /// IsSmoothScroll set, or .Value throws. NavigateTo, ScrollGlobally, ScrollIntoView and any
        /// unlisted type all become a NavigationAction carrying TargetArtboardId.
        /// </summary>
        internal static ActionSetting Get(ExpoAction action)
        {
            ActionSetting setting;
            switch (action.ActionType)
            {
                case ActionType.ExternalUrl:
                    setting = new ExternalUrlAction()
                    {
                        Url = action.Url
                    };
                    break;
                case ActionType.ScrollPosition:
                    setting = new ScrollPositionAction()
                    {
                        Location = new Point(action.ScrollX.Value, action.ScrollY.Value),
                        IsSmoothScroll = action.IsSmoothScroll.Value
                    };
                    break;
                case ActionType.NavigateTo:
                case ActionType.ScrollGlobally:
                case ActionType.ScrollIntoView:
                default:
                    setting = new NavigationAction()
                    {
                        TargetArtboardId = action.TargetArtboardId,
                    };
                    break;
            }
            // Type is set after the switch so every subclass carries it, and Apply chooses its
            // branch from it.
            setting.Type = action.ActionType;
            setting.Interaction = new Interaction()
            {
                Type = action.InteractionType,
                Animation = Animation.Get(action)
            };
            return setting;
        }

        /// <summary>
        /// Requires a non-null Interaction and a runtime subclass that matches Type, because the
        /// casts below otherwise throw InvalidCastException, for example Type ExternalUrl on a
        /// NavigationAction.
        /// </summary>
        public void Apply(ExpoAction action)
        {
            action.ActionType = this.Type;
            action.InteractionType = this.Interaction.Type;
            // All type-specific and animation fields are reset first, so changing the type, say
            // from ExternalUrl to NavigateTo, leaves no stale Url behind.
            action.InEasing = null;
            action.InAnimation = null;
            action.InDuration = null;
            action.OutEasing = null;
            action.OutAnimation = null;
            action.OutDuration = null;
            action.Url = null;
            action.ScrollX = null;
            action.ScrollY = null;
            action.IsSmoothScroll = null;
            action.TargetArtboardId = Guid.Empty;

            // Only three types write fields back; ScrollGlobally, ScrollIntoView and the rest
            // leave TargetArtboardId as Guid.Empty.
            switch (this.Type)
            {
                case ActionType.ExternalUrl:
                    var ea = (ExternalUrlAction)this;
                    action.Url = ea.Url;
                    break;
                case ActionType.ScrollPosition:
                    var ss = (ScrollPositionAction)this;
                    action.ScrollX = ss.Location.X;
                    action.ScrollY = ss.Location.Y;
                    action.IsSmoothScroll = ss.IsSmoothScroll;
                    break;
                case ActionType.NavigateTo:
                    var n = (NavigationAction)this;
                    action.TargetArtboardId = n.TargetArtboardId;
                    break;
            }
            // With no animation, the in/out fields stay null from the reset above. Otherwise both
            // sides are written, and a missing side carries the AnimationSetting defaults.
            if (this.Interaction.Animation != null)
            {
                action.InAnimation = this.Interaction.Animation.In.Animation;
                action.InDuration = this.Interaction.Animation.In.Duration;
                action.InEasing = this.Interaction.Animation.In.Easing;
                action.OutAnimation = this.Interaction.Animation.Out.Animation;
                action.OutDuration = this.Interaction.Animation.Out.Duration;
                action.OutEasing = this.Interaction.Animation.Out.Easing;
            }
        }
    }
}
