/*
 * Turns application actions into analytics events and writes them to a channel, so request code
 * only builds and enqueues events while a separate reader of the same channel sends them. Each
 * public method fixes an event name and a set of string properties, then calls TrackEvent.
 * TrackEvent stamps the UTC time and user id, adds URL and client-version details from the current
 * HTTP request when there is one, and writes the event into the channel. Identify events are
 * filtered against a configured list of ignored email domains, and events reported by the client
 * are accepted only from a fixed allow-list.
 */
using System.Threading.Channels;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Utils;
using Microsoft.AspNetCore.Http.Extensions;

namespace zalledor.Services;

/// <summary>
/// Positional record whose dictionaries are held by reference, so entries added after construction
/// still travel with the event. UserId is null for events without a user.
/// </summary>
public record AnalyticsEvent(DateTime Timestamp, string? UserId, string Event, Dictionary<string, string>? Properties = null, Dictionary<string, string>? PersonProperties = null);

public class AnalyticsService(ILogger<AnalyticsBackgroundService> logger, Channel<AnalyticsEvent> channel, IHttpContextAccessor httpContextAccessor)
{
    private readonly Channel<AnalyticsEvent> _Channel = channel;
    private readonly IHttpContextAccessor _HttpContextAccessor = httpContextAccessor;
    private readonly ILogger<AnalyticsBackgroundService> _Logger = logger;
    /// <summary>
    /// Built once per service instance from configuration at construction time, so this instance
    /// does not see later configuration changes.
    /// </summary>
    private readonly HashSet<string> _IgnoredEmailDomains = GetIgnoredEmailDomains();

    private static string? GetDomainFromEmail(string email)
    {
        int lastIndexOf = email.LastIndexOf('@');
        if (lastIndexOf == -1)
        {
            return null;
        }

        return email.Substring(lastIndexOf + 1);
    }

