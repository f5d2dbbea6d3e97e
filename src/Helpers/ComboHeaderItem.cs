/*
 * Holds one fixed text and returns it from ToString, so anything displaying the object shows that
 * text.
 */
namespace ShackAssistant.Helpers;

internal sealed class ComboHeaderItem
{
    internal ComboHeaderItem(string text)
    {
        Text = text;
    }

    internal string Text { get; }

    public override string ToString()
    {
        return Text;
    }
}
