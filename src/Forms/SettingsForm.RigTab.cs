/*
 * Builds the rig control settings across two pages. The main page `tab` gets the master enable
 * checkbox, the profile bar, the Rig Connection group (serial, network and LAN panels, poll
 * interval and transverter row) and the groups made by BuildKeyMasterGroup and BuildDvkGroup. The
 * `opt` page gets the QSY wipe, DX spot, rigctld server and Hamlib library groups. Input controls
 * are kept in fields of the partial class, while captions and most buttons stay local. Several
 * handlers are attached only after initial values are set, so building the page does not fire
 * them. The closing steps run in a fixed order: Hamlib info, layout, enable gating, restacking of
 * `opt`, then fonts and profile buttons.
 */
using System.Diagnostics;
using ShackAssistant.Helpers;

namespace ShackAssistant.Forms;

public partial class SettingsForm : Form
{
    /// <summary>
    /// Only adds controls to the two pages it is given; the caller creates them. Every field here
    /// is reassigned. A second call would therefore add a second set of controls to both pages and
    /// point the fields at the new set, while the old controls keep their handlers.
    /// </summary>
    private void BuildRigTab(TabPage tab, TabPage opt)
    {
        // The ColumnPage marker is stored in Tag; nothing in this method reads it back.
        tab.Tag = ColumnPage;
        // Both pages scroll, since the fixed group positions reach far down; for example, the
        // Hamlib group is created at u(742) before restacking.
        tab.AutoScroll = opt.AutoScroll = true;
        _tabRigPage = tab;

        // Assigned and added in one expression. The checkbox lives on tab, yet its handler at the
        // end gates groups on both pages, including the QSY, spot and server groups that sit on
        // opt.
        tab.Controls.Add(_chkHamlibEnabled = new CheckBox { Text = "Enable Rig Control", Left = u(8), Top = u(8), AutoSize = true });

        // Left and Top are provisional for the opt groups: the loop near the end restacks the QSY,
        // spot, server and Hamlib groups from the top of opt and keeps only their heights.
        _grpQsy = new GroupBox { Text = "QSY Wipe", Font = new Font("Arial", 9f, FontStyle.Bold), Left = u(8), Top = u(34), Width = u(604), Height = u(50) };
        _chkQsyWipe = new CheckBox { Text = "Enable", Left = u(8), Top = u(20), AutoSize = true };
        // DropDownList with no SelectedIndex, so the box stays blank (index -1) until a value is
        // loaded into it; the user can pick only the three listed words.
        _cmbQsySpeed = new ComboBox { Left = u(180), Top = u(17), Width = u(90), DropDownStyle = ComboBoxStyle.DropDownList };
        _cmbQsySpeed.Items.AddRange(new object[] { "Slow", "Medium", "Fast" });
        _grpQsy.Controls.AddRange(new Control[]
        {
            _chkQsyWipe,
            new Label { Text = "Sensitivity:", Left = u(100), Top = u(20), AutoSize = true },
            _cmbQsySpeed
        });
        opt.Controls.Add(_grpQsy);

        _grpSpot = new GroupBox { Text = "DX Cluster spots", Font = new Font("Arial", 9f, FontStyle.Bold), Left = u(8), Top = u(90), Width = u(604), Height = u(136) };
        _chkSpotMode = new CheckBox { Text = "Set radio mode on spot click", Left = u(8), Top = u(20), AutoSize = true };
        // Fixed width u(220) with AutoSize off and AutoEllipsis on. A long translated caption is
        // then cut with an ellipsis instead of running under the combo box, which starts at
        // u(250).
        var lblSpotData = new Label { Text = "Data modes (FT8, FT4, PSK...) as:", Left = u(26), Top = u(50), Width = u(220), Height = u(16), AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        _cmbSpotData = new ComboBox { Left = u(250), Top = u(46), Width = u(170), DropDownStyle = ComboBoxStyle.DropDownList };
        _cmbSpotData.Items.AddRange(new object[] { "PKTUSB (data mode)", "USB" });
        // Starts disabled to match the unchecked spot-mode box. CheckedChanged fires only on a
        // change, so without this line the pair would stay enabled until the box had been ticked
        // and unticked once.
        lblSpotData.Enabled = _cmbSpotData.Enabled = false;
        // Label and combo follow the checkbox both ways, also when a loaded setting checks it from
        // code.
        _chkSpotMode.CheckedChanged += delegate { lblSpotData.Enabled = _cmbSpotData.Enabled = _chkSpotMode.Checked; };
        _chkAfskTone = new CheckBox { Text = "AFSK: tune spots to Mode Master's cursor", Left = u(8), Top = u(80), AutoSize = true };
        var lblSpotRtty = new Label { Text = "An RTTY spot is on the:", Left = u(26), Top = u(108), Width = u(220), Height = u(16), AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        // Two fixed choices at index 0 and 1; DropDownList keeps the user from typing anything
        // else.
        _cmbRttySpot = new ComboBox { Left = u(250), Top = u(104), Width = u(170), DropDownStyle = ComboBoxStyle.DropDownList };
        _cmbRttySpot.Items.AddRange(new object[] { "Middle of the shift", "Mark" });
        _grpSpot.Controls.AddRange(new Control[] { _chkSpotMode, lblSpotData, _cmbSpotData, _chkAfskTone, lblSpotRtty, _cmbRttySpot });
        _tips.Tip(_chkAfskTone, "In CW-AFSK and RTTY-AFSK the radio is in USB/LSB (data) and its display is not the signal. On: a clicked CW spot goes to the spot minus Mode Master's CW tone (USB), an RTTY spot so its middle falls on Mode Master's RTTY cursor (2210 Hz in PKTLSB: the dial goes 2210 Hz up). A CW or RTTY QSO is then logged on the signal - the carrier, or the middle of the shift - and not on the dial. With the radio in CW, or keying FSK in RTTY, the radio does this itself and nothing changes.");
        _tips.Tip(_cmbRttySpot, "Which point of an RTTY signal the spot's frequency stands for. Half the shift apart (85 Hz). In FSK the radio shows the mark, so a spot on the middle puts the dial 85 Hz up.");
        _tips.Tip(_chkSpotMode, "A clicked spot puts the radio on its frequency AND in the mode the spot is: CW in CW; speech in LSB below 10 MHz and USB from 10 MHz (60 m is USB); FT8, FT4 and the other data modes in the choice below; RTTY in RTTY when Mode Master keys FSK, or with AFSK in the data mode chosen for RTTY-AFSK in Mode Master Settings -> RTTY (PKTLSB or PKTUSB; LSB/USB with the USB choice below). The mode comes from the spot's comment, or else from the band plan. Off: only the frequency changes.");
        _tips.Tip(_cmbSpotData, "PKTUSB is the radio's data mode, which on many radios also selects the USB audio input. Choose USB for a radio that has no data mode - RTTY sent as AFSK then goes to plain LSB instead of PKTLSB.");
        // The spot group goes on opt, like the QSY group.
        opt.Controls.Add(_grpSpot);

        // Children of this group are placed as if a u(28) row stood at its top. The shift at the
        // end of the connection block moves every direct child up by that amount.
        _grpRigConn = new GroupBox { Text = "Rig Connection", Font = new Font("Arial", 9f, FontStyle.Bold), Left = u(8), Top = u(172), Width = u(604), Height = u(366) };

        // The profile bar is a free panel with no Left or Top of its own here. It is added to tab
        // directly, not to _grpRigConn.
        _pnlProfile = new Panel { Height = u(28), Width = u(600) };
        var lblProf = new Label { Text = "Profile:", Left = 0, Top = u(5), AutoSize = true, Font = new Font("Arial", 9f, FontStyle.Bold) };
        _cmbPreset = new ComboBox { Left = u(58), Top = u(2), Width = u(300), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9f) };
        // Any selection change calls OnPresetSelected, including one made from code.
        _cmbPreset.SelectedIndexChanged += OnPresetSelected;
        var btnPNew = new Button { Text = "New", Left = u(366), Top = u(1), Width = u(50), Height = u(25), Font = new Font("Arial", 9f) };
        var btnPSave = new Button { Text = "Save", Left = u(422), Top = u(1), Width = u(50), Height = u(25), Font = new Font("Arial", 9f) };
        var btnPRen = new Button { Text = "Rename", Left = u(478), Top = u(1), Width = u(60), Height = u(25), Font = new Font("Arial", 9f) };
        var btnPDel = new Button { Text = "Delete", Left = u(544), Top = u(1), Width = u(56), Height = u(25), Font = new Font("Arial", 9f) };
        // All four buttons are locals; only their Click handlers, methods of this class, tie them
        // to the profile logic.
        btnPNew.Click += BtnPresetNew_Click; btnPSave.Click += BtnPresetSave_Click; btnPRen.Click += BtnPresetRename_Click; btnPDel.Click += BtnPresetDelete_Click;
        _pnlProfile.Controls.AddRange(new Control[] { lblProf, _cmbPreset, btnPNew, btnPSave, btnPRen, btnPDel });
        _tips.Tip(_cmbPreset, "The rig profile: everything on this tab - the connection, the transverter and Mode Master's keying, audio and PTT. Choosing one here only shows it; Apply or Save takes it into use.");
        _tips.Tip(btnPNew, "Make a new profile from what is on this tab, and use it.");
        _tips.Tip(btnPSave, "Write what is on this tab into this profile, and use it at once.");
        _tips.Tip(btnPRen, "Give this profile another name. Its settings stay as they are.");
        _tips.Tip(btnPDel, "Remove this profile, with its Mode Master setup.");
        // The bar sits on tab and not in _grpRigConn, so the master checkbox never disables it;
        // profiles can be chosen and edited with rig control switched off.
        tab.Controls.Add(_pnlProfile);

        _grpRigConn.Controls.Add(new Label { Text = "Rig Model:", Left = u(6), Top = u(50), AutoSize = true });
        _cmbRigModel = new ComboBox { Left = u(78), Top = u(47), Width = u(340), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9f) };
        // Starts hidden, and this method never makes it visible.
        _chkRigLan = new CheckBox { Text = "Network (Icom LAN)", Left = u(428), Top = u(49), AutoSize = true, Font = new Font("Arial", 9f), Visible = false };
        // Toggling it runs UpdateRigControlMode, the same routine the rig model box calls after a
        // model change.
        _chkRigLan.CheckedChanged += delegate { UpdateRigControlMode(); };
        _grpRigConn.Controls.Add(_chkRigLan);
        _tips.Tip(_chkRigLan, "Reach the radio over its own network server instead of the COM port - IC-7610, IC-9700, IC-705, IC-905, IC-7760, IC-7300MK2, IC-R8600. On the radio: Network Control on, and a network user with a password (MENU > SET > Network). The radio lets ONE program in, so close RS-BA1 and wfview. WSJT-X keeps working through ShackAssistant's rigctld server.");

        // The combo holds the RigEntry objects themselves, so the selected item can be cast back
        // to RigEntry; the text shown is whatever RigEntry.ToString returns.
        foreach (RigEntry e in HamlibNative.RigModels) _cmbRigModel.Items.Add(e);
        // Attached after the list is filled. Adding items does not change the selection, so
        // filling does not call it. On every model change, FollowLanAudioName runs before
        // UpdateRigControlMode.
        _cmbRigModel.SelectedIndexChanged += delegate { FollowLanAudioName(); UpdateRigControlMode(); };
        _grpRigConn.Controls.Add(_cmbRigModel);

        // The serial, network and LAN panels share Left u(6) and Top u(74) and overlap; only the
        // serial panel starts visible.
        _pnlRigSerial = new Panel { Left = u(6), Top = u(74), Width = u(590), Height = u(154) };

        _pnlRigSerial.Controls.Add(new Label { Text = "Port:", Left = u(6), Top = u(4), AutoSize = true });
        // DropDown (editable), unlike the other combos, so a port name that is not in the list can
        // be typed.
        _cmbRigPort = new ComboBox { Left = u(44), Top = u(1), Width = u(254), DropDownStyle = ComboBoxStyle.DropDown, Font = new Font("Arial", 9f) };
        // The port list is read once, when the page is built. A port that appears later is not
        // listed until the page is built again, though its name can still be typed.
        foreach (var port in SerialLines.Ports()) _cmbRigPort.Items.Add(port);
        _pnlRigSerial.Controls.Add(_cmbRigPort);

        _pnlRigSerial.Controls.Add(new Label { Text = "Baud:", Left = u(304), Top = u(4), AutoSize = true });
        _cmbRigBaud = new ComboBox { Left = u(344), Top = u(1), Width = u(84), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9f) };
        // Baud rates are added as strings, so the selected item is text, not a number.
        foreach (var baud in new[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" }) _cmbRigBaud.Items.Add(baud);
        _pnlRigSerial.Controls.Add(_cmbRigBaud);

        // Each radio group sits in its own panel because WinForms makes the radio buttons of one
        // container mutually exclusive. Without the panels, the data bit, stop bit and handshake
        // buttons would form one group, and ticking one would clear the others.
        var pnlData = new Panel { Left = u(0), Top = u(28), Width = u(590), Height = u(22) };
        pnlData.Controls.Add(new Label { Text = "Data Bits:", Left = u(6), Top = u(3), AutoSize = true });
        // Default is checked in each group, so every group has exactly one selection from the
        // start.
        _radDataDefault = new RadioButton { Text = "Default", Left = u(107), Top = u(1), AutoSize = true, Checked = true };
        _radDataSeven = new RadioButton { Text = "Seven", Left = u(220), Top = u(1), AutoSize = true };
        _radDataEight = new RadioButton { Text = "Eight", Left = u(333), Top = u(1), AutoSize = true };
        pnlData.Controls.AddRange(new Control[] { _radDataDefault, _radDataSeven, _radDataEight });
        _pnlRigSerial.Controls.Add(pnlData);

        var pnlStop = new Panel { Left = u(0), Top = u(52), Width = u(590), Height = u(22) };
        pnlStop.Controls.Add(new Label { Text = "Stop Bits:", Left = u(6), Top = u(3), AutoSize = true });
        _radStopDefault = new RadioButton { Text = "Default", Left = u(107), Top = u(1), AutoSize = true, Checked = true };
        _radStopOne = new RadioButton { Text = "One", Left = u(220), Top = u(1), AutoSize = true };
        _radStopTwo = new RadioButton { Text = "Two", Left = u(333), Top = u(1), AutoSize = true };
        pnlStop.Controls.AddRange(new Control[] { _radStopDefault, _radStopOne, _radStopTwo });
        _pnlRigSerial.Controls.Add(pnlStop);

        // Two rows in the same columns as the bit rows: Default and None at u(107) and u(220) on
        // the first row, XON/XOFF and Hardware beneath them at u(23). That is why the panel is
        // u(46) high.
        var pnlHS = new Panel { Left = u(0), Top = u(76), Width = u(590), Height = u(46) };
        pnlHS.Controls.Add(new Label { Text = "Handshake:", Left = u(6), Top = u(3), AutoSize = true });
        _radHsDefault = new RadioButton { Text = "Default", Left = u(107), Top = u(1), AutoSize = true, Checked = true };
        _radHsNone = new RadioButton { Text = "None", Left = u(220), Top = u(1), AutoSize = true };
        _radHsXon = new RadioButton { Text = "XON/XOFF", Left = u(107), Top = u(23), AutoSize = true };
        _radHsHard = new RadioButton { Text = "Hardware", Left = u(220), Top = u(23), AutoSize = true };
        pnlHS.Controls.AddRange(new Control[] { _radHsDefault, _radHsNone, _radHsXon, _radHsHard });
        _pnlRigSerial.Controls.Add(pnlHS);

        _pnlRigSerial.Controls.Add(new Label { Text = "DTR:", Left = u(6), Top = u(130), AutoSize = true });
        _cmbDtr = new ComboBox { Left = u(44), Top = u(127), Width = u(162), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9f) };
        // Only Low and High, with no index set, so the box is blank until loaded; RTS below works
        // the same way.
        _cmbDtr.Items.AddRange(new object[] { "Low", "High" });
        _pnlRigSerial.Controls.Add(_cmbDtr);

        _pnlRigSerial.Controls.Add(new Label { Text = "RTS:", Left = u(220), Top = u(130), AutoSize = true });
        _cmbRts = new ComboBox { Left = u(258), Top = u(127), Width = u(162), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9f) };
        _cmbRts.Items.AddRange(new object[] { "Low", "High" });
        _pnlRigSerial.Controls.Add(_cmbRts);

