/*
 * Builds the rig settings on a single tab page. It adds a master enable checkbox, then the QSY
 * wipe, DX spot, Rig Connection (preset row, serial, network and LAN panels, poll interval,
 * transverter), rigctld server and Hamlib library groups, all to the same page. Input controls are
 * kept in fields of the partial class, and each group also has a local alias that the gating
 * lambda at the end captures. Handlers are attached after starting values are set, so building
 * does not fire them. The closing steps run in order: Hamlib info, layout, enable gating, font
 * reset.
 */
using System.Drawing;
using System.Windows.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

/// <summary>
/// The "Rig" tab: QSY wipe, DX-spot mode, rig connection, rigctld server, Hamlib library.
/// </summary>
public partial class SettingsForm
{
    /// <summary>
    /// Adds controls to the given page only. Every field is reassigned, so a second call would add
    /// a second set of controls and point every field at it.
    /// </summary>
    private void BuildRigTab(TabPage tab)
    {
        tab.AutoScroll = true;
        _tabRigPage = tab;
        // The ColumnPage marker is stored in Tag; nothing here reads it.
        tab.Tag = ColumnPage;

        // The handler at the end uses this box to gate four groups; the Hamlib group stays enabled
        // either way.
        _chkHamlibEnabled = new CheckBox { Text = "Enable Rig Control", Left = U(8), Top = U(8), AutoSize = true };
        tab.Controls.Add(_chkHamlibEnabled);

        _grpQsy = new GroupBox { Text = "QSY Wipe", Font = new Font("Arial", 9f, FontStyle.Bold), Left = U(8), Top = U(34), Width = U(604), Height = U(50) };
        // Local alias for the field. The gating lambda captures this local, so it keeps acting on
        // this group even if _grpQsy is later set to another control.
        var grpQsy = _grpQsy;
        _chkQsyWipe = new CheckBox { Text = "Enable", Left = U(8), Top = U(20), AutoSize = true };
        // No index is set, so the box stays blank until loaded.
        _cmbQsySpeed = new ComboBox { Left = U(180), Top = U(17), Width = U(90), DropDownStyle = ComboBoxStyle.DropDownList };
        _cmbQsySpeed.Items.AddRange(new object[] { "Slow", "Medium", "Fast" });
        grpQsy.Controls.AddRange(new Control[] { _chkQsyWipe, new Label { Text = "Sensitivity:", Left = U(100), Top = U(20), AutoSize = true }, _cmbQsySpeed });
        // Every group goes straight onto the page at the Top given. No restacking loop follows in
        // this method, so those Tops stand unless LayoutRigTab changes them.
        tab.Controls.Add(grpQsy);

        _grpSpot = new GroupBox { Text = "DX Cluster spots", Font = new Font("Arial", 9f, FontStyle.Bold), Left = U(8), Top = U(90), Width = U(604), Height = U(136) };
        var grpSpot = _grpSpot;
        // both labels get a fixed width and ellipsis, so German (or any
        // language) cannot push the combo box over the label
        _chkSpotMode = new CheckBox { Text = "Set the radio's mode when a spot is clicked", Left = U(8), Top = U(20), AutoSize = true };
        var lblSpotData = new Label { Text = "Data modes (FT8, FT4, PSK...) as:", Left = U(26), Top = U(50),
            Width = U(220), Height = U(16), AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        _cmbSpotData = new ComboBox { Left = U(250), Top = U(46), Width = U(170), DropDownStyle = ComboBoxStyle.DropDownList };
        _cmbSpotData.Items.AddRange(new object[] { "PKTUSB (data mode)", "USB" });
        // Starts disabled to match the unchecked box, since CheckedChanged fires only on a change.
        lblSpotData.Enabled = _cmbSpotData.Enabled = false;
        // The discard parameters ignore sender and args; the pair follows the checkbox both ways.
        _chkSpotMode.CheckedChanged += (_, _) => lblSpotData.Enabled = _cmbSpotData.Enabled = _chkSpotMode.Checked;
        _chkAfskTone = new CheckBox { Text = "AFSK: put CW and RTTY spots under Key Master's cursor, log the signal", Left = U(8), Top = U(80), AutoSize = true };
        var lblRttySpot = new Label { Text = "An RTTY spot is on the:", Left = U(26), Top = U(108),
            Width = U(220), Height = U(16), AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        // Two choices at index 0 and 1, locked by DropDownList.
        _cmbRttySpot = new ComboBox { Left = U(250), Top = U(104), Width = U(170), DropDownStyle = ComboBoxStyle.DropDownList };
        _cmbRttySpot.Items.AddRange(new object[] { "Middle of the shift", "Mark" });
        grpSpot.Controls.AddRange(new Control[] { _chkSpotMode, lblSpotData, _cmbSpotData, _chkAfskTone, lblRttySpot, _cmbRttySpot });
        _tips.Tip(_chkAfskTone, "In CW-AFSK and RTTY-AFSK the radio is in USB/LSB (data) and its display is not the signal. On: a clicked CW spot goes to the spot minus Key Master's CW tone (USB), an RTTY spot so its middle falls on Key Master's RTTY cursor (2210 Hz in PKTLSB: the dial goes 2210 Hz up). A CW or RTTY QSO is then logged on the signal - the carrier, or the middle of the shift - and not on the dial. With the radio in CW, or keying FSK in RTTY, the radio does this itself and nothing changes.");
        _tips.Tip(_cmbRttySpot, "Which point of an RTTY signal the spot's frequency stands for. Half the shift apart (85 Hz). In FSK the radio shows the mark, so a spot on the middle puts the dial 85 Hz up.");
        _tips.Tip(_chkSpotMode, "A clicked spot puts the radio on its frequency AND in the mode the spot is: CW in CW; speech in LSB below 10 MHz and USB from 10 MHz (60 m is USB); FT8, FT4 and the other data modes in the choice below; RTTY in RTTY when Key Master keys FSK, or with AFSK in the data mode chosen for RTTY-AFSK in Key Master Settings -> RTTY (PKTLSB or PKTUSB; LSB/USB with the USB choice below). The mode comes from the spot's comment, or else from the band plan. Off: only the frequency changes.");
        _tips.Tip(_cmbSpotData, "PKTUSB is the radio's data mode, which on many radios also selects the USB audio input. Choose USB for a radio that has no data mode - RTTY sent as AFSK then goes to plain LSB instead of PKTLSB.");
        tab.Controls.Add(grpSpot);

        // ── Rig connection ──
        _grpRigConn = new GroupBox { Text = "Rig Connection", Font = new Font("Arial", 9f, FontStyle.Bold), Left = U(8), Top = U(172), Width = U(604), Height = U(366) };
        // Alias captured by the gating lambda, like grpQsy.
        var grpRigConn = _grpRigConn;

        // The preset row lives inside the connection group, at its top. Disabling the group with
        // the master checkbox therefore disables preset selection too.
        grpRigConn.Controls.Add(new Label { Text = "Preset:", Left = U(6), Top = U(22), AutoSize = true });
        _cmbPreset = new ComboBox { Left = U(60), Top = U(19), Width = U(358), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9f) };
        // Fires for any selection change, including one made from code.
        _cmbPreset.SelectedIndexChanged += OnPresetSelected;
        grpRigConn.Controls.Add(_cmbPreset);

        // Three buttons wired to the class's New, Save and Delete handlers. All three are locals,
        // so only the handlers link them to the preset logic.
        var btnPresetNew = new Button { Text = "New", Left = U(426), Top = U(18), Width = U(44), Height = U(23), Font = new Font("Arial", 9f) };
        var btnPresetSave = new Button { Text = "Save", Left = U(476), Top = U(18), Width = U(44), Height = U(23), Font = new Font("Arial", 9f) };
        var btnPresetDel = new Button { Text = "Delete", Left = U(526), Top = U(18), Width = U(60), Height = U(23), Font = new Font("Arial", 9f) };
        btnPresetNew.Click += BtnPresetNew_Click;
        btnPresetSave.Click += BtnPresetSave_Click;
        btnPresetDel.Click += BtnPresetDelete_Click;
        grpRigConn.Controls.AddRange(new Control[] { btnPresetNew, btnPresetSave, btnPresetDel });

        grpRigConn.Controls.Add(new Label { Text = "Rig Model:", Left = U(6), Top = U(50), AutoSize = true });
        // The rig model row sits below the preset row at u(47); nothing shifts the group's
        // children afterwards.
        _cmbRigModel = new ComboBox { Left = U(78), Top = U(47), Width = U(340), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9f) };

        // "Network (Icom LAN)" replaces the transport of an Icom preset - it is
        // a TRANSPORT, so it sits beside the rig model, not in the preset bar
        _chkRigLan = new CheckBox { Text = "Network (Icom LAN)", Left = U(428), Top = U(49), AutoSize = true,
            Font = new Font("Arial", 9f), Visible = false };
        // Toggling the LAN box runs UpdateRigControlMode.
        _chkRigLan.CheckedChanged += (_, _) => UpdateRigControlMode();
        grpRigConn.Controls.Add(_chkRigLan);
        _tips.Tip(_chkRigLan, "Reach the radio over its own network server instead of the COM port - IC-7610, IC-9700, IC-705, IC-905, IC-7760, IC-7300MK2. On the radio: Network Control on, and a network user with a password (MENU > SET > Network). The radio lets ONE program in, so close RS-BA1 and wfview. WSJT-X keeps working through ShackAssistant's rigctld server.");

        // Items are RigEntry objects, shown through their ToString, so the selection can be cast
        // back.
        foreach (var rig in HamlibNative.RigModels)
            _cmbRigModel.Items.Add(rig);

        // Attached after the list is filled, so filling does not call it; a model change runs only
        // UpdateRigControlMode.
        _cmbRigModel.SelectedIndexChanged += (_, _) => UpdateRigControlMode();
        grpRigConn.Controls.Add(_cmbRigModel);

        // Serial panel
        _pnlRigSerial = new Panel { Left = U(6), Top = U(74), Width = U(590), Height = U(154) };
        _pnlRigSerial.Controls.Add(new Label { Text = "Port:", Left = U(6), Top = U(4), AutoSize = true });
        // An editable DropDown, so an unlisted port name can be typed. The listed ports are read
        // once from SerialLines.Ports() when the page is built.
        _cmbRigPort = new ComboBox { Left = U(44), Top = U(1), Width = U(254), DropDownStyle = ComboBoxStyle.DropDown, Font = new Font("Arial", 9f) };
        foreach (var port in SerialLines.Ports())
            _cmbRigPort.Items.Add(port);
        _pnlRigSerial.Controls.Add(_cmbRigPort);

        _pnlRigSerial.Controls.Add(new Label { Text = "Baud:", Left = U(304), Top = U(4), AutoSize = true });
        _cmbRigBaud = new ComboBox { Left = U(344), Top = U(1), Width = U(84), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9f) };
        // Baud rates are added as text, not numbers.
        foreach (var b in new[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" })
            _cmbRigBaud.Items.Add(b);
        _pnlRigSerial.Controls.Add(_cmbRigBaud);

        // The panels keep each radio set exclusive on its own. WinForms groups radio buttons by
        // container, so without them the data bit, stop bit and handshake choices would clear one
        // another.
        var pnlDataBits = new Panel { Left = U(0), Top = U(28), Width = U(590), Height = U(22) };
        pnlDataBits.Controls.Add(new Label { Text = "Data Bits:", Left = U(6), Top = U(3), AutoSize = true });
        // Default is checked in each set, so one choice is always selected.
        _radDataDefault = new RadioButton { Text = "Default", Left = U(107), Top = U(1), AutoSize = true, Checked = true };
        _radDataSeven = new RadioButton { Text = "Seven", Left = U(220), Top = U(1), AutoSize = true };
        _radDataEight = new RadioButton { Text = "Eight", Left = U(333), Top = U(1), AutoSize = true };
        pnlDataBits.Controls.AddRange(new Control[] { _radDataDefault, _radDataSeven, _radDataEight });
        _pnlRigSerial.Controls.Add(pnlDataBits);

        var pnlStopBits = new Panel { Left = U(0), Top = U(52), Width = U(590), Height = U(22) };
        pnlStopBits.Controls.Add(new Label { Text = "Stop Bits:", Left = U(6), Top = U(3), AutoSize = true });
        _radStopDefault = new RadioButton { Text = "Default", Left = U(107), Top = U(1), AutoSize = true, Checked = true };
        _radStopOne = new RadioButton { Text = "One", Left = U(220), Top = U(1), AutoSize = true };
        _radStopTwo = new RadioButton { Text = "Two", Left = U(333), Top = U(1), AutoSize = true };
        pnlStopBits.Controls.AddRange(new Control[] { _radStopDefault, _radStopOne, _radStopTwo });
        _pnlRigSerial.Controls.Add(pnlStopBits);

        // Handshake as a two-row grid in the same columns as Data and Stop bits.
        var pnlHandshake = new Panel { Left = U(0), Top = U(76), Width = U(590), Height = U(46) };
        pnlHandshake.Controls.Add(new Label { Text = "Handshake:", Left = U(6), Top = U(3), AutoSize = true });
        // Default is checked here, as in the bit panels.
        _radHsDefault = new RadioButton { Text = "Default", Left = U(107), Top = U(1), AutoSize = true, Checked = true };
        _radHsNone = new RadioButton { Text = "None", Left = U(220), Top = U(1), AutoSize = true };
        _radHsXon = new RadioButton { Text = "XON/XOFF", Left = U(107), Top = U(23), AutoSize = true };
        _radHsHard = new RadioButton { Text = "Hardware", Left = U(220), Top = U(23), AutoSize = true };
        pnlHandshake.Controls.AddRange(new Control[] { _radHsDefault, _radHsNone, _radHsXon, _radHsHard });
        _pnlRigSerial.Controls.Add(pnlHandshake);

        _pnlRigSerial.Controls.Add(new Label { Text = "DTR:", Left = U(6), Top = U(130), AutoSize = true });
        // Low or High with no index set; RTS below works the same way.
        _cmbDtr = new ComboBox { Left = U(44), Top = U(127), Width = U(162), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9f) };
        _cmbDtr.Items.AddRange(new object[] { "Low", "High" });
        _pnlRigSerial.Controls.Add(_cmbDtr);

        _pnlRigSerial.Controls.Add(new Label { Text = "RTS:", Left = U(220), Top = U(130), AutoSize = true });
        _cmbRts = new ComboBox { Left = U(258), Top = U(127), Width = U(162), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9f) };
        _cmbRts.Items.AddRange(new object[] { "Low", "High" });
        _pnlRigSerial.Controls.Add(_cmbRts);

