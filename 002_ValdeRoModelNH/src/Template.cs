using System.Text.Json;
using ValdeRo.Config;
using NHibernate;

namespace ValdeRo.Model.NH;

public class Template
{
    public virtual int Identity { get; set; }
    public virtual required ShortcutKey TargetShortcut { get; set; }
    public virtual User PublishUser { get; set; }
    public virtual DateTime? PublishDate { get; set; }
    public virtual string IconData { get; set; }
    public virtual string Description { get; set; }

    /// <summary>
    ///     A template marked for publishing is all that is required to create a
    ///     publish record. However this method exists for translation reasons.
    /// </summary>
    public virtual bool HasPublishDate() => PublishDate.HasValue;

    public static Template GetOrCreate(ShortcutKey shortcutKey, ISession session)
    {
        return GetFromShortcut(shortcutKey, session) ?? Create(shortcutKey, session);
    }

    public static bool IsPublished(ShortcutKey shortcutKey, ISession session)
    {
        Template template = GetFromShortcut(shortcutKey, session);
        if (template == null)
        {
            return false;
        }

        return IsPublished(template, session);
    }
    public static bool IsPublished(Template template, ISession session)
    {
        ShortcutKey shortcutKey = template.TargetShortcut;

        // A template counts as published only if its shortcut type can be a shared asset, its
        // filesystem is a shared-asset one, and a publish date is set.
        if (!ShortcutFunctions.CanBeSharedAsset(shortcutKey.Type))
        {
            return false;
        }
        if (!Filesystem.GetByShortcut(shortcutKey, session).IsSharedAssetFilesystem())
        {
            return false;
        }

        return template.HasPublishDate();
    }

    public static Template Create(ShortcutKey shortcutKey, ISession session)
    {
        // Only online shortcut types are accepted as templates. Any other type throws before
        // anything is saved.
        if (!ShortcutFunctions.Online(shortcutKey.Type))
        {
            throw new ArgumentException("Only online shortcut keys can be used as templates.", nameof(shortcutKey));
        }

        var newTemplate = new Template
        {
            TargetShortcut = shortcutKey
        };
        session.Save(newTemplate);

        return newTemplate;
    }

    public static void Delete(ShortcutKey shortcutKey, ISession session)
    {
        Template template = GetFromShortcut(shortcutKey, session);
        if (template != null)
        {
            session.Delete(template);
        }
    }

    public virtual void Publish(User user, ISession session)
    {
        PublishUser = user;
        PublishDate = DateTime.UtcNow;
        // The description is copied from the shortcut at publish time. Later edits to the shortcut
        // do not update it until it is published again.
        Description = TargetShortcut.Description;

        session.Save(this);
    }

    public virtual void Unpublish(ISession session)
    {
        // Unpublishing clears all publish fields but keeps the template row and its icon.
        PublishUser = null;
        PublishDate = null;
        Description = null;

        session.Save(this);
    }

    /// <summary>
    /// Gets the typed icon data, deserializing from JSON if present
    /// </summary>
    /// <returns>IconData object or null if not specified</returns>
    public virtual IconData GetTypedIconData() => GetTypedIconData(this.IconData);

    /// <summary>
    /// The same for any stored icon JSON; ShortcutKey reads its icon through it.
    /// </summary>
    public static IconData GetTypedIconData(string iconDataJson)
    {
        if (string.IsNullOrEmpty(iconDataJson))
        {
            return null;
        }

        try
        {
            // A stored JSON value that describes an empty icon reads back as null, the same as no
            // icon.
            var iconData = JsonSerializer.Deserialize<IconData>(iconDataJson);
            // Filter out empty IconData - treat as no icon
            if (iconData != null && iconData.IsEmpty)
                return null;
            return iconData;
        }
        catch
        {
            // If deserialization fails, return null rather than throwing
            return null;
        }
    }

    /// <summary>
    /// Sets the typed icon data, serializing to JSON
    /// </summary>
    /// <param name="iconData">The icon data to store</param>
    public virtual void SetTypedIconData(IconData iconData) => this.IconData = GetIconDataJson(iconData);

    /// <summary>
    /// The JSON SetTypedIconData stores; ShortcutKey stores its icon through it.
    /// </summary>
    public static string GetIconDataJson(IconData iconData)
    {
        // A null icon throws. To clear the icon, pass an empty IconData.
        ArgumentNullException.ThrowIfNull(iconData);

        // Treat empty IconData as null to reduce stored data
        if (iconData.IsEmpty)
        {
            return null;
        }

        return JsonSerializer.Serialize(iconData);
    }

    /// <summary>
    /// Checks if the template is in one of the public template locations.
    /// Convenience method that calls the shortcut key version.
    /// </summary>
    public static bool IsQuaratiaPublicTemplate(Template template, PublicTemplatesLocationConfig config, ISession session)
    {
        return IsQuaratiaPublicTemplate(template.TargetShortcut, config, session);
    }

    public static bool IsQuaratiaPublicTemplate(ShortcutKey shortcutKey, PublicTemplatesLocationConfig config, ISession session)
    {
        // With no configured locations, the ancestor lookup is skipped and the result is false.
        var locations = config.Locations.ToList();
        if (locations.Count == 0) return false;

        var parents = FilesystemNode.GetAncestors(FilesystemNode.GetFromTargetShortcut(shortcutKey, session), session).ToList();
        return parents.Any(parent => locations.Contains(parent.Id));
    }

    /// <summary>
    /// Checks if a template is in the specified public library folder.
    /// </summary>
    public static bool IsQuaratiaPublicLibrary(ShortcutKey shortcutKey, Guid? folderId, ISession session)
    {
        // A missing folder or Guid.Empty folder never matches.
        if (!folderId.HasValue || folderId.Value == Guid.Empty)
            return false;

        var parents = FilesystemNode.GetAncestors(FilesystemNode.GetFromTargetShortcut(shortcutKey, session), session).ToList();
        return parents.Any(parent => parent.Id == folderId);
    }

    public static void Unpublish(IList<Template> templates, ISession session)
    {
        foreach (Template template in templates)
        {
            template.Unpublish(session);
        }
    }

    public static void Publish(IEnumerable<Template> templates, User user, ISession session)
    {
        foreach (Template template in templates)
        {
            template.Publish(user, session);
        }
    }

    public static IList<Template> GetFromShortcuts(List<ShortcutKey> shortcuts, ISession session,
        bool publishedOnly = false)
    {
        var query = session.QueryOver<Template>()
            .WhereRestrictionOn(t => t.TargetShortcut).IsIn(shortcuts);
        if (publishedOnly)
        {
            query = query.Where(t => t.PublishDate != null);
        }

        return query.List();
    }

    public static Template GetFromShortcut(string shortcut, ISession session)
    {
        return session.QueryOver<Template>()
            .JoinQueryOver(t => t.TargetShortcut)
            .Where(sk => sk.Shortcut == shortcut)
            .SingleOrDefault();
    }

    public static Template GetFromShortcut(ShortcutKey shortcut, ISession session)
    {
        // Expects at most one template per shortcut. SingleOrDefault throws on duplicates.
        return session.QueryOver<Template>()
            .Where(t => t.TargetShortcut == shortcut)
            .SingleOrDefault();
    }
}
