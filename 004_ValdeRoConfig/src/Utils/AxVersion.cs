/*
 * Models a four-part product version (major, minor, build, revision) that can be ordered, parsed
 * from a user-agent string or inferred from a bare revision number, and checked for feature
 * support. Revisions of 10000 or more mark test-generator builds, which follow their own revision
 * sequence. ParseFromRevision picks the release table or the test table by that threshold. It then
 * takes major, minor and build from the table entry whose range holds the number. The feature
 * checks compare against fixed threshold versions using CompareTo's ordering.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValdeRo.Config.Utils {
	public class AxVersion : IComparable<AxVersion> {
		/// <summary>
		/// Revisions at or above this count as test-generator builds; see IsTestRevision.
		/// </summary>
		private const int MIN_TEST_GEN = 10000;

		public static readonly AxVersion RP6 = new AxVersion(6, 0, 0, 2800);
		public static readonly AxVersion RP6_5 = new AxVersion(6, 5, 0, 2993);
		public static readonly AxVersion RP7 = new AxVersion(7, 0, 0, 3100);
		public static readonly AxVersion RP8 = new AxVersion(8, 0, 0, 3200);
		public static readonly AxVersion RP9 = new AxVersion(9, 0, 0, 3600);
		public static readonly AxVersion RP9_WITH_THUMBNAILS = new AxVersion(9, 0, 0, 3629);
		public static readonly AxVersion RP9_TEST_WITH_THUMBNAILS = new AxVersion(9, 0, 0, 17532);
		public static readonly AxVersion RP10 = new AxVersion(10, 0, 0, 3800);
		public static readonly AxVersion RP11 = new AxVersion(11, 0, 0, 4100);

		public static readonly AxVersion RP9_TEST = new AxVersion(9, 0, 0, 17532);
		public static readonly AxVersion RP10_TEST = new AxVersion(10, 0, 0, 21000);
		public static readonly AxVersion RP7_MINIFIED = new AxVersion(7, 0, 0, 3156);

		public static readonly AxVersion FILE_VERSION_9_0_1 = new AxVersion(9, 0, 1);
		public static readonly AxVersion FILE_VERSION_10_0_4 = new AxVersion(10, 0, 4);
		public static readonly AxVersion FILE_VERSION_11_0 = new AxVersion(11, 0, 0);

		public static readonly AxVersion RP_WITH_QUERY_SUPPORT = new AxVersion(10, 0, 0, 3891);
		public static readonly AxVersion RP_WITH_ACCESS_CODE_SUPPORT = new AxVersion(10, 0, 0, 3898);

		/// <summary>
		/// Both lists must stay in ascending revision order, because ParseFromRevision treats each
		/// adjacent pair as a half-open range [current, next).
		/// </summary>
		private static readonly List<AxVersion> OrderedVersions = new List<AxVersion> { RP6, RP6_5, RP7, RP8, RP9, RP10, RP11 };
		private static readonly List<AxVersion> OrderedTestVersions = new List<AxVersion> { RP9_TEST, RP10_TEST };

		/// <summary>
		/// Matches the configured prefix, an optional space, optional letters, digits or spaces,
		/// and a pipe, then four numeric parts. Groups 2 to 5 capture major (0 to 19), minor, build
		/// and revision.
		/// </summary>
		private static Regex _RpUserAgentRegex = new Regex($"^{Constants.RpUserAgentPrefix}" + @" ?([a-z0-9 ]+)?\|(1?\d).(\d+).(\d+).(\d+)", RegexOptions.IgnoreCase);

		public int Major { get; }
		public int Minor { get; }
		public int Build { get; }
		public int Revision { get; }

		public AxVersion(int major, int minor = 0, int build = 0, int revision = 0) {
			Major = major;
			Minor = minor;
			Build = build;
			Revision = revision;
		}

		public AxVersion(string str): this(new Version(str)) {
		}

		/// <summary>
		/// Version reports -1 for parts missing from the parsed text, so they are clamped to 0;
		/// "9.0" becomes 9.0.0.0.
		/// </summary>
		public AxVersion(Version version) {
			Major = version.Major;
			Minor = Math.Max(version.Minor, 0);
			Build = Math.Max(version.Build, 0);
			Revision = Math.Max(version.Revision, 0);
		}

		/// <summary>
		/// Current PT RP that we are developing.
		/// </summary>
		public static AxVersion CurrentFileVersion => RP11;

		public static AxVersion CurrentTeamFileVersion => FILE_VERSION_11_0;

		public bool TestGenerator => IsTestRevision(Revision);

		private static bool IsTestRevision(int revision) {
			return revision >= MIN_TEST_GEN;
		}

		/// <summary>
		/// A null on either side throws, because v1 is checked here and CompareTo rejects a null
		/// v2. The &gt; and &gt;= operators reuse these with the operands swapped.
		/// </summary>
		public static bool operator <(AxVersion v1, AxVersion v2) {
			if (v1 == null) throw new ArgumentNullException(nameof(v1));
			return v1.CompareTo(v2) < 0;
		}

		public static bool operator >(AxVersion v1, AxVersion v2) {
			return v2 < v1;
		}

		public static bool operator <=(AxVersion v1, AxVersion v2) {
			if (v1 == null) throw new ArgumentNullException(nameof(v1));
			return v1.CompareTo(v2) <= 0;
		}

		public static bool operator >=(AxVersion v1, AxVersion v2) {
			return v2 <= v1;
		}

		/// <summary>
		/// Compares field by field from Major down and returns the difference at the first field
		/// that differs, so 10.0.0.3800 against 9.0.0.3600 gives 1.
		/// </summary>
		public int CompareTo(AxVersion? other) {
			ArgumentNullException.ThrowIfNull(other, nameof(other));
			if (this.Major != other.Major) return this.Major - other.Major;
			if (this.Minor != other.Minor) return this.Minor - other.Minor;
			if (this.Build != other.Build) return this.Build - other.Build;
			return this.Revision - other.Revision;
		}

		public override string ToString() {
			return $"{Major}.{Minor}.{Build}.{Revision}";
		}

		/// <summary>
		/// Returns false for null or empty input, a non-matching string, or a part too large for an
		/// int.
		/// </summary>
		public static bool TryParseFromUserAgent([NotNullWhen(true)] string? userAgent, [MaybeNullWhen(false)] out AxVersion axVersion) {
			axVersion = null;
			if (string.IsNullOrEmpty(userAgent)) return false;
			var match = _RpUserAgentRegex.Match(userAgent);
			if (!match.Success || match.Groups.Count < 6) return false;
			var groups = match.Groups;
			if (int.TryParse(groups[2].Value, out var major) && int.TryParse(groups[3].Value, out var minor) && int.TryParse(groups[4].Value, out var build) && int.TryParse(groups[5].Value, out var revision)) {
				axVersion = new AxVersion(major, minor, build, revision);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Example: 3650 falls in [3600, 3800) and yields 9.0.0.3650. 4500 matches no range and
		/// takes the last entry, giving 11.0.0.4500. 17600 uses the test list and yields
		/// 9.0.0.17600. Anything below 2800 throws.
		/// </summary>
		public static AxVersion ParseFromRevision(int revisionNumber) {
			if (revisionNumber < OrderedVersions[0].Revision) throw new ArgumentOutOfRangeException(nameof(revisionNumber));
			AxVersion? result = null;
			var versionsToSearch = IsTestRevision(revisionNumber) ? OrderedTestVersions : OrderedVersions;
			for (int i = 0; i < versionsToSearch.Count - 1; i++) {
				var current = versionsToSearch[i];
				var next = versionsToSearch[i + 1];
				if (revisionNumber >= current.Revision && revisionNumber < next.Revision) {
					result = new AxVersion(current.Major, current.Minor, current.Build, revisionNumber);
				}
			}

			if (result == null) {
				var lastResult = versionsToSearch.LastOrDefault();
				if (lastResult != null) {
					result = new AxVersion(lastResult.Major, lastResult.Minor, lastResult.Build, revisionNumber);
				}
			}

			result = result ?? throw new ArgumentOutOfRangeException(nameof(revisionNumber));

			return result;
		}

		/// <summary>
		/// Catches every exception from ParseFromRevision, so an out-of-range revision gives false
		/// and a null result.
		/// </summary>
		public static bool TryParseFromRevision(int revisionNumber, [MaybeNullWhen(false)] out AxVersion axVersion) {
			axVersion = null;
			try {
				axVersion = ParseFromRevision(revisionNumber);
				return true;
			} catch {
				return false;
			}
		}

		/// <summary>
		/// Release builds need at least 9.0.0.3629 and test builds at least 9.0.0.17532, so
		/// 9.0.0.3650 qualifies and 9.0.0.3600 does not.
		/// </summary>
		public bool HasThumbnails() {
			if (!this.TestGenerator) {
				return (this >= RP9_WITH_THUMBNAILS);
			}
			return (this >= RP9_TEST_WITH_THUMBNAILS);
		}

		/// <summary>
		/// Test-generator builds never report query or access-code support, whatever their version.
		/// </summary>
		public bool HasQuerySupport() {
			return !this.TestGenerator && (this >= RP_WITH_QUERY_SUPPORT);
		}

		public bool HasAccessCodeSupport() {
			return !this.TestGenerator && (this >= RP_WITH_ACCESS_CODE_SUPPORT);
		}
	}
}
