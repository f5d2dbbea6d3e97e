using ShackAssistant.Helpers.Audio.Bleeps;

namespace ShackAssistant.Forms;

/// <summary>
/// A button that shows the 🙂 reaction picture. It is as tall as the
/// LIKE button it is built with and a quarter wider.
/// </summary>
internal sealed class EmojiButton : Button
{
    private readonly Button _like;
    private int _picPx;

    public EmojiButton(Button like)
    {
        _like = like;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FlatStyle = FlatStyle.Standard;
        UseMnemonic = false;
        ImageAlign = ContentAlignment.MiddleCenter;
        Padding = Padding.Empty;
        UpdatePicture();
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        int h = _like.GetPreferredSize(Size.Empty).Height;
        // Width is the like button's height times 1.25, rounded: height 24 gives width 30.
        return new Size(Math.Max(h, (int)Math.Round(h * 1.25)), h);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        UpdatePicture();
    }

    // The picture tracks the button's own height.
    private void UpdatePicture()
    {
        // Picture is 70% of the height, at least 12 px: a 30 px button gets 21 px.
        int px = Math.Max(12, (int)Math.Round(Height * 0.7));
        // _picPx starts at 0, so the first call always loads a picture.
        if (px == _picPx) return;
        _picPx = px;
        var img = BleepsEmoji.Picture("🙂", px);
        if (img != null)
        {
            Image = img;
            Text = "";
            return;
        }
        // No picture — fall back to the emoji glyph in the Windows emoji font.
        Image = null;
        Text = "🙂";
        Font = new Font("Segoe UI Emoji", 10F);
    }
}
