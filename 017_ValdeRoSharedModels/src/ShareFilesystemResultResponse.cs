/*
 * Lists guests invited by a share. Marked required, so callers must set it despite the empty
 * default.
 */
namespace ValdeRo.Shared.Models;

public class ShareFilesystemResultResponse
{
    public required List<string> InvitedGuests { get; set; } = [];
}