        _grpRigConn.Controls.Add(_pnlRigSerial);

        // Host and port for a rig reached over the network; one row high and hidden at start.
        _pnlRigNetwork = new Panel { Left = u(6), Top = u(74), Width = u(590), Height = u(26), Visible = false };
        _pnlRigNetwork.Controls.Add(new Label { Text = "Host:", Left = u(6), Top = u(4), AutoSize = true });
        _txtRigHost = new TextBox { Left = u(44), Top = u(1), Width = u(240), Font = new Font("Arial", 9f) };
        _pnlRigNetwork.Controls.Add(_txtRigHost);
        _pnlRigNetwork.Controls.Add(new Label { Text = "Port:", Left = u(298), Top = u(4), AutoSize = true });
        _txtRigNetPort = new TextBox { Left = u(330), Top = u(1), Width = u(90), Font = new Font("Arial", 9f) };
        _pnlRigNetwork.Controls.Add(_txtRigNetPort);
        _grpRigConn.Controls.Add(_pnlRigNetwork);

        // Tall enough for the two fixed rows plus the rows AddLanAudioRows appends; hidden at
        // start.
        _pnlRigLan = new Panel { Left = u(6), Top = u(74), Width = u(590), Height = u(230), Visible = false };
        _pnlRigLan.Controls.Add(new Label { Text = "Host:", Left = u(6), Top = u(4), AutoSize = true });
        _txtLanHost = new TextBox { Left = u(88), Top = u(1), Width = u(188), Font = new Font("Arial", 9f) };
        _pnlRigLan.Controls.Add(_txtLanHost);
        _pnlRigLan.Controls.Add(new Label { Text = "Port:", Left = u(284), Top = u(4), AutoSize = true });
        _txtLanPort = new TextBox { Left = u(322), Top = u(1), Width = u(50), Font = new Font("Arial", 9f) };
        _pnlRigLan.Controls.Add(_txtLanPort);
        _pnlRigLan.Controls.Add(new Label { Text = "CI-V:", Left = u(380), Top = u(4), AutoSize = true });
        _txtLanCiv = new TextBox { Left = u(416), Top = u(1), Width = u(50), Font = new Font("Arial", 9f) };
        _pnlRigLan.Controls.Add(_txtLanCiv);
        _pnlRigLan.Controls.Add(new Label { Text = "Audio:", Left = u(472), Top = u(4), AutoSize = true });
        _txtLanAudio = new TextBox { Left = u(516), Top = u(1), Width = u(58), Font = new Font("Arial", 9f) };
        _pnlRigLan.Controls.Add(_txtLanAudio);
        // Shows the grey hint auto in the empty CI-V and audio boxes. This matches their tooltips:
        // empty means control port + 1 and + 2, so 50001 gives 50002 and 50003.
        CueBanner.Set(_txtLanCiv, "auto");
        CueBanner.Set(_txtLanAudio, "auto");
        _pnlRigLan.Controls.Add(new Label { Text = "User:", Left = u(6), Top = u(33), AutoSize = true });
        _txtLanUser = new TextBox { Left = u(88), Top = u(30), Width = u(196), Font = new Font("Arial", 9f) };
        _pnlRigLan.Controls.Add(_txtLanUser);
        _pnlRigLan.Controls.Add(new Label { Text = "Password:", Left = u(298), Top = u(33), AutoSize = true });
        // Masked with '*' at start; the Show button switches this.
        _txtLanPassword = new TextBox { Left = u(370), Top = u(30), Width = u(150), Font = new Font("Arial", 9f), PasswordChar = '*' };
        _pnlRigLan.Controls.Add(_txtLanPassword);
        var btnLanShow = new Button { Text = "Show", Left = u(524), Top = u(28), Width = u(50), Height = u(26) };
        // A PasswordChar of '\0' turns masking off. The caption is read after the flip, so it says
        // Hide while the password is readable and Show while it is masked.
        btnLanShow.Click += delegate { _txtLanPassword.PasswordChar = _txtLanPassword.PasswordChar == '\0' ? '*' : '\0'; btnLanShow.Text = _txtLanPassword.PasswordChar == '\0' ? "Hide" : "Show"; };
        _pnlRigLan.Controls.Add(btnLanShow);
        _tips.Tip(_txtLanHost, "The radio's address on your network, for instance 192.168.0.40. Best a fixed address, or a DHCP reservation in the router.");
        _tips.Tip(_txtLanPort, "The control port as this computer reaches it - 50001 on an Icom, 50000 on a Yaesu SCU-LAN10 (which then uses the next three as well), unless you changed it or a router forwards another port.");
        _tips.Tip(_txtLanCiv, "The CI-V (serial) port as this computer reaches the radio. Empty: the control port + 1 (50002), which is what the radio uses. Fill it in only when a router forwards another outside port to it - for instance several radios on one internet address.");
        _tips.Tip(_txtLanAudio, "The audio port as this computer reaches the radio. Empty: the control port + 2 (50003). Fill it in only when a router forwards another outside port to it.");
        _tips.Tip(_txtLanUser, "The NETWORK user set in the radio's menu (Network User1), not a Windows or Hamlib account.");

