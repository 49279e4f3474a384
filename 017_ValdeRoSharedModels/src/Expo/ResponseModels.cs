/*
 * Plain response shapes for hotspot changes. Add and edit return an Action with a tag value or an
 * action id. Delete returns only the master flag, the source id and the action id.
 */
using ValdeRo.Model.NH.Expo;
using System;

namespace ValdeRo.Shared.Models.Expo
{
    public class HotspotAddResponse
    {
        public string tagVal { get; set; }
        public Action action { get; set; }
    }

    public class HotspotEditResponse
    {
        public Guid actionId { get; set; }
        public Action action { get; set; }
    }

    public class HotspotDeleteResponse
    {
        public bool isMaster { get; set; }
        public Guid sourceId { get; set; }
        public Guid actionId { get; set; }
    }
}
