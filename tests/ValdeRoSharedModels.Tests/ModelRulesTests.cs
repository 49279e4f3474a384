/*
 * Tests two model conversions. The first is activity feed events decoding their JSON payload into
 * the item class for their event type. The second is a hotspot edit request, parsed from JSON,
 * that is written onto a stored action and read back as the shared action model. The stored action
 * starts with a navigation target and a URL, so the test can show that applying a scroll setting
 * clears both.
 */
using System;
using Newtonsoft.Json;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Expo;
using ValdeRo.Model.NH.Expo.Typings;
using ValdeRo.Shared.Models;
using ValdeRo.Shared.Models.Expo;
using Xunit;
using Action = ValdeRo.Shared.Models.Expo.Action;

namespace ValdeRoSharedModels.Tests
{
    public class ModelRulesTests
    {
        [Fact]
        public void FeedEventsDecodeToTheItemOfTheirType()
        {
            // Each event type is paired with an item of the matching class and a distinct user
            // name. A wrong mapping fails either the type check or the name check.
            var cases = new (ActivityEvent.EventType, EventItem)[]
            {
                (ActivityEvent.EventType.Discussions, new DiscussionsItem { UserName = "d" }),
                (ActivityEvent.EventType.Workspace, new WorkspaceItem { UserName = "w" }),
                (ActivityEvent.EventType.Shortcut, new ShortcutItem { UserName = "s" }),
                (ActivityEvent.EventType.Folder, new FolderItem { UserName = "f" }),
                (ActivityEvent.EventType.DiskoMention, new DiskoMentionItem { UserName = "m" }),
            };
            foreach (var (type, item) in cases)
            {
                var decoded = new ActivityEvent(Guid.NewGuid(), type, item.ToJson()).Decode();
                Assert.IsType(item.GetType(), decoded);
                Assert.Equal(item.UserName, decoded.UserName);
            }
            // An event type outside the known values, here 99, makes Decode throw instead of
            // returning an item.
            Assert.Throws<NotImplementedException>(() => new ActivityEvent(Guid.NewGuid(), (ActivityEvent.EventType)99, "{}").Decode());
        }

        [Fact]
        public void HotspotSettingsFromJsonAreStoredAndReadBack()
        {
            var target = Guid.NewGuid();
            // The hotspot starts at (5,6) and is 30 wide by 40 high. The setting scrolls smoothly
            // to (3,4), and its interaction has a null animation.
            var json = "{\"hotspot\":{\"Start\":{\"X\":5,\"Y\":6},\"Dimensions\":{\"Width\":30,\"Height\":40}},"
                + $"\"setting\":{{\"Type\":{(int)ActionType.ScrollPosition},\"Location\":{{\"X\":3,\"Y\":4}},\"IsSmoothScroll\":true,"
                + "\"Interaction\":{\"Type\":1,\"Animation\":null}}}";
            var request = JsonConvert.DeserializeObject<EditHotspotRequest>(json);
            var stored = new ExpoAction { ExpoArtboardId = Guid.NewGuid(), TargetArtboardId = target, Url = "https://old.test" };
            request.Apply(stored);

            // Apply copies the scroll fields. For a scroll action it also resets Url to null and
            // TargetArtboardId to Guid.Empty, overwriting the values set above.
            Assert.Equal((ActionType.ScrollPosition, 3, 4, true, null, Guid.Empty), (stored.ActionType, stored.ScrollX, stored.ScrollY, stored.IsSmoothScroll, stored.Url, stored.TargetArtboardId));
            var action = Action.Get(stored);
            var setting = Assert.IsType<ScrollPositionAction>(action.Setting);
            // Interaction type 1 in the JSON reads back as DoubleClick.
            Assert.Equal((3, 4, InteractionType.DoubleClick), (setting.Location.X, setting.Location.Y, setting.Interaction.Type));
            // End is start plus dimensions: 5+30=35 and 6+40=46.
            Assert.Equal((5, 6, 35, 46), (action.Hotspot.Start.X, action.Hotspot.Start.Y, action.Hotspot.End.X, action.Hotspot.End.Y));
            Assert.Null(setting.Interaction.Animation);

            // Other action types read as navigation to the stored target.
            var navigate = new ExpoAction { ExpoMasterId = Guid.NewGuid(), ActionType = ActionType.NavigateTo, TargetArtboardId = target };
            // This action hangs off a master rather than an artboard, and a NavigateTo action
            // reads back with its stored target.
            Assert.Equal(target, Assert.IsType<NavigationAction>(Action.Get(navigate).Setting).TargetArtboardId);
        }
    }
}
