/*
 * Assembles the client view of an artboard from its database row, its actions, its used masters
 * and an asset manifest kept in S3 storage. Get returns the built Artboard together with the raw
 * actions and the manifest, so a caller can pass the manifest back in on a later call instead of
 * downloading it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Expo;
using ValdeRo.Utility;
using Newtonsoft.Json;

namespace ValdeRo.Shared.Models.Expo
{
	public class Artboard : IdObject
	{
		public Guid AssetId { get; set; }
		public List<Guid> SubAssetIds { get; set; }
		public Dictionary<Guid, Asset> AssetInfo { get; set; }
		public List<Guid> MasterIds { get; set; }
		public string Name { get; set; }
		public Guid NextArtboardId { get; set; }
		public int HeaderHeight { get; set; }
		public int FooterHeight { get; set; }
		/// <summary>
		/// A zero height means there is no header or footer.
		/// </summary>
		public bool HasHeader => HeaderHeight != 0;
		public bool HasFooter => FooterHeight != 0;
		public bool IsArchived { get; set; }
		/// <summary>
		/// Needs SubAssetIds to be set, as Get does; any sub asset makes it true.
		/// </summary>
		public bool IsHandoffCapable => SubAssetIds.Any();
		public Asset Asset { get; set; }
		public Dictionary<string, Asset> SubAssets { get; set; }
		public ActionPool ActionPool { get; set; }
		public int CurrRevision { get; set; }
		/// <summary>
		/// Read once from configuration when the type is first used.
		/// </summary>
		public static readonly string S3_BUCKET = AxConfig.Current.S3ContentBucket;

		public static async Task<(Artboard, IEnumerable<ExpoAction>, ArtboardAssetManifest)> Get(IDbDapper db, ExpoArtboard artboard, ArtboardAssetManifest assetManifest = null)
		{
			var rtn = new Artboard
			{
				Id = artboard.Id,
				Name = artboard.Name,
				NextArtboardId = artboard.NextArtboardId ?? Guid.Empty,
				HeaderHeight = artboard.HeaderHeight,
				FooterHeight = artboard.FooterHeight,
				IsArchived = artboard.ArchiveDate != null,
				CurrRevision = artboard.CurrentRevisionNumber
			};
			// ToDictionary below throws if two actions share an id.
			var actions = await ExpoAction.GetByArtboard(db, artboard.Id);
			rtn.ActionPool = new ActionPool
			{
				ArtboardId = artboard.Id,
				Actions = actions.ToDictionary(x=>x.Id, x=> Action.Get(x))
			};
			// A manifest passed in skips the download; otherwise the manifest for the artboard's
			// current revision is fetched.
			var assets = assetManifest ?? await Artboard.GetArtboardAssetManifest(artboard.ExpoProjectId, artboard.Id, artboard.CurrentRevisionNumber);
			rtn.Asset = assets.ArtboardAsset;
			rtn.AssetId = assets.ArtboardAsset.Id;
			// SubAssets is keyed by the id string. AssetInfo is keyed by Guid and also includes
			// the artboard asset, so Add throws if a sub asset shares an id with it or with
			// another sub asset.
			rtn.SubAssets = assets.SubAssets.ToDictionary(x => x.Id.ToString(), x => x);
			rtn.SubAssetIds = assets.SubAssets.Select(x => x.Id).ToList();
			var ai = new Dictionary<Guid, Asset>();
			ai.Add(assets.ArtboardAsset.Id, assets.ArtboardAsset);
			foreach (var asset in assets.SubAssets)
				ai.Add(asset.Id, asset);
			rtn.AssetInfo = ai;
			var masters = await ExpoArtboard.GetUsedMasters(db, artboard.Id);
			rtn.MasterIds = masters.ToList();
			return (rtn, actions, assets);
		}

		public static async Task<ArtboardAssetManifest> GetArtboardAssetManifest(Guid projectId, Guid artboardId, int rev)
		{
			var paths = new ExpoProjectPaths(projectId);
			// The download goes through Utility.RetryFunc. Only Item1 of its result, the stream,
			// is used, and it is disposed after parsing.
			using (var stream = (await Utility.Utility.RetryFunc(() =>
				AxStorage.DownloadFileToStreamAsync(S3_BUCKET, paths.S3AssetManifestPath(artboardId, rev), true)
				, 5, 1000)).Item1)
			{
				return ExpoJson.AssetManifestfromJsonStream(stream);
			}
		}
	}
}
