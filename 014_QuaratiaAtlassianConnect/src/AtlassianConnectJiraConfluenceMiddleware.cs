/*
 * Binds the shared Connect middleware to one product: each subclass takes its product's descriptor
 * accessor and passes the matching options section, Jira or Confluence, to the base.
 */
using Quaratia.Atlassian.Connect;
using Microsoft.AspNetCore.Http;

namespace Quaratia.Atlassian.Connect;

public class AtlassianConnectJiraMiddleware(
    RequestDelegate next,
    ConnectDescriptorJiraAccessor descriptorAccessor,
    AtlassianConnectOptions options)
    : AtlassianConnectMiddleware(next, descriptorAccessor, options.Jira)
{
}

public class AtlassianConnectConfluenceMiddleware(
    RequestDelegate next,
    ConnectDescriptorConfluenceAccessor descriptorAccessor,
    AtlassianConnectOptions options)
    : AtlassianConnectMiddleware(next, descriptorAccessor, options.Confluence)
{
}