        // Appends rows to the LAN panel. It must run before the two lines below, which measure the
        // panel and pick its controls.
        AddLanAudioRows(_pnlRigLan);
        _grpRigConn.Controls.Add(_pnlRigLan);
        // Height taken after AddLanAudioRows, so the stored value covers every row of the panel.
        _lanFullHeight = _pnlRigLan.Height;
        // Collects every LAN panel child whose Top is at or below the Show button's u(28). That
        // takes the user and password row and every row AddLanAudioRows placed lower, and leaves
        // out the first row (host and ports at u(1) and u(4)). The u(28) shift below does not
        // alter these Tops, since it moves only direct children of _grpRigConn.
        _lanIcomOnly = _pnlRigLan.Controls.Cast<Control>().Where(c => c.Top >= btnLanShow.Top).ToArray();

        _lblPollCap = new Label { Text = "Poll interval:", Left = u(6), Top = u(238), AutoSize = true };
        _grpRigConn.Controls.Add(_lblPollCap);
        _cmbPollInterval = new ComboBox { Left = u(92), Top = u(235), Width = u(80), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9f) };
        // Poll intervals in milliseconds, as strings; the ms label sits right of the combo.
        foreach (var ms in new[] { "50", "100", "200", "500", "1000" }) _cmbPollInterval.Items.Add(ms);
        _grpRigConn.Controls.Add(_cmbPollInterval);
        _lblPollMs = new Label { Text = "ms", Left = u(178), Top = u(238), AutoSize = true };
        _grpRigConn.Controls.Add(_lblPollMs);

        // No Height is given, and the controls added below get no Left or Top;
        // LayoutTransverterRow is called with this group once they exist.
        _grpRigConn.Controls.Add(_grpTrv = new GroupBox { Text = "Transverter", Font = new Font("Arial", 9f, FontStyle.Bold), Left = u(6), Top = u(264), Width = u(590) });
        _lblTrvModeCap = new Label { Text = "Mode:", AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        _cmbTrvMode = new ComboBox { Width = u(190), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9f) };
        // Index 0 is Off, 1 Transverter, 2 QO-100; Off is selected just below.
        _cmbTrvMode.Items.AddRange(new object[] { "Off", "Transverter", "QO-100 (Es'hail-2)" });
        // Set before the SelectedIndexChanged handlers are attached at the end of this block.
        // LayoutTransverterRow and UpdateTransverterLine therefore do not run while the tab is still being built.
        _cmbTrvMode.SelectedIndex = 0;
        _grpTrv.Controls.AddRange(new Control[] { _lblTrvModeCap, _cmbTrvMode });
        _lblTrvIfCap = new Label { Text = "IF band:", AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        _lblTrvOffCap = new Label { Text = "Offset (MHz):", AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        _lblTrvStartCap = new Label { Text = "IF start (MHz):", AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        _grpTrv.Controls.AddRange(new Control[] { _lblTrvIfCap, _lblTrvOffCap, _lblTrvStartCap });
        _cmbTrvIf = new ComboBox { Width = u(90), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9f) };
        // A blank first item lets the IF band stay unset; the real bands follow from
        // MainForm.BandOptions.
        _cmbTrvIf.Items.Add("");
        foreach (var b in MainForm.BandOptions) _cmbTrvIf.Items.Add(b);
        _grpTrv.Controls.Add(_cmbTrvIf);
        _txtTrvOffset = new TextBox { Width = u(110), Font = new Font("Arial", 9f) };
        _txtTrvStart = new TextBox { Width = u(110), Font = new Font("Arial", 9f) };
        _grpTrv.Controls.AddRange(new Control[] { _txtTrvOffset, _txtTrvStart });
        // Summary line in grey, cut with an ellipsis when it is too long for the row.
        _lblTrvLine = new Label { AutoSize = false, AutoEllipsis = true, ForeColor = SystemColors.GrayText, TextAlign = ContentAlignment.MiddleLeft };
        _grpTrv.Controls.Add(_lblTrvLine);
        // Runs once with Off selected, before any handler on the row exists.
        LayoutTransverterRow(_grpTrv);
        // Attached only after layout and the initial selection. Changing mode or IF band redraws
        // the summary line.
        _cmbTrvMode.SelectedIndexChanged += delegate { LayoutTransverterRow(_grpTrv); UpdateTransverterLine(); };
        // The IF band, offset and start all redraw the summary; the two text boxes do so on every
        // keystroke.
        _cmbTrvIf.SelectedIndexChanged += delegate { UpdateTransverterLine(); };
        _txtTrvOffset.TextChanged += delegate { UpdateTransverterLine(); };
        _txtTrvStart.TextChanged += delegate { UpdateTransverterLine(); };
        _tips.Tip(_cmbTrvMode, "This is the only thing that decides whether a layer is applied - the numbers below are kept either way, so taking the transverter out of the line does not cost you the figures. With it on, everything you see and log is the REAL frequency (the entry frame, the logbook, a clicked DX spot, the UDP output and WSJT-X) and the radio gets the IF. QO-100 is the same translation with the transponder filled in: 2400.000 - 2400.500 uplink, and the downlink logged alongside it.");
        _tips.Tip(_txtTrvStart, "The IF frequency that 2400.000 comes out on - that is all QO-100 needs. The uplink window is fixed at 2400.000 - 2400.500 and the downlink follows it exactly 8089.500 MHz higher, so 2400.360 (the emergency frequency) is 10489.860. With a 70 cm IF and the usual 1968 MHz converter that is 432.000.");
        _tips.Tip(_cmbTrvIf, "The band the RADIO itself works on - the IF. With a 2 m IF and an offset of 2156 MHz the radio covers 144-148 and the antenna 2300-2304.");
        _tips.Tip(_txtTrvOffset, "What to add to the radio's frequency to get the real one, in MHz: 2156.000 for a 2 m IF on 13 cm. A minus sign is allowed for a converter that works the other way. Stored exactly, in Hz.");

        // Moves every direct child of the group up u(28), closing the row left free at the top.
        // For example, a child placed at u(74), such as each connection panel, ends at u(74) -
        // u(28). Children of the panels keep their own coordinates, which are relative to their
        // panel.
        foreach (Control c in _grpRigConn.Controls) c.Top -= u(28);
        tab.Controls.Add(_grpRigConn);

        // The keying group is built by its own method and placed on tab, outside the master gating
        // below.
        _grpKeyMaster = BuildKeyMasterGroup();
        tab.Controls.Add(_grpKeyMaster);

        // The DVK group likewise goes on tab and is not gated.
        _grpDvk = BuildDvkGroup();
        tab.Controls.Add(_grpDvk);

        // Server group on opt. The port box gets no text here; the (default: 4532) caption is only
        // a hint.
        _grpSrv = new GroupBox { Text = "rigctld Server (WSJT-X)", Font = new Font("Arial", 9f, FontStyle.Bold), Left = u(8), Top = u(654), Width = u(604), Height = u(80) };
        _chkRigctldEnabled = new CheckBox { Text = "Server active on port", Left = u(8), Top = u(22), AutoSize = true };
        _txtRigctldPort = new TextBox { Left = u(168), Top = u(19), Width = u(60), Font = new Font("Arial", 9f) };
        _chkRigctldTrace = new CheckBox { Text = "Enable trace log", Left = u(8), Top = u(50), AutoSize = true };
        var btnRigctldLog = new Button { Text = "Open log file", Left = u(160), Top = u(47), Width = u(100), Height = u(24), Font = new Font("Arial", 9f) };
        // Opens _rigctldLogPath through the shell, so the program registered for its file type
        // shows it. Any exception from the start goes to Human.Ignored with the path in its
        // message, and the click does nothing more.
        btnRigctldLog.Click += delegate { try { Process.Start(new ProcessStartInfo { FileName = _rigctldLogPath, UseShellExecute = true }); } catch (Exception ex) { Human.Ignored(ex, "Rigctld log: Start(" + _rigctldLogPath + ")"); } };
        _grpSrv.Controls.AddRange(new Control[]
        {
            _chkRigctldEnabled, _txtRigctldPort,
            new Label { Text = "(default: 4532)", Left = u(234), Top = u(22), AutoSize = true },
            _chkRigctldTrace, btnRigctldLog
        });
        opt.Controls.Add(_grpSrv);

        _grpHamlib = new GroupBox { Text = "Hamlib library", Font = new Font("Arial", 9f, FontStyle.Bold), Left = u(8), Top = u(742), Width = u(604), Height = u(104) };
        _grpHamlib.Controls.Add(new Label { Text = "Installed version:", Left = u(8), Top = u(24), Width = u(110), Height = u(20), AutoSize = false, TextAlign = ContentAlignment.MiddleLeft });
        _lblHamlibVersion = new Label { Left = u(120), Top = u(24), Width = u(474), Height = u(20), AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Arial", 9f, FontStyle.Bold) };
        _grpHamlib.Controls.Add(_lblHamlibVersion);
        _lblHamlibPath = new Label { Left = u(8), Top = u(46), Width = u(586), Height = u(18), AutoSize = false, AutoEllipsis = true, ForeColor = SystemColors.GrayText, TextAlign = ContentAlignment.MiddleLeft };
        _grpHamlib.Controls.Add(_lblHamlibPath);
        _btnHamlibCheck = new Button { Text = "Check for updates", Left = u(8), Top = u(70), Width = u(140), Height = u(26) };
        _btnHamlibFile = new Button { Text = "Install from file…", Left = u(154), Top = u(70), Width = u(130), Height = u(26) };
        // Async handler: it returns to the message loop at the first await inside HamlibCheckAsync
        // that does not complete at once.
        _btnHamlibCheck.Click += async delegate { await HamlibCheckAsync(); };
        _btnHamlibFile.Click += delegate { HamlibInstallFromFile(); };
        // The status label sits right of the three buttons, starting at u(428).
        _lblHamlibStatus = new Label { Left = u(428), Top = u(74), Width = u(168), Height = u(20), AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        _btnHamlibRestore = new Button { Text = "Restore previous", Left = u(290), Top = u(70), Width = u(130), Height = u(26) };
        _btnHamlibRestore.Click += delegate { HamlibRestore(); };
        _grpHamlib.Controls.AddRange(new Control[] { _btnHamlibCheck, _btnHamlibFile, _btnHamlibRestore, _lblHamlibStatus });
        opt.Controls.Add(_grpHamlib);
        // Comes after the version, path and status labels are created, since it works on them.
        RefreshHamlibInfo();

        // Layout runs once every group exists on both pages; the restacking loop below then uses
        // the group heights as LayoutRigTab leaves them.
        LayoutRigTab(ColWidth);

        // The four gated groups start disabled to match the unchecked master box. _grpHamlib, the
        // keying and DVK groups and the profile bar are not in the list, so they stay usable
        // without rig control.
        _grpQsy.Enabled = _grpSpot.Enabled = _grpRigConn.Enabled = _grpSrv.Enabled = false;
        // CheckedChanged fires only on a change, so the starting state is set above. When loading
        // checks the box, this enables all four groups at once.
        _chkHamlibEnabled.CheckedChanged += delegate
        {
            _grpQsy.Enabled = _grpSpot.Enabled = _grpRigConn.Enabled = _grpSrv.Enabled =
                _chkHamlibEnabled.Checked;
        };
        // Restacks the four groups on opt from the top, u(8) apart, ignoring the Tops they were
        // made with; the array order is the page order. The QSY group starts at u(8), and the spot
        // group starts at the QSY group's bottom plus u(8), and so on.
        int ry = u(8);
        foreach (GroupBox g in new[] { _grpQsy, _grpSpot, _grpSrv, _grpHamlib })
        {
            g.Top = ry; g.Left = u(8);
            ry = g.Bottom + u(8);
        }

        // Resets fonts on both pages after every control has been added, including the groups
        // built by helpers.
        ResetChildFonts(tab); ResetChildFonts(opt);
        // Last, so the profile buttons are set with the preset combo and every field already in
        // place.
        UpdateProfileButtons();
    }
}
