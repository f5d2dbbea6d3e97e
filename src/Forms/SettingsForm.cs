using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;
using ShackAssistant.Helpers.IcomLan;
using ShackAssistant.Helpers.YaesuLan;

namespace ShackAssistant.Forms;

public partial class SettingsForm : Form
{
    private readonly AppSettings _settings;
    private ComboBox _cboScuFormat = null!, _cboScuSend = null!, _cboScuRecv = null!;
    private CheckBox _chkLanScope = null!, _chkLanRx = null!, _chkLanTx = null!, _chkLanRetransmit = null!;
    private ComboBox _cboLanRxRate = null!, _cboLanRxCodec = null!, _cboLanTxRate = null!, _cboLanTxCodec = null!;
    private NumericUpDown _numLanRxPre = null!, _numLanTxPre = null!;

    private void WriteScuAudio()
    {
        // With no selection (-1) the stored value is left unchanged. The enum cast relies on the
        // list order matching the enum values.
        if (_cboScuFormat.SelectedIndex >= 0)
            _settings.ScuAudioFormat = (ScuAudioFormat)_cboScuFormat.SelectedIndex;
        if (_cboScuSend.SelectedIndex >= 0)
            _settings.ScuSendBufferMs = (_cboScuSend.SelectedIndex + 1) * 100;
        if (_cboScuRecv.SelectedIndex >= 0)
            _settings.ScuReceiveBufferMs = (_cboScuRecv.SelectedIndex + 1) * 100;
    }

