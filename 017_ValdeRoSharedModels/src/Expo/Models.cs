/*
 * Shapes Expo data for output. IdObject supplies an id and timestamps, with flags derived from
 * whether the nullable dates are set. The Sync types are plain manifest records, and Master and
 * Project are built from database rows. Their async Get methods load related masters, artboards or
 * actions through IDbDapper and return those rows alongside the built object, so callers can reuse
 * them without a second load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Expo;
using ValdeRo.Model.NH.Expo.Typings;

namespace ValdeRo.Shared.Models.Expo
{
    public abstract class IdObject
    {
        public Guid Id { get; set; }

        public DateTime CreatedOn { get; set; }

        public DateTime? ModifiedOn { get; set; }

        public DateTime? DeletedOn { get; set; }

        /// <summary>
        /// Both flags are true exactly when their date is set, so there is no separate flag to keep
        /// in step.
        /// </summary>
        public bool IsModified => ModifiedOn.HasValue;

        public bool IsDeleted => DeletedOn.HasValue;
    }

    public class SyncManifest
    {
        public string Shortcut { get; set; }

        public SyncArtboard[] Artboards { get; set; }
    }

    public class SyncArtboard
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public SyncAsset Asset { get; set; }

        public SyncAsset[] SubAssets { get; set; }
    }

    public class SyncAsset
    {
        public string LayerId { get; set; }

        public string Name { get; set; }

        public string FileName { get; set; }

        public double Scale { get; set; }
    }

    public class Master : IdObject
    {
        public string Name { get; set; }

        public Dictionary<Guid, Action> Actions { get; set; }

        /// <summary>
        /// Keys each action by its Id after converting it with Action.Get, and ToDictionary throws
        /// on a repeated Id. Only Id and Name come from the master, so CreatedOn keeps its default
        /// and IsModified is false.
        /// </summary>
        public static Master Get(ExpoMaster m, IEnumerable<ExpoAction> actions)
        {
            return new Master
            {
                Id = m.Id,
                Name = m.Name,
                Actions = actions.ToDictionary(x => x.Id, x => Action.Get(x))
            };
        }

        /// <summary>
        /// Loads the master's actions first, then builds from them and returns the same action list
        /// with the result.
        /// </summary>
        public static async Task<(Master, IEnumerable<ExpoAction>)> Get(IDbDapper db, ExpoMaster m)
        {
            var actions = await ExpoAction.GetByMaster(db, m.Id);
            return (Get(m, actions), actions);
        }
    }

    public class Project : IdObject
    {
        public string ShortcutKey { get; set; }

        public string ProjectName { get; set; }

        public Platform Platform { get; set; }

        public List<Guid> MasterIds { get; set; }

        public List<Guid> ArtboardIds { get; set; }

        public Dictionary<string, ArtboardInfo> ArtboardInfoMap { get; set; }

        public int Zoom { get; set; }

        /// <summary>
        /// MasterIds and ArtboardIds keep the order in which the rows were loaded. The loaded rows
        /// are returned as lists with the project.
        /// </summary>
        public static async Task<(Project, List<ExpoMaster>, List<ExpoArtboard>)> Get(IDbDapper db, ExpoProject project, string shortcut)
        {
            // Platform is derived from the row through Platform.FromProject, and the timestamps
            // are left at their defaults.
            var js = new Project
            {
                Id = project.Id,
                ShortcutKey = shortcut,
                ProjectName = project.Name,
                Platform = Platform.FromProject(project),
                Zoom = project.Zoom
            };

            var masters = (await ExpoMaster.GetByProject(db, project.Id)).ToList();
            js.MasterIds = masters.Select(x => x.Id).ToList();

            var artboards = (await ExpoArtboard.GetByProject(db, project.Id, false)).ToList();
            js.ArtboardIds = artboards.Select(x => x.Id).ToList();
            // Keys are the artboard Guid's default string form, lowercase with hyphens, rather
            // than the Guid itself.
            js.ArtboardInfoMap = new();
            foreach (var art in artboards)
            {
                // ArtboardInfo.Get runs synchronously once per artboard, and Add throws if an
                // artboard id repeats.
                js.ArtboardInfoMap.Add(art.Id.ToString(), ArtboardInfo.Get(db, art));
            }

            return (js, masters, artboards);
        }
    }
}
