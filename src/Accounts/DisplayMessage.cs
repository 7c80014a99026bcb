/*
 * One chat message as MessageFormatter renders it: sender, times as unix seconds, text, an
 * optional voice note, an optional attached file and the reactions with the users who gave them.
 */
namespace Accounts;

public sealed class DisplayMessage
{
    public bool Outgoing;
    public string From = "";
    public bool Deleted;
    public long Created;
    public string Text = "";
    public VoiceNote? Voice;
    public long FileId;
    public string FileName = "";
    public long FileLength;
    public long? EditedAt;
    public List<Reaction> Reactions = new List<Reaction>();

    public sealed record VoiceNote(string Kind, string Label, long Size, bool Played);

    public sealed record Reaction(string Key, int Count, List<string> Users);
}