    /// <summary>One LAN audio row: enable, sample rate, codec, prebuffer.</summary>
    private (CheckBox Enable, ComboBox Rate, ComboBox Codec, NumericUpDown Pre) LanAudioRow(
        Panel p, string caption, int top)
    {
        var chk = new CheckBox { Text = caption, Left = u(6), Top = top + u(2), Width = u(80),
            Checked = true, Font = new Font("Arial", 9F) };
        var cboRate = new ComboBox { Left = u(88), Top = top, Width = u(76),
            DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9F) };
        foreach (var r in IcomLanAudioFormat.Rates) cboRate.Items.Add($"{r / 1000} kHz");
        var cboCodec = new ComboBox { Left = u(170), Top = top, Width = u(130),
            DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9F) };
        foreach (var c in IcomLanAudioFormat.Codecs) cboCodec.Items.Add(c.Item3);
        var lPre = new Label { Text = "Prebuffer:", Left = u(312), Top = top + u(3), AutoSize = true };
        var numPre = new NumericUpDown { Left = u(384), Top = top, Width = u(60),
            Font = new Font("Arial", 9F), Minimum = 20, Maximum = 500, Increment = 10, Value = 150 };
        var lMs = new Label { Text = "ms", Left = u(448), Top = top + u(3), AutoSize = true };
        // The row starts on the last listed rate and the first codec.
        cboRate.SelectedIndex = cboRate.Items.Count - 1;
        cboCodec.SelectedIndex = 0;
        p.Controls.AddRange(new Control[] { chk, cboRate, cboCodec, lPre, numPre, lMs });
        return (chk, cboRate, cboCodec, numPre);
    }

    private static IcomLanAudioFormat FormatOf(ComboBox rate, ComboBox codec)
    {
        // With no selection (-1), the first rate and first codec are used.
        int r = IcomLanAudioFormat.Rates[Math.Max(0, rate.SelectedIndex)];
        byte c = IcomLanAudioFormat.Codecs[Math.Max(0, codec.SelectedIndex)].Item1;
        return IcomLanAudioFormat.Of(r, c);
    }

    private static void ShowFormat(ComboBox rate, ComboBox codec, IcomLanAudioFormat f)
    {
        // A rate or codec missing from the tables shows as the first entry instead of leaving the
        // box empty.
        rate.SelectedIndex = Math.Max(0, Array.IndexOf(IcomLanAudioFormat.Rates, f.Rate));
        codec.SelectedIndex = Math.Max(0,
            Array.FindIndex(IcomLanAudioFormat.Codecs, c => c.Item1 == f.Codec));
    }

    /// <summary>The setup as the controls currently show it.</summary>
    private IcomLanAudioSetup LanAudioFromBoxes() => new(
        _chkLanRx.Checked, FormatOf(_cboLanRxRate, _cboLanRxCodec), (int)_numLanRxPre.Value,
        _chkLanTx.Checked, FormatOf(_cboLanTxRate, _cboLanTxCodec), (int)_numLanTxPre.Value,
        _chkLanRetransmit.Checked);

    /// <summary>Push a saved setup into the controls.</summary>
    private void ShowLanAudio(IcomLanAudioSetup a)
    {
        _chkLanRx.Checked = a.RxOn;
        ShowFormat(_cboLanRxRate, _cboLanRxCodec, a.Rx);
        // NumericUpDown.Value throws when set outside Minimum..Maximum, so stored prebuffers are
        // clamped before being shown.
        _numLanRxPre.Value = IcomLanAudioSetup.Clamp(a.RxPrebufferMs);
        _chkLanTx.Checked = a.TxOn;
        ShowFormat(_cboLanTxRate, _cboLanTxCodec, a.Tx);
        _numLanTxPre.Value = IcomLanAudioSetup.Clamp(a.TxPrebufferMs);
        _chkLanRetransmit.Checked = a.Retransmit;
    }

    /// <summary>Reconstruct the stream setup a saved profile was recorded with (indices:
    /// 23 rx format, 25 tx format, 26 rx ms, 27 tx ms, 28 retransmit, 29 rx on, 30 tx on).
    /// Missing prebuffers use the defaults; a missing tx format uses codec 4 at the rx rate.</summary>
    internal static IcomLanAudioSetup LanAudioFromProfile(string[] p)
    {
        // Fields past the end of a short profile read as empty, so every reader below sees a
        // missing field as empty text.
        string F(int i) => p.Length > i ? p[i] : "";
        // Text that doesn't parse falls back to the default; a parsed number is clamped even when
        // it came from the file.
        int Ms(int i, int def) => int.TryParse(F(i), out int v) ? IcomLanAudioSetup.Clamp(v) : def;
        // Only the text "false" in any case turns a flag off, so a missing or empty flag means
        // enabled.
        bool On(int i) => !F(i).Equals("false", StringComparison.OrdinalIgnoreCase);
        var d = IcomLanAudioSetup.Default;
        var rx = IcomLanAudioFormat.For(F(23));
        var tx = F(25).Length > 0 ? IcomLanAudioFormat.For(F(25)) : IcomLanAudioFormat.Of(rx.Rate, 4);
        return new IcomLanAudioSetup(On(29), rx, Ms(26, d.RxPrebufferMs),
                                     On(30), tx, Ms(27, d.TxPrebufferMs), On(28));
    }

    /// <summary>Profile tail fields for tune-record / apply: rx format key, scope, tx format
    /// key, rx/tx prebuffer, retransmit, rx on, tx on.</summary>
    private string LanAudioProfileTail()
    {
        // Written lowercase; On() only recognises "false", so any other spelling of off would read
        // back as on.
        string B(bool v) => v ? "true" : "false";
        var a = LanAudioFromBoxes();
        // The field order here must match the indices read back in LanAudioFromProfile: rx key at
        // 23, scope at 24, tx key at 25, then 26 to 30.
        return $"|{a.Rx.Key}|{B(_chkLanScope.Checked)}|{a.Tx.Key}"
             + $"|{a.RxPrebufferMs}|{a.TxPrebufferMs}|{B(a.Retransmit)}|{B(a.RxOn)}|{B(a.TxOn)}";
    }
    /// <summary>Select a saved device by name; if the device isn't currently enumerable,
    /// append the saved name so it stays selected.</summary>
    private static void PickByName(ComboBox box, string saved)
    {
        var items = new List<string>();
        foreach (var it in box.Items) items.Add(it?.ToString() ?? "");
        int i = saved.Length > 0 ? AudioDeviceName.IndexIn(items, saved) : -1;
        if (i <= 0 && saved.Length > 0)
        {
            box.Items.Add(saved);
            i = box.Items.Count - 1;
        }
        box.SelectedIndex = i > 0 ? i : 0;
    }

    /// <summary>Select a COM port in the combo: match the saved port exactly ("COM9") or
    /// as a whole token at the start of an item ("COM9 (Silicon Labs CP210x)"). Never
    /// prefix-matches, so COM1 can't select the "COM10" item. A remembered port that isn't
    /// listed is inserted at the top.</summary>
    private static void SelectComPort(ComboBox combo, string saved)
    {
        // An empty saved port leaves the current selection as it is.
        if (string.IsNullOrWhiteSpace(saved)) return;
        for (int i = 0; i < combo.Items.Count; i++)
        {
            string item = combo.Items[i]?.ToString() ?? "";
            // Matching "COM1 " rather than "COM1" keeps COM1 from selecting "COM10".
            if (item.Equals(saved, StringComparison.OrdinalIgnoreCase) ||
                item.StartsWith(saved + " ", StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return;
            }
        }
        combo.Items.Insert(0, saved);
        combo.Text = saved;
    }
}
