/*
 * Result objects for icon upload and icon change: a success flag plus either the payload (hash or
 * icon data) or an error message.
 */
using ValdeRo.Model.NH;
using System.Diagnostics.CodeAnalysis;

namespace zalledor.Services;

#region UploadIconResult

public class UploadIconResult
{
    /// <summary>
    /// The attribute only guides nullable analysis; the setters do not enforce it.
    /// </summary>
    [MemberNotNullWhen(true, nameof(ImageHash))]
    public bool   Success       { get; set; }
    public string? ImageHash   { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ChangeIconResult
{
    [MemberNotNullWhen(true, nameof(IconData))]
    public bool     Success       { get; set; }
    public IconData? IconData      { get; set; }
    public string? ErrorMessage { get; set; }
}

#endregion
