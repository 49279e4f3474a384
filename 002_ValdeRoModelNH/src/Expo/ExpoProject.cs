/*
 * Maps one row of valdero_ExpoProject through Dapper and Dapper.Contrib, and holds the queries and
 * writes for that table. A project is built from a Platform, which copies its device, size,
 * orientation and background settings into these flat columns; Platform.FromProject reads them
 * back out. Reads open a read connection and return the first matching row or null. Writes open a
 * fresh write connection on each call. Update and UpdateModifiedStamp refresh ModifiedOn, while
 * SetZoomByShortcut does not.
 */
namespace ValdeRo.Model.NH.Expo
{
    using ValdeRo.Model.NH.Expo.Typings;
    using Dapper;
    using Dapper.Contrib.Extensions;
    using System;
    using System.Linq;
    using System.Threading.Tasks;

    [Table("valdero_ExpoProject")]
    public class ExpoProject : DapperObject
    {
        public Guid ShortcutId { get; set; }

        public string Name { get; set; }

        public DeviceType Device { get; set; }


        // IN Logical Pixels
        public int Width { get; set; }
        public int Height { get; set; }

        public Orientation Orientation { get; set; }
        public PageAlign PageAlignment { get; set; }

        public bool IsUsingBackgroundColor { get; set; }

        public bool HasBackgroundImage { get; set; } = false;


        public string BackgroundImageName { get; set; } = null;
        public int BackgroundImageWidth { get; set; }
        public int BackgroundImageHeight { get; set; }

        public HorizontalAlign HorizontalAlignment { get; set; }
        public VerticalAlign VerticalAlignment { get; set; }

        public ImageRepeat ImageRepeat { get; set; }


        public bool HasStatusBar { get; set; } = false;
        /// <summary>
        /// Status bar fields are written only by MobilePlatform.ApplyTo, so a new project built
        /// from a web platform keeps these defaults.
        /// </summary>
        public int StatusBarHeight { get; set; } = 0;

        public bool HasBackgroundColor { get; set; } = false;

        public ForegroundColor ForegroundColor { get; set; }

        public bool ShowScreensBelowStatusBar { get; set; } = false;


        /// <summary>
        /// Set to 100 by the platform constructor and changed in bulk by SetZoomByShortcut; no
        /// range is enforced here.
        /// </summary>
        public int Zoom { get; set; }



        /// <summary>
        /// [Computed] keeps Dapper.Contrib from writing Paths on insert or update, and a new
        /// ExpoProjectPaths is built from Id each time the property is read.
        /// </summary>
        [Computed]
        public ExpoProjectPaths Paths => new ExpoProjectPaths(Id);


        #region RENDER



        /// <summary>
        /// Platforms write colors such as "FFFFFF", but the parameterless WebPlatform constructor
        /// writes null, so readers must handle null as well as empty.
        /// </summary>
        public string BackgroundColor { get; set; } = "";
        public string BackgroundImageExt { get; set; } = "";

        /// <summary>
        /// Initialized when the object is built, so a newly created row has a stamp; Dapper
        /// replaces it with the stored value when a row is read.
        /// </summary>
        public DateTime ModifiedOn { get; set; } = DateTime.UtcNow;

        #endregion // END RENDER







        /// <summary> Creates the Project PROJECT object, so we can save it </summary>
        public ExpoProject(Guid id, Guid shortcutId, string name, Platform platform)
        {
            this.Id = id;
            this.ShortcutId = shortcutId;
            this.Name = name;
            // Zoom is set before ApplyTo, and no platform writes Zoom, so every project made this
            // way starts at 100.
            this.Zoom = 100;

            // ApplyTo is virtual, so the runtime subtype decides which extra columns are filled:
            // status bar fields or background image fields.
            platform.ApplyTo(this);
        }


        /// <summary>
        /// Dapper needs this parameterless constructor to build objects from query rows.
        /// </summary>
        public ExpoProject() { }


        public static async Task<ExpoProject> Get(IDbDapper db, Guid id)
        {
            using (var conn = db.ConnectRead())
            {
                const string q = @"SELECT * from valdero_ExpoProject where id = @id";

                var obj = new { id };

                var list = await conn.QueryAsync<ExpoProject>(q, obj);
                // FirstOrDefault returns null when no row has this id.
                return list.FirstOrDefault();
            }
        }
        public static async Task<ExpoProject> GetByShortcut(IDbDapper db, Guid shortcutId)
        {
            using (var conn = db.ConnectRead())
            {
                const string q = @"SELECT * from valdero_ExpoProject where ShortcutId = @shortcutId";

                var obj = new { shortcutId };

                var list = await conn.QueryAsync<ExpoProject>(q, obj);
                return list.FirstOrDefault();
            }
        }

        public static async Task<ExpoProject> GetByShortcut(IDbDapper db, string shortcut)
        {
            using (var conn = db.ConnectRead())
            {
                // Resolves a text shortcut through valdero_ShortcutKey in one round trip; if
                // several projects carry a matching ShortcutId, only the first row returned is
                // used.
                const string q = @"SELECT * from valdero_ExpoProject where ShortcutId in (select id from valdero_ShortcutKey where shortcut = @shortcut)";

                var obj = new { shortcut };

                var list = await conn.QueryAsync<ExpoProject>(q, obj);
                return list.FirstOrDefault();
            }
        }


        public async Task Create(IDbDapper db)
        {
            using (var conn = db.ConnectWrite())
            {
                await conn.InsertAsync(this);
            }
        }


        public async Task Update(IDbDapper db)
        {
            // The stamp is set before the write, so UpdateAsync stores the new time together with
            // every other mapped column.
            this.ModifiedOn = DateTime.UtcNow;
            using (var conn = db.ConnectWrite())
            {
                await conn.UpdateAsync(this);
            }
        }


        /// <summary>
        /// Updates every project row with this ShortcutId and leaves ModifiedOn unchanged.
        /// </summary>
        public static async Task SetZoomByShortcut(IDbDapper db, Guid shortcutId, int zoom)
        {
            const string q = @"update valdero_ExpoProject set Zoom = @zoom where ShortcutId = @shortcutId";

            var obj = new { zoom, shortcutId };

            using (var conn = db.ConnectWrite())
            {
                await conn.ExecuteAsync(q, obj);
            }
        }





        public static async Task UpdateModifiedStamp(IDbDapper db, Guid projectId)
        {
            // Writes only ModifiedOn, so the project need not be loaded; a missing id updates no
            // rows and raises no error.
            var now = DateTime.UtcNow;

            const string q = @"update valdero_ExpoProject set ModifiedOn = @now where Id = @projectId";

            var obj = new { now, projectId };

            using (var conn = db.ConnectWrite())
            {
                await conn.ExecuteAsync(q, obj);
            }
        }









        /// <summary>
        /// A missing id deletes nothing and raises no error.
        /// </summary>
        public static async Task Delete(IDbDapper db, Guid projectId)
        {
            const string q = @"delete from valdero_ExpoProject where id = @projectId;";

            var obj = new { projectId };

            using (var conn = db.ConnectWrite())
            {
                await conn.ExecuteAsync(q, obj);
            }
        }

    }

}
