/*
 * Holds a prototype record and derives values from it: S3 key paths built from its Id, a delimited
 * text dump, regeneration state from its timestamps, and revision-number checks. Lookups by Id go
 * through an NHibernate ISession, while GetCountForVersion runs SQL through Dapper on a read
 * connection. FromS3Path reverses S3BasePath by taking the id segment of a key and loading that
 * prototype.
 */
#nullable disable warnings

using System;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using NHibernate;
using NHibernate.Criterion;
using ValdeRo.Config.Utils;

namespace ValdeRo.Model.NH
{
    public class Prototype : IdObject
    {
        public enum GenerationType { Legacy = 0, BundleGen = 1, SinglePage = 2 }
        public enum SinglePageGenerationProgress { NotStarted = 0, MetadataOnly = 1, PartiallyGenerated = 2, FullyGenerated = 3 }

        public virtual Guid ShortcutId { get; set; }
        public virtual string FileName { get; set; }
        public virtual string ResourceDirVersion { get; set; }
        public virtual Guid? PrototypeConfigPkgId { get; set; }
        public virtual bool BasicLinks { get; set; }
        public virtual bool? FromRp { get; set; }
        public virtual DateTime? DeletionRequestTimestamp { get; set; }
        public virtual DateTime? GenerationTimestamp { get; set; }
        public virtual DateTime? GenerationFailedTimestamp { get; set; }
        public virtual DateTime? RegenStartTimestamp { get; set; }
        public virtual DateTime? CleanupTimestamp { get; set; }
        public virtual GenerationType GenType { get; set; }
        public virtual SinglePageGenerationProgress SinglePageGenProgress { get; set; }

        /// <summary>
        /// UniqueResult returns null when no row has this id, and NHibernate throws if more than
        /// one row matches.
        /// </summary>
        public static Prototype GetPrototypeByGuid(Guid prototypeId, ISession session) => session.CreateCriteria<Prototype>()
            .Add(Restrictions.Eq("id", prototypeId))
            .UniqueResult<Prototype>();
        /// <summary>
        /// With startDate, only rows created on or after it are counted. Both queries pass their
        /// values as Dapper parameters.
        /// </summary>
        public static async Task<long> GetCountForVersion(string minVersion, IDbDapper db, DateTime? startDate = null)
        {
            using (var conn = db.ConnectRead())
            {
                if (startDate.HasValue)
                {
                    return await conn.ExecuteScalarAsync<long>("SELECT Count(*) from valdero_Prototype WHERE ResourceDirVersion >= @minVersion AND CreatedOn >= @startDate", new { minVersion, startDate });
                }
                else
                {
                    return await conn.ExecuteScalarAsync<long>("SELECT Count(*) from valdero_Prototype WHERE ResourceDirVersion >= @minVersion", new { minVersion });
                }
            }
        }

        public virtual string S3BasePath
        {
            get
            {
                var projId = Id.ToString("N");
                // Shards by the first three hex pairs of the dashless id. For example, N-format
                // "3f9a12..." gives "3f/9a/12/3f9a12...".
                return $"{projId.Substring(0, 2)}/{projId.Substring(2, 2)}/{projId.Substring(4, 2)}/{projId}";
            }
        }

        public virtual string S3ResourcePrefix
        {
            get
            {
                // The id repeats as a final folder, giving "3f/9a/12/3f9a12.../3f9a12...".
                // S3FileKey appends FileName to this same prefix.
                return $"{S3BasePath}/{Id.ToString("N")}";
            }
        }

        //This will break if the s3 structure goes from 3 prefixes...
        public static Prototype FromS3Path(string s3Path, ISession session)
        {
            // For a key built from S3BasePath, segments 0 to 2 are the hex pairs and segment 3 is
            // the full id, so "3f/9a/12/<id>/<id>/file" yields <id>. A segment that is not a GUID
            // returns null, and a path with fewer than four segments throws
            // IndexOutOfRangeException.
            var pathIds = s3Path.Split('/');
            var id = pathIds[3];
            if (Guid.TryParse(id, out Guid parsedId))
            {
                return GetPrototypeByGuid(parsedId, session);
            }
            return null;
        }

        public virtual string S3FileKey
        {
            get
            {
                return $"{S3BasePath}/{Id.ToString("N")}/{FileName}";
            }
        }

        public virtual String toString(String delimiter = ",")
        {
            // Null strings and empty nullables become empty slots, so each field keeps its
            // position.
            var methodFields = new[]
            {
                Id.ToString("N"),               // 0
                ShortcutId.ToString("N"),
                FileName,
                ResourceDirVersion,
                PrototypeConfigPkgId.ToString(),
                BasicLinks.ToString(),          // 5
                FromRp.ToString(),
                DeletionRequestTimestamp.ToString(),
                GenerationTimestamp.ToString(),
                GenerationFailedTimestamp.ToString(),
                RegenStartTimestamp.ToString(), // 10
                CreatedOn.ToString(),
                CleanupTimestamp.ToString()
            };

            return string.Join(delimiter, methodFields);
        }

        public virtual bool IsRegenerating()
        {
            // True only when a regen has started and no success or failure has been stamped since.
            // With RegenStart at T2, a GenerationTimestamp at T1 < T2 still counts as
            // regenerating, while T3 > T2 ends it. An equal timestamp also ends it.
            return RegenStartTimestamp != null &&
                   (GenerationFailedTimestamp == null || GenerationFailedTimestamp < RegenStartTimestamp)
                       && (GenerationTimestamp == null || GenerationTimestamp < RegenStartTimestamp);
        }

        public virtual bool IsTeamPrototype
        {
            get
            {
                // FileName must be non-null. A name ending in ".rp" or ".rplib", in any letter
                // case, is not a team prototype.
                string lowerName = FileName.ToLower();
                return !lowerName.EndsWith(".rp") && !lowerName.EndsWith(".rplib");
            }
        }

        public virtual bool IsRp9OrGreater
        {
            get
            {
                // Both version flags compare the number parsed from ResourceDirVersion, which is
                // recomputed on each read.
                return RevisionDirNumber >= 3600; // MIN-VERSION
            }
        }

        public virtual bool IsRp10OrGreater
        {
            get
            {
                return RevisionDirNumber >= 3800;
            }
        }

        public virtual int RevisionDirNumber
        {
            get
            {
                return RevisionDirNumberUtility.GetRevisionDirNumber(ResourceDirVersion);
            }
        }

        public virtual bool IsSinglePage()
        {
            return GenType == GenerationType.SinglePage;
        }
    }
}
