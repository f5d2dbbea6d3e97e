/*
 * Lets the user choose a card template from the store, edit its feed and field list, and preview
 * and print the queued QSOs as cards. Every template, feed or field change runs Rebuild, which
 * regroups Records into _cards, so the base window's page count and preview follow. Edits change
 * the loaded template objects in place; only Save writes the whole list back to the store.
 */
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Forms;

/// <summary>
/// Prints the queued QSOs onto pre-printed QSL cards, by a card template from the card store.
/// The template's feed says whether each card is printed on its own click, all in one job, or
/// each as its own job.
/// </summary>
public sealed class PrintQslCardForm : QslPrintWindow
{
    private readonly List<QslCardTemplate> _templates = QslCardStore.Load();
    private QslCardTemplate _template;
    private List<List<QsoRecord>> _cards = new();

    public PrintQslCardForm(List<QsoRecord> records, AppSettings settings) : base(records, settings, "Print QSL cards")
    {
        // The store's list must hold at least one template, since index 0 is read here and
        // selected below.
        _template = _templates[0];
        var pick = new ComboBox { Location = new Point(10, 22), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
        pick.Items.AddRange(_templates.Select(t => (object)t.Name).ToArray());
        pick.SelectedIndex = 0;
        var feed = new ComboBox { Location = new Point(10, 52), Width = 310, DropDownStyle = ComboBoxStyle.DropDownList };
        feed.Items.AddRange(QslCardFeed.Choices.Select(c => (object)c.Label).ToArray());
        var fields = new CardFieldListEditor { Location = new Point(4, 84), Size = new Size(320, 300) };
        var save = PrintTabs.SaveButton();
        save.Location = new Point(216, 20);
        TemplateFrame.Height = 400;
        TemplateFrame.Controls.AddRange([pick, save, feed, fields]);
        // Points the feed box and field editor at the chosen template and rebuilds; it also runs
        // once at the end of the constructor to set the first template up.
        void Take()
        {
            _template = _templates[pick.SelectedIndex];
            // Matched after QslCardFeed.Norm, so the box shows the stored feed in the form the
            // Choices values use.
            feed.SelectedIndex = Array.FindIndex(QslCardFeed.Choices, c => c.Value == QslCardFeed.Norm(_template.Feed));
            fields.Bind(_template.Fields);
            Rebuild();
        }
        pick.SelectedIndexChanged += (_, _) => Take();
        feed.SelectedIndexChanged += (_, _) => { _template.Feed = QslCardFeed.Choices[feed.SelectedIndex].Value; PrintTabs.ShowDirty(save, true); };
        fields.Changed += () => { PrintTabs.ShowDirty(save, true); Rebuild(); };
        save.Click += (_, _) => { QslCardStore.Save(_templates); PrintTabs.ShowDirty(save, false); };
        Take();
    }

    private void Rebuild()
    {
        // Each inner list is the QSOs that go on one card, and one card is one preview page.
        _cards = QslCardPrinter.Cards(Records, _template);
        ShowPage();
    }

    public override int PageCount => _cards.Count;
    public override Bitmap RenderPage(int page) => QslCardPrinter.RenderPreview(_template, _cards[page], Settings);
    protected override string PaperName => $"{_template.WidthMm:0.#} × {_template.HeightMm:0.#} mm card";
    protected override string PaperSource => _template.PaperSource;

    protected override List<QsoRecord> Print(string printer, int page)
    {
        // Per-card feed prints only the page shown and reports just its QSOs as printed.
        if (QslCardFeed.Norm(_template.Feed) == QslCardFeed.AskPerCard)
        {
            QslCardPrinter.Print([_cards[page]], _template, Settings, printer);
            return _cards[page];
        }
        // Batch sends every card in one print call; any other feed sends one call per card.
        if (_template.Feed == QslCardFeed.Batch) QslCardPrinter.Print(_cards, _template, Settings, printer);
        else foreach (var card in _cards) QslCardPrinter.Print([card], _template, Settings, printer);
        // All QSOs of all cards, in card order.
        return _cards.SelectMany(c => c).ToList();
    }
}
