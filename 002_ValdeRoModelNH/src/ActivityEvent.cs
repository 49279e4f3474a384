/*
 * Holds one activity record for a filesystem: a fresh Guid, the filesystem it belongs to, an event
 * type, optional shortcut text and the event payload as a JSON string. The timestamp defaults to
 * the current UTC time and is cut down to whole milliseconds.
 */
namespace ValdeRo.Model.NH;

public class ActivityEvent
{
    public virtual Guid Id { get; set; }
    public virtual Guid FilesystemId { get; set; }
    public virtual DateTime Timestamp { get; set; }
    public virtual string? Shortcut { get; set; }
    public virtual EventType Type { get; set; }
    public virtual string EventData { get; set; }

    // Parameterless constructor is required by NHibernate
    protected ActivityEvent()
    {
    
    }

    public ActivityEvent(Guid filesystemId,
        EventType type,
        string eventDataJson,
        string? shortcut = null,
        DateTime? timeOverride = null)
    {
        Id = Guid.NewGuid();
        FilesystemId = filesystemId;
        Type = type;
        Shortcut = shortcut;
        EventData = eventDataJson;
        // The timestamp is trimmed to whole milliseconds (10,000 ticks each); for positive ticks
        // this subtracts Ticks % 10000. For example, ticks ending in 12345 lose 2345 and end in
        // 10000.
        var time = timeOverride ?? DateTime.UtcNow;
        // NHibernate Validator doesn't like DateTimes with more precision than 1 ms
        time = time.AddTicks(-1 * time.Ticks % 10000);
        Timestamp = time;
    }
    
    public enum EventType
    {
        Discussions,
        Workspace,
        Shortcut,
        Folder,
        DiskoMention
    }
}
