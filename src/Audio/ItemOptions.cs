/*
 * Turns a JSON object into an item's options. FromJson reads one key per field through the
 * JsonNodeExtensions getters and returns a new instance with every field set. Revision is a long,
 * Title is a string, and the rest are boolean flags.
 */
using System.Text.Json.Nodes;
using Accounts;
using App.Text;

namespace Audio;

public sealed class ItemOptions
{
    public long Revision;
    public bool IsArchived;
    public bool IsHidden;
    public bool IsLocked;
    public bool IsPinned;
    public bool IsShared;
    public bool IsStarred;
    public bool IsDeleted;
    public bool IsDraft;

    /// <summary>
    /// Each getter gets a third argument that matches the field initializers: 0L for Revision,
    /// StringTable.CachedText3() for Title, false for most flags, and true for IsActive.
    /// </summary>
    public static ItemOptions FromJson(JsonObject o)
    {
        return new ItemOptions
        {
            Revision = JsonNodeExtensions.GetLong(o, StringTable.CachedText14(), 0L),
            Title = JsonNodeExtensions.GetString(o, StringTable.CachedText421(), StringTable.CachedText3()),
            IsArchived = JsonNodeExtensions.GetBool(o, StringTable.CachedText60(), false),
            IsHidden = JsonNodeExtensions.GetBool(o, StringTable.CachedText521(), false),
            IsLocked = JsonNodeExtensions.GetBool(o, StringTable.CachedText522(), false),
            IsPinned = JsonNodeExtensions.GetBool(o, StringTable.CachedText523(), false),
            IsShared = JsonNodeExtensions.GetBool(o, StringTable.CachedText524(), false),
            IsStarred = JsonNodeExtensions.GetBool(o, StringTable.CachedText525(), false),
            IsDeleted = JsonNodeExtensions.GetBool(o, StringTable.CachedText526(), false),
            IsDraft = JsonNodeExtensions.GetBool(o, StringTable.CachedText527(), false),
            IsActive = JsonNodeExtensions.GetBool(o, StringTable.CachedText528(), true)
        };
    }

    /// <summary>
    /// These initializers only matter for instances built with new ItemOptions(), because FromJson
    /// overwrites both fields.
    /// </summary>
    public string Title = StringTable.CachedText3();
    public bool IsActive = true;
}
