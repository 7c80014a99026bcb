/*
 * Stores one string in a field, read and written through interface methods.
 */
namespace Audio
{
    public sealed class TextValue : Accounts.ITextHolder
    {
        public string Text;

        public string GetText() => Text;

        public void SetText(string value) => Text = value;
    }
}