        grpRigConn.Controls.Add(_pnlRigSerial);

        // Network panel: host + port for network rigs
        _pnlRigNetwork = new Panel { Left = U(6), Top = U(74), Width = U(590), Height = U(26), Visible = false };
        _pnlRigNetwork.Controls.Add(new Label { Text = "Host:", Left = U(6), Top = U(4), AutoSize = true });
        _txtRigHost = new TextBox { Left = U(44), Top = U(1), Width = U(240), Font = new Font("Arial", 9f) };
        _pnlRigNetwork.Controls.Add(_txtRigHost);
        _pnlRigNetwork.Controls.Add(new Label { Text = "Port:", Left = U(298), Top = U(4), AutoSize = true });
        _txtRigNetPort = new TextBox { Left = U(330), Top = U(1), Width = U(90), Font = new Font("Arial", 9f) };
        _pnlRigNetwork.Controls.Add(_txtRigNetPort);
        grpRigConn.Controls.Add(_pnlRigNetwork);

        // Icom LAN panel (Network (Icom LAN) box ticked)
        _pnlRigLan = new Panel { Left = U(6), Top = U(74), Width = U(590), Height = U(230), Visible = false };
        _pnlRigLan.Controls.Add(new Label { Text = "Host:", Left = U(6), Top = U(4), AutoSize = true });
        _txtLanHost = new TextBox { Left = U(88), Top = U(1), Width = U(188), Font = new Font("Arial", 9f) };
        _pnlRigLan.Controls.Add(_txtLanHost);
        _pnlRigLan.Controls.Add(new Label { Text = "Port:", Left = U(284), Top = U(4), AutoSize = true });
        _txtLanPort = new TextBox { Left = U(322), Top = U(1), Width = U(50), Font = new Font("Arial", 9f) };
        _pnlRigLan.Controls.Add(_txtLanPort);
        _pnlRigLan.Controls.Add(new Label { Text = "CI-V:", Left = U(380), Top = U(4), AutoSize = true });
        _txtLanCiv = new TextBox { Left = U(416), Top = U(1), Width = U(50), Font = new Font("Arial", 9f) };
        _pnlRigLan.Controls.Add(_txtLanCiv);
        _pnlRigLan.Controls.Add(new Label { Text = "Audio:", Left = U(472), Top = U(4), AutoSize = true });
        _txtLanAudio = new TextBox { Left = U(516), Top = U(1), Width = U(58), Font = new Font("Arial", 9f) };
        _pnlRigLan.Controls.Add(_txtLanAudio);
        // Grey hint auto in the empty CI-V and audio boxes; empty values stand for control port +
        // 1 and + 2, so 50001 gives 50002 and 50003.
        ShackAssistant.Helpers.CueBanner.Set(_txtLanCiv, "auto");
        ShackAssistant.Helpers.CueBanner.Set(_txtLanAudio, "auto");
        _pnlRigLan.Controls.Add(new Label { Text = "User:", Left = U(6), Top = U(33), AutoSize = true });
        _txtLanUser = new TextBox { Left = U(88), Top = U(30), Width = U(196), Font = new Font("Arial", 9f) };
        _pnlRigLan.Controls.Add(_txtLanUser);
        _pnlRigLan.Controls.Add(new Label { Text = "Password:", Left = U(298), Top = U(33), AutoSize = true });
        // Masked with '*' at start.
        _txtLanPassword = new TextBox { Left = U(370), Top = U(30), Width = U(150), Font = new Font("Arial", 9f), PasswordChar = '*' };
        _pnlRigLan.Controls.Add(_txtLanPassword);
        var btnLanShow = new Button { Text = "Show", Left = U(524), Top = U(28), Width = U(50), Height = U(26) };
        // Tests for '*' exactly. From the starting value it flips to '\0' (no masking) with the
        // caption Hide, and back to '*' with Show. Any other mask character counts as unmasked and
        // is set to '*'.
        btnLanShow.Click += (_, _) =>
        {
            if (_txtLanPassword.PasswordChar == '*')
            {
                _txtLanPassword.PasswordChar = '\0';
                btnLanShow.Text = "Hide";
            }
            else
            {
                _txtLanPassword.PasswordChar = '*';
                btnLanShow.Text = "Show";
            }
        };
        _pnlRigLan.Controls.Add(btnLanShow);
        _tips.Tip(_txtLanHost, "The radio's address on your network, for instance 192.168.0.40. Best a fixed address, or a DHCP reservation in the router.");
        _tips.Tip(_txtLanPort, "The radio's control port as this computer reaches it - 50001 unless you changed it in the radio, or your router forwards another port to it.");
        _tips.Tip(_txtLanCiv, "The CI-V (serial) port as this computer reaches the radio. Empty: the control port + 1 (50002), which is what the radio uses. Fill it in only when a router forwards another outside port to it - for instance several radios on one internet address.");
        _tips.Tip(_txtLanAudio, "The audio port as this computer reaches the radio. Empty: the control port + 2 (50003). Fill it in only when a router forwards another outside port to it.");
        _tips.Tip(_txtLanUser, "The NETWORK user set in the radio's menu (Network User1), not a Windows or Hamlib account.");

