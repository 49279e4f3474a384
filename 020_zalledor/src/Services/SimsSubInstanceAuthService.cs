/*
 * Decides whether the Sims feature is on for a shortcut, folder, filesystem or sub-instance; every
 * overload ends in EnabledForSubInstance, which reads a cached map of sub-instance feature flags.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;

namespace zalledor.Services;

public class SimsSubInstanceAuthService: ISubInstanceFeatureAuthService
{
    private readonly LocalCacheService _LocalCacheService;
    public SimsSubInstanceAuthService(LocalCacheService localCacheService)
    {
        _LocalCacheService = localCacheService;
    }

    public bool Enabled(ShortcutKey shortcut)
    {
        // Only Design (formerly LU) shortcuts qualify; any other file type is off even when its sub-instance has the
        // feature.
        return shortcut.Type == FileType.Design
            && EnabledForSubInstance(shortcut.SubInstanceId);
    }

    public bool Enabled(FilesystemNode fsFolder)
    {
        // The folder's Filesystem decides, so no file type check applies here.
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

    private bool EnabledForSubInstance(Guid subInstanceId)
    {
        // On-prem takes precedence over EnableSimsForAll: there the feature is off even when the
        // global switch is set.
        if (AxConfig.ON_PREM)
        {
            return false;
        }
        if (AxConfig.Current.EnableSimsForAll)
        {
            return true;
        }
        var subInstancesWithLuEnabled = GetAllSubInstancesFeatureFlags();
        // A sub-instance with no flags row counts as disabled.
        return subInstancesWithLuEnabled.TryGetValue(subInstanceId, out var featureFlags) && featureFlags.HasSims;
    }

    private Dictionary<Guid, SubInstanceFeatureFlags> GetAllSubInstancesFeatureFlags()
    {
        // The loader opens its own read session, so it does not need a caller's session. The whole
        // map is cached under one key with a 15-minute span. A duplicate SubInstanceId among the
        // rows makes ToDictionary throw.
        var idToFlags = _LocalCacheService.GetSet(
            "subinstances-with-enabled-sims",
            () =>
            {
                using var session = Db.CreateReadSession();
                return SubInstanceFeatureFlags.GetAll(session)
                    .ToDictionary(c => c.SubInstanceId);
            },
            TimeSpan.FromMinutes(15)
        );
        return idToFlags;
    }
}