    private static HashSet<string> GetIgnoredEmailDomains()
    {
        if (AxConfig.Current.AnalyticsIgnoredEmailDomains == null)
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // The comma-separated setting is split with each entry kept exactly as split, and entries
        // are compared case-insensitively, so "Example.COM" matches a configured "example.com".
        return AxConfig.Current.AnalyticsIgnoredEmailDomains.Split(',').ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds request details directly to the event's own property dictionary. Outside a request,
    /// where the accessor has no context, the event is left unchanged.
    /// </summary>
    private void EnrichFromHttpContext(AnalyticsEvent analyticsEvent)
    {
        HttpContext? context = _HttpContextAccessor.HttpContext;
        if (context == null)
        {
            return;
        }

        // TrackEvent always supplies a dictionary, so these writes land in the event itself and
        // also in the dictionary the caller passed.
        Dictionary<string, string> properties = analyticsEvent.Properties ?? [];
        // Overwrites any caller-supplied $current_url with the full display URL of the current
        // request.
        properties["$current_url"] = context.Request.GetDisplayUrl();

        // The client version is added only when TryGetAxVersion succeeds. Otherwise the key is
        // absent, not empty.
        if (context.Request.TryGetAxVersion(out AxVersion rpVersion))
        {
            properties["RP client version"] = rpVersion.ToString();
        }
    }

    /// <summary>
    /// Common path for every event. A null user gives an event with no user id. The caller's
    /// dictionary becomes the event's property set and is then extended by the enrichment step.
    /// </summary>
    public async Task TrackEvent(User? user, string eventName, Dictionary<string, string>? properties = null)
    {
        AnalyticsEvent analyticsEvent = new(DateTime.UtcNow, user?.Id.ToString(), eventName, properties ?? []);
        EnrichFromHttpContext(analyticsEvent);
        // The event is written only after enrichment, so the reader never sees a partly filled
        // event. The await finishes once the channel accepts the item, not once the event is sent.
        await _Channel.Writer.WriteAsync(analyticsEvent);
    }

    public async Task IdentifyUser(User user)
    {
        string? domain = GetDomainFromEmail(user.Email);
        // A user with no usable domain or an ignored domain gets no identify event at all, so
        // UserLogin then sends only the login event.
        if (string.IsNullOrEmpty(domain) || _IgnoredEmailDomains.Contains(domain))
        {
            return;
        }

        // The identify event carries the email as a property and goes through TrackEvent, so it
        // gets the same URL and version enrichment.
        await TrackEvent(user, "$identify", new() { { "email", user.Email } });
    }

    public async Task FileCreated(User user, ShortcutKey shortcutKey)
    {
        // Bookmarks produce no creation event. FileViewed has no such filter.
        if (shortcutKey.Type == FileType.Bookmark)
        {
            return;
        }

        // Enum.GetName returns null for a value with no named member, and that is stored as an
        // empty string.
        await TrackEvent(user, "File created", new()
        {
            { "shortcut", shortcutKey.Shortcut },
            { "file type", Enum.GetName(shortcutKey.Type) ?? "" }
        });
    }

    public async Task FileViewed(User user, ShortcutKey shortcutKey)
    {
        await TrackEvent(user, "File viewed", new()
        {
            { "shortcut", shortcutKey.Shortcut },
            { "file type", Enum.GetName(shortcutKey.Type) ?? "" }
        });
    }

    public async Task FileConverted(User user, ShortcutKey shortcutKey, string fileType)
    {
        // The event name varies with the target type, so fileType "pdf" gives a separate event,
        // "Transform to pdf", rather than a property.
        await TrackEvent(user, $"Transform to {fileType}", new()
        {
            { "shortcut", shortcutKey.Shortcut }
        });
    }

    public async Task StatusSet(User user, ShortcutKey shortcutKey, ShortcutStatus oldStatus, ShortcutStatus newStatus)
    {
        await TrackEvent(user, "Set status", new()
        {
            { "shortcut", shortcutKey.Shortcut },
            { "old status", oldStatus.Name },
            { "new status", newStatus.Name },
            { "file type", Enum.GetName(shortcutKey.Type) ?? "" }
        });
    }

    public async Task SetAssignee(User user, ShortcutKey shortcutKey, string? oldAssignee, string? newAssignee)
    {
        await TrackEvent(user, "Set assignee", new()
        {
            { "shortcut", shortcutKey.Shortcut },
            { "old assignee", oldAssignee },
            { "new assignee", newAssignee },
            { "file type", Enum.GetName(shortcutKey.Type) ?? "" }
        });
    }

    public async Task CloudAuthorSeatChanged(User user, SubInstance subInstance, User updatedUser, bool seatAssigned)
    {
        // The acting user owns the event, while the affected user's id and email go into
        // properties.
        await TrackEvent(user, "Cloud author seat changed", new()
        {
            { "seat assigned", seatAssigned.ToString() },
            { "updated user", updatedUser.Id.ToString() },
            { "updated user email", updatedUser.Email },
            { "organization", subInstance.Name },
            { "organization id", subInstance.Id.ToString() }
        });
    }

    public async Task UserLogin(User user)
    {
        // The identify event is written to the channel before the login event, and each write is
        // awaited in order.
        await IdentifyUser(user);
        await TrackEvent(user, "User logged in");
    }

    public async Task UploadedRpPrototype(User user, ShortcutKey shortcutKey, UploadedRpPrototypePayload payload)
    {
        Dictionary<string, string> props = new()
        {
            { "shortcut", shortcutKey.Shortcut },
            { "file type", Enum.GetName(shortcutKey.Type) ?? "" },
            { "source", payload.Source },
        };
        if (payload.FileVersion != null)
        {
            props["file version"] = payload.FileVersion.ToString();
        }

        await TrackEvent(user, "Uploaded prototype", props);
    }

	/// <summary>
	/// Allow-list for event names sent by clients. The default string comparer makes matching exact
	/// and case-sensitive, so "comment added" is rejected.
	/// </summary>
	public static readonly HashSet<string> VALID_CLIENT_ANALYTICS_EVENTS = new HashSet<string>
	{
		"Comment added",
		"Section thumbnail added",
		"Link copied",
        "User followed"
	};
	
    public async Task TrackClientEvent(User user, ShortcutKey shortcutKey, string analyticsEvent)
    {
		// An unknown name is logged and dropped rather than thrown, so a client value never
		// creates a new event name.
		if (!VALID_CLIENT_ANALYTICS_EVENTS.Contains(analyticsEvent))
		{
			_Logger.LogWarning("Received invalid analytics event from client: '{analyticsEvent}'", analyticsEvent);
			return;
		}
		
        await TrackEvent(user, analyticsEvent, new()
        {
            { "shortcut", shortcutKey.Shortcut },
        });
    }

    public async Task AiChatStarted(User user, string chatId, decimal amount, string? snippet)
    {
        // amount.ToString() uses the current culture. A null snippet becomes an empty string, so
        // the key is always present.
        await TrackEvent(user, "AI chat started", new()
        {
            { "amount", amount.ToString() },
            { "chat id", chatId },
            { "snippet", snippet ?? "" },
        });
    }

    public async Task AiPromptSubmitted(User user, string chatId, decimal amount, string? snippet)
    {
        await TrackEvent(user, "AI prompt submitted", new()
        {
            { "amount", amount.ToString() },
            { "chat id", chatId },
            { "snippet", snippet ?? "" },
        });
    }

    public async Task TemplateCreated(User user, ShortcutKey shortcutKey, FilesystemType filesystemType)
    {
        // Same bookmark exclusion as FileCreated. The publish and unpublish methods below have no
        // such check.
        if (shortcutKey.Type == FileType.Bookmark)
        {
            return;
        }
        else
        {
            await TrackEvent(user, "Template created", new()
            {
                { "shortcut", shortcutKey.Shortcut },
                { "file type", Enum.GetName(shortcutKey.Type) ?? "" },
                { "filesystem type", Enum.GetName(filesystemType) ?? "" }
            });
        }
    }

    public async Task TemplatePublished(User user, ShortcutKey shortcutKey, FilesystemType filesystemType)
    {
        await TrackEvent(user, "Template published", new()
        {
            { "shortcut", shortcutKey.Shortcut },
            { "file type", Enum.GetName(shortcutKey.Type) ?? "" },
            { "filesystem type", Enum.GetName(filesystemType) ?? "" }
        });
    }

    public async Task TemplateUnpublished(User user, ShortcutKey shortcutKey, FilesystemType filesystemType)
    {
        await TrackEvent(user, "Template unpublished", new()
        {
            { "shortcut", shortcutKey.Shortcut },
            { "file type", Enum.GetName(shortcutKey.Type) ?? "" },
            { "filesystem type", Enum.GetName(filesystemType) ?? "" }
        });
    }

    public async Task LibraryCreated(User user, ShortcutKey shortcutKey, FilesystemType filesystemType)
    {
        await TrackEvent(user, "Library created", new()
        {
            { "shortcut", shortcutKey.Shortcut },
            { "file type", Enum.GetName(shortcutKey.Type) ?? "" },
            { "filesystem type", Enum.GetName(filesystemType) ?? "" }
        });
    }

    public async Task LibraryPublished(User user, ShortcutKey shortcutKey, FilesystemType filesystemType)
    {
        await TrackEvent(user, "Library published", new()
        {
            { "shortcut", shortcutKey.Shortcut },
            { "file type", Enum.GetName(shortcutKey.Type) ?? "" },
            { "filesystem type", Enum.GetName(filesystemType) ?? "" }
        });
    }

    public async Task LibraryUnpublished(User user, ShortcutKey shortcutKey, FilesystemType filesystemType)
    {
        await TrackEvent(user, "Library unpublished", new()
        {
            { "shortcut", shortcutKey.Shortcut },
            { "file type", Enum.GetName(shortcutKey.Type) ?? "" },
            { "filesystem type", Enum.GetName(filesystemType) ?? "" }
        });
    }

    public async Task McpToolCalled(User user, ShortcutParameter shortcut, string toolName, Guid? objectId = null, Guid? nodeId = null)
    {
        // A missing object or node id is sent as an empty string, so every tool-call event has the
        // same four keys.
        await TrackEvent(user, "MCP tool called", new()
        {
            { "tool", toolName },
            { "shortcut", shortcut.Value },
            { "objectId", objectId?.ToString() ?? "" },
            { "nodeId", nodeId?.ToString() ?? "" }
        });
    }
}

/// <summary>
/// Non-null properties to include or overwrite in the standard analytics event published to the analytics system.
/// </summary>
public class UploadedRpPrototypePayload
{
    /// <summary>
    /// The version of AxShare client that has been uploaded.
    /// </summary>
    public required string Source { get; set; }

    /// <summary>
    /// The containing RP file version.
    /// </summary>
    public Version? FileVersion { get; set; }
}
