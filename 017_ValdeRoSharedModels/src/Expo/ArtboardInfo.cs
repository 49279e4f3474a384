/*
 * Summarizes an artboard's identity, revision and state as an ArtboardInfo built from an
 * ExpoArtboard row.
 */
using System;
using ValdeRo.Model;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Expo;
using Newtonsoft.Json;

namespace ValdeRo.Shared.Models.Expo
{
	public class ArtboardInfo
	{
		public Guid ArtboardId { get; set; }
		public Guid ActionPoolId { get; set; }
		public int CurrRevision { get; set; }
		public string Name { get; set; }
		public bool IsModified { get; set; }
		public bool IsArchived { get; set; }
		public bool IsDeleted { get; set; }

		/// <summary>
		/// The defaults describe an empty, unmodified artboard.
		/// </summary>
		public ArtboardInfo()
		{
			ArtboardId = Guid.Empty;
			ActionPoolId = Guid.Empty;
			CurrRevision = 0;
			Name = null;
			IsModified = false;
			IsArchived = false;
			IsDeleted = false;
		}

		/// <summary>
		/// ActionPoolId reuses the artboard id, and IsModified and IsDeleted always start false.
		/// Only IsArchived depends on the row, through ArchiveDate.
		/// </summary>
		public static ArtboardInfo Get(IDbDapper db, ExpoArtboard artboard)
		{
			return new ArtboardInfo
			{
				ArtboardId = artboard.Id,
				ActionPoolId = artboard.Id,
				CurrRevision = artboard.CurrentRevisionNumber,
				Name = artboard.Name,
				IsModified = false,
				IsArchived = artboard.ArchiveDate != null,
				IsDeleted = false
			};
		}
	}
}