        // Appends the audio rows to the LAN panel before the panel joins the group; no height is
        // recorded afterwards.
        AddLanAudioRows(_pnlRigLan);

        grpRigConn.Controls.Add(_pnlRigLan);

        // Poll interval
        _lblPollCap = new Label { Text = "Poll interval:", Left = U(6), Top = U(238), AutoSize = true };
        grpRigConn.Controls.Add(_lblPollCap);
        _cmbPollInterval = new ComboBox { Left = U(92), Top = U(235), Width = U(80), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9f) };
        // Intervals in milliseconds, as strings.
        foreach (var ms in new[] { "50", "100", "200", "500", "1000" })
            _cmbPollInterval.Items.Add(ms);
        grpRigConn.Controls.Add(_cmbPollInterval);
        _lblPollMs = new Label { Text = "ms", Left = U(178), Top = U(238), AutoSize = true };
        grpRigConn.Controls.Add(_lblPollMs);

        // Transverter - a converter between the radio and the real frequency.
        // Which box is in use is decided by the Mode dropdown.
        var grpTrv = new GroupBox { Text = "Transverter", Font = new Font("Arial", 9f, FontStyle.Bold), Left = U(6), Top = U(264), Width = U(590) };
        _lblTrvModeCap = new Label { Text = "Mode:", AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        _cmbTrvMode = new ComboBox { Width = U(190), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9f) };
        _cmbTrvMode.Items.AddRange(new object[] { "Off", "Transverter", "QO-100 (Es'hail-2)" });
        // Selected before any SelectedIndexChanged handler is attached, so this does not run
        // LayoutTransverterRow or UpdateTransverterLine during construction.
        _cmbTrvMode.SelectedIndex = 0;
        grpTrv.Controls.AddRange(new Control[] { _lblTrvModeCap, _cmbTrvMode });
        _lblTrvIfCap = new Label { Text = "IF band:", AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        _lblTrvOffCap = new Label { Text = "Offset (MHz):", AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        _lblTrvStartCap = new Label { Text = "IF start (MHz):", AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        grpTrv.Controls.AddRange(new Control[] { _lblTrvIfCap, _lblTrvOffCap, _lblTrvStartCap });
        _cmbTrvIf = new ComboBox { Width = U(90), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9f) };
        // A blank first entry lets the IF band stay unset.
        _cmbTrvIf.Items.Add("");
        foreach (var b in MainForm.BandOptions) _cmbTrvIf.Items.Add(b);
        grpTrv.Controls.Add(_cmbTrvIf);
        _txtTrvOffset = new TextBox { Width = U(110), Font = new Font("Arial", 9f) };
        _txtTrvStart = new TextBox { Width = U(110), Font = new Font("Arial", 9f) };
        grpTrv.Controls.AddRange(new Control[] { _txtTrvOffset, _txtTrvStart });
        // one line spelling out what the chosen layer changes
        _lblTrvLine = new Label { AutoSize = false, AutoEllipsis = true, ForeColor = SystemColors.GrayText, TextAlign = ContentAlignment.MiddleLeft };
        grpTrv.Controls.Add(_lblTrvLine);
        // One layout pass with Off selected, before any handler is attached.
        LayoutTransverterRow(grpTrv);
        // A mode change lays out the row again and redraws the summary. The other three inputs
        // only redraw it, the text boxes on every keystroke.
        _cmbTrvMode.SelectedIndexChanged += (_, _) => { LayoutTransverterRow(grpTrv); UpdateTransverterLine(); };
        _cmbTrvIf.SelectedIndexChanged += (_, _) => UpdateTransverterLine();
        _txtTrvOffset.TextChanged += (_, _) => UpdateTransverterLine();
        _txtTrvStart.TextChanged += (_, _) => UpdateTransverterLine();
        _tips.Tip(_cmbTrvMode, "This is the only thing that decides whether a layer is applied - the numbers below are kept either way, so taking the transverter out of the line does not cost you the figures. With it on, everything you see and log is the REAL frequency (the entry frame, the logbook, a clicked DX spot, the UDP output and WSJT-X) and the radio gets the IF. QO-100 is the same translation with the transponder filled in: 2400.000 - 2400.500 uplink, and the downlink logged alongside it.");
        _tips.Tip(_txtTrvStart, "The IF frequency that 2400.000 comes out on - that is all QO-100 needs. The uplink window is fixed at 2400.000 - 2400.500 and the downlink follows it exactly 8089.500 MHz higher, so 2400.360 (the emergency frequency) is 10489.860. With a 70 cm IF and the usual 1968 MHz converter that is 432.000.");
        _tips.Tip(_cmbTrvIf, "The band the RADIO itself works on - the IF. With a 2 m IF and an offset of 2156 MHz the radio covers 144-148 and the antenna 2300-2304.");
        _tips.Tip(_txtTrvOffset, "What to add to the radio's frequency to get the real one, in MHz: 2156.000 for a 2 m IF on 13 cm. A minus sign is allowed for a converter that works the other way. Stored exactly, in Hz.");
        grpRigConn.Controls.Add(grpTrv);
        // _grpTrv is assigned only here, after the handlers; code earlier in this method reaches
        // the group through the local.
        _grpTrv = grpTrv;

        // The connection group is added with its children at the positions given, the preset row
        // at the top.
        tab.Controls.Add(grpRigConn);

        // ── rigctld server ──
        _grpSrv = new GroupBox { Text = "rigctld Server (WSJT-X / external clients)", Font = new Font("Arial", 9f, FontStyle.Bold), Left = U(8), Top = U(654), Width = U(604), Height = U(80) };
        // Alias captured by the gating lambda.
        var grpSrv = _grpSrv;
        _chkRigctldEnabled = new CheckBox { Text = "Server active on port", Left = U(8), Top = U(22), AutoSize = true };
        _txtRigctldPort = new TextBox { Left = U(168), Top = U(19), Width = U(60), Font = new Font("Arial", 9f) };
        _chkRigctldTrace = new CheckBox { Text = "Enable trace log", Left = U(8), Top = U(50), AutoSize = true };
        var btnTraceOpen = new Button { Text = "Open log file", Left = U(160), Top = U(47), Width = U(100), Height = U(24), Font = new Font("Arial", 9f) };
        // Reads RigctldTrace.LogFile at click time, not at build time. If the file exists it opens
        // through the shell. If not, a message box owned by this form shows the path, and nothing
        // is started.
        btnTraceOpen.Click += (_, _) => {
            var file = ShackAssistant.Helpers.RigctldTrace.LogFile;
            if (System.IO.File.Exists(file))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
            else
                MessageBox.Show(this,
                    "Log file not found:\n" + file,
                    "rigctld Trace", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        // The (default: 4532) caption is text only; the port box is not filled here.
        grpSrv.Controls.AddRange(new Control[] { _chkRigctldEnabled, _txtRigctldPort, new Label { Text = "(default: 4532)", Left = U(234), Top = U(22), AutoSize = true }, _chkRigctldTrace, btnTraceOpen });
        tab.Controls.Add(grpSrv);

        // ── Hamlib library ──
        _grpHamlib = new GroupBox { Text = "Hamlib library", Font = new Font("Arial", 9f, FontStyle.Bold), Left = U(8), Top = U(742), Width = U(604), Height = U(104) };
        var grpHamlib = _grpHamlib;

        grpHamlib.Controls.Add(new Label { Text = "Installed version:", Left = U(8), Top = U(24), Width = U(110), Height = U(20), AutoSize = false, TextAlign = ContentAlignment.MiddleLeft });
        _lblHamlibVersion = new Label { Left = U(120), Top = U(24), Width = U(474), Height = U(20), AutoSize = false, AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Arial", 9f, FontStyle.Bold) };
        grpHamlib.Controls.Add(_lblHamlibVersion);

        _lblHamlibPath = new Label { Left = U(8), Top = U(46), Width = U(586), Height = U(18), AutoSize = false, AutoEllipsis = true, ForeColor = SystemColors.GrayText,
            TextAlign = ContentAlignment.MiddleLeft };
        grpHamlib.Controls.Add(_lblHamlibPath);

        _btnHamlibCheck = new Button { Text = "Check for updates", Left = U(8), Top = U(70), Width = U(140), Height = U(26) };
        _btnHamlibFile = new Button { Text = "Install from file…", Left = U(154), Top = U(70), Width = U(130), Height = U(26) };
        // Async lambda: it returns to the message loop at the first await in HamlibCheckAsync that
        // does not finish at once.
        _btnHamlibCheck.Click += async (_, _) => await HamlibCheckAsync();
        _btnHamlibFile.Click += (_, _) => HamlibInstallFromFile();
        _lblHamlibStatus = new Label { Left = U(428), Top = U(74), Width = U(168), Height = U(20), AutoSize = false, AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft };
        // The restore button sits between Install and the status label at u(428).
        _btnHamlibRestore = new Button { Text = "Restore previous", Left = U(290), Top = U(70), Width = U(130), Height = U(26) };
        _btnHamlibRestore.Click += (_, _) => HamlibRestore();
        grpHamlib.Controls.AddRange(new Control[] { _btnHamlibCheck, _btnHamlibFile, _btnHamlibRestore, _lblHamlibStatus });

        tab.Controls.Add(grpHamlib);
        // Comes after the version, path and status labels exist.
        RefreshHamlibInfo();
        // Layout runs once every group is on the page.
        LayoutRigTab(ColWidth);

        // gate all controls while master unchecked
        grpQsy.Enabled =
        grpSpot.Enabled =
        grpRigConn.Enabled =
        grpSrv.Enabled = false;
        // Fires only on a change, so the disabled starting state is set above. The Hamlib group is
        // left out and stays usable with rig control off.
        _chkHamlibEnabled.CheckedChanged += (_, _) =>
        {
            grpQsy.Enabled =
            grpSpot.Enabled =
            grpRigConn.Enabled =
            grpSrv.Enabled = _chkHamlibEnabled.Checked;
        };

        // Resets fonts on the page after every control is in place, including the nested panels
        // and the transverter group.
        ResetChildFonts(tab);
    }
}
