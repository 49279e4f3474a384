/*
 * Decides whether a feature is available for shortcuts, folders, filesystems and sub-instances.
 * Folders and filesystems are resolved to their sub-instance id. The outcome rests only on the
 * on-premises configuration flag: false on-prem, true otherwise. Shortcuts must also be documents
 * or whiteboards.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;

namespace zalledor.Services;

public class DiskoSubInstanceAuthService : ISubInstanceFeatureAuthService
{
    private readonly LocalCacheService _LocalCacheService;

    public DiskoSubInstanceAuthService(LocalCacheService localCacheService)
    {
        _LocalCacheService = localCacheService;
    }

    public bool Enabled(ShortcutKey shortcut)
    {
        // Both conditions must hold, so a shortcut of any other file type is refused even in the
        // cloud.
        return
            (shortcut.Type == FileType.Document || shortcut.Type == FileType.Whiteboard)
            && EnabledForSubInstance(shortcut.SubInstanceId);
    }

    public bool Enabled(FilesystemNode fsFolder)
    {
        return Enabled(fsFolder.Filesystem);
    }

    public bool Enabled(Filesystem fs)
    {
        return EnabledForSubInstance(fs.SubInstanceId);
    }

    public bool Enabled(SubInstance subInstance)
    {
        return EnabledForSubInstance(subInstance.Id);
    }

    /// <summary>
    /// The id is not consulted; only AxConfig.ON_PREM decides the result.
    /// </summary>
    private bool EnabledForSubInstance(Guid subInstanceId)
    {
        if (AxConfig.ON_PREM)
            return false;

        return true;
    }

    /// <summary>
    /// Builds a dictionary keyed by sub-instance id and caches it under a fixed key for fifteen
    /// minutes, so a read session opens only on a cache miss. ToDictionary throws if two flag rows
    /// share a sub-instance id.
    /// </summary>
    private Dictionary<Guid, SubInstanceFeatureFlags> GetAllSubInstancesFeatureFlags()
    {
        var allSubInsts = _LocalCacheService.GetSet<Dictionary<Guid, SubInstanceFeatureFlags>>(
            "subinstances-with-enabled-disko",
            () => { using var session = Db.CreateReadSession(); return SubInstanceFeatureFlags.GetAll(session).ToDictionary(c => c.SubInstanceId); }, absoluteExpirationRelativeToNow: TimeSpan.FromMinutes(15));

        return allSubInsts;
    }

}
