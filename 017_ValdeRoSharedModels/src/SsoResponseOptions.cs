/*
 * Flags passed when building an SsoResponse: new(true, false) includes the profile and leaves out
 * sub-instance info, while the identity-provider flag stays null.
 */
using ValdeRo.Model.NH;

namespace ValdeRo.Shared.Models;

public class SsoResponseOptions(
    bool includeProfile = false,
    bool includeSubInstanceInfo = true,
    bool? includeIdentityProviderInfo = null)
{
    public bool IncludeProfile { get; set; } = includeProfile;
    public bool IncludeSubInstanceInfo { get; set; } = includeSubInstanceInfo;
    public bool? IncludeIdentityProviderInfo { get; set; } = includeIdentityProviderInfo;
}
