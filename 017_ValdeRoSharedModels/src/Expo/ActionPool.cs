/*
 * Holds one artboard's actions, keyed by action id.
 */
using System;
using System.Collections.Generic;

namespace ValdeRo.Shared.Models.Expo
{
	public class ActionPool : IdObject
	{
		public Guid ArtboardId { get; set; }
		public Dictionary<Guid, Action> Actions { get; set; }
	}
}
