/*
 * Holds a list of SlimPpi records for one shortcut and prototype, plus a last-modified tick count,
 * and answers lookups by file name, pretty URL and package id from dictionaries built off that
 * list. The Ppis setter is the one place the three indexes are built, and the constructor goes
 * through it, so bags built in code and bags read back by MessagePack both get indexes.
 * GetForPrototype loads the records from the database and stamps the bag with the latest of four
 * timestamps. Empty gives a bag with no records and zero ticks.
 */
using MessagePack;

namespace zalledor.Services;

using ValdeRo.Model.NH;
using System.Text;

[MessagePackObject] // MessagePack 2 fills LastModifiedTicks (private set) through the constructor
public class CachedPpiBag: IEnumerable<SlimPpi>
{
    public CachedPpiBag(List<SlimPpi> ppis, long lastModifiedticks)
    {
        Ppis = ppis;
        LastModifiedTicks = lastModifiedticks;
    }

    [Key(0)]
    public List<SlimPpi> Ppis
    {
        get { return _Ppis; }
        set
        {
            // The indexes match the list only when a whole new list is assigned here; adding to or
            // removing from the list in place leaves them stale. A null value throws from Where,
            // and two entries with the same non-null FileName or PrettyUrl, or the same PackageId,
            // make ToDictionary throw ArgumentException.
            _Ppis = value;
            // Entries with a null FileName are left out of this index, so they can be found only
            // by package id or by enumerating the bag.
            _FilenameToPpi = value.Where(p => p.FileName != null).ToDictionary(p => p.FileName);
            _PrettyUrlToPpi = value.Where(p => p.PrettyUrl != null).ToDictionary(p => p.PrettyUrl);
            _PackageToPpi = value.ToDictionary(p => p.PackageId);
        }
    }

    [IgnoreMember]
    private Dictionary<string, SlimPpi> _FilenameToPpi;

    [IgnoreMember]
    private Dictionary<string, SlimPpi> _PrettyUrlToPpi;
    
    [IgnoreMember]
    private Dictionary<Guid, SlimPpi> _PackageToPpi;
    
    [IgnoreMember]
    private List<SlimPpi> _Ppis;

    [Key(1)] public long LastModifiedTicks { get; private set; }

    public SlimPpi GetByFilename(string filename)
    {
        // A null filename throws ArgumentNullException from TryGetValue; GetByFilenameIgnoreCase
        // is the variant that returns null instead.
        if (_FilenameToPpi.TryGetValue(filename, out var ppi))
        {
            return ppi;    
        }
        else
        {
            return null;
        }
    }

    public SlimPpi GetByFilenameIgnoreCase(string filename)
    {
        if (filename == null)
        {
            return null;
        }
        // The lookup tries three steps in order: the exact key, then the NFC-normalized key, then
        // a linear scan. For an input whose é is written as e plus a combining accent and a stored
        // name that uses the composed é, step one misses and step two hits.
        if (_FilenameToPpi.TryGetValue(filename, out var ppi))
        {
            return ppi;
        }
        var normalizedFilename = filename.Normalize(NormalizationForm.FormC);
        if (_FilenameToPpi.TryGetValue(normalizedFilename, out ppi))
        {
            return ppi;
        }

        // The scan compares the raw input case-insensitively, or the NFC forms case-sensitively,
        // so a name that differs in both case and normalization is not matched.
        return _FilenameToPpi.Values.FirstOrDefault(p =>
            string.Equals(p.FileName, filename, StringComparison.OrdinalIgnoreCase)
            || string.Equals(p.FileName?.Normalize(NormalizationForm.FormC), normalizedFilename, StringComparison.Ordinal)
        );
    }
    
    public SlimPpi GetByPrettyUrl(string url)
    {
        if (_PrettyUrlToPpi.TryGetValue(url, out var ppi))
        {
            return ppi;
        }
        else
        {
            return null;
        }
    }

    public SlimPpi GetByPrettyUrlIgnoreCase(string url)
    {
        if (url == null)
        {
            return null;
        }
        if (_PrettyUrlToPpi.TryGetValue(url, out var ppi))
        {
            return ppi;
        }
        var normalizedUrl = url.Normalize(NormalizationForm.FormC);
        if (_PrettyUrlToPpi.TryGetValue(normalizedUrl, out ppi))
        {
            return ppi;
        }

        // This follows the same order as the filename lookup: exact key, NFC-normalized key, then
        // a scan over every entry.
        return _PrettyUrlToPpi.Values.FirstOrDefault(p =>
            string.Equals(p.PrettyUrl, url, StringComparison.OrdinalIgnoreCase)
            || string.Equals(p.PrettyUrl?.Normalize(NormalizationForm.FormC), normalizedUrl, StringComparison.Ordinal)
        );
    }

    public SlimPpi GetByPackageId(Guid packageId)
    {
        if (_PackageToPpi.TryGetValue(packageId, out var ppi))
        {
            return ppi;
        }
        else
        {
            return null;
        }
    }

    public SlimPpi GetOne()
    {
        // Draws only from the filename index, so an entry without a FileName is never returned;
        // the result is null when no entry has one.
        return _FilenameToPpi.Values.FirstOrDefault();
    }

    public IList<SlimPpi> GetAllWithFilenameAndPrettyUrl()
    {
        // SlimPpi does not override equality, so Intersect matches by reference; both indexes hold
        // the same objects from the list, which yields the entries that have both a FileName and a
        // PrettyUrl.
        return _FilenameToPpi.Values.Intersect(_PrettyUrlToPpi.Values).ToList();    
    }

    public IEnumerator<SlimPpi> GetEnumerator() => _Ppis.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// One instance backs every Empty call.
    /// </summary>
    private static readonly CachedPpiBag s_empty = new(new List<SlimPpi>(), 0);
    public static CachedPpiBag GetForPrototype(ShortcutKey shortcut, Prototype prototype, NHibernate.ISession session)
    {
        var ppis = PrototypePackageInfo.GetFromShortcutForProto(shortcut, prototype, session);
        var slimPpis = ppis.Select(info => new SlimPpi(info)).ToList();
        var timestamps = new[]
        {
            shortcut.ModifiedOn, 
            shortcut.AdvancedModifiedOn, 
            prototype.GenerationTimestamp, 
            prototype.GenerationFailedTimestamp
        };
        // Max skips null timestamps and yields null only when all four are null, which becomes 0.
        // If only ModifiedOn is set, its Ticks are used.
        var modified = timestamps.Max()?.Ticks ?? 0;
        return new CachedPpiBag(slimPpis, modified);
    }

    public static CachedPpiBag Empty => s_empty;
}
