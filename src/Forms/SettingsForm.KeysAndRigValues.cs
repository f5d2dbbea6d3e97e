/*
 * Part of the settings dialog that tests a network log server connection, edits keyboard shortcuts
 * and copies saved settings into the form's controls. Shortcut editing runs from the list
 * selection through CaptureKey and AssignKey into the in-memory _keys bindings. RefreshKeyList
 * redraws the list from those bindings and keeps the selected action. FillValues loads _keys
 * before the list is refreshed, and sets the rig model before UpdateRigControlMode decides which
 * connection panel shows. The model tests and LAN renaming helpers pick the captions and controls
 * for the chosen radio, and OnFormClosed points the LAN audio naming back at the saved model.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Models;

#pragma warning disable CS8600, CS8602, CS8618

namespace ShackAssistant.Forms
{
	public partial class SettingsForm : Form
	{
		/// <summary>
		/// Tests with the values currently typed, not the saved ones, so unsaved edits are what get
		/// tested. An empty host stops before any password prompt, and a null from
		/// ServerLogin.Ensure is reported as no password given. A null error string from
		/// TestConnection means success and shows green; any other string or exception message
		/// shows red. The finally block re-enables the button and restores the cursor even when the
		/// test throws.
		/// </summary>
		private void TestNetwork()
		{
			// Host and user are trimmed, but the password is kept exactly as typed.
			NetworkTarget typed = new NetworkTarget(_txtNetHost.Text.Trim(), (int) _numNetPort.Value,
				_txtNetUser.Text.Trim(), _txtNetPass.Text, "");
			if (typed.Host.Length == 0)
			{
				_lblNetTest.ForeColor = Color.Firebrick;
				_lblNetTest.Text = "Fill in a host first.";
				return;
			}

			// A test is a connect, so it needs the password - ask for it
			// like any connect does, rather than failing with a bare message.
			NetworkTarget prepared = ServerLogin.Ensure(this, typed);
			if (prepared == null)
			{
				_lblNetTest.ForeColor = Color.Firebrick;
				_lblNetTest.Text = "No password given.";
				return;
			}

			// Continue with the target Ensure returned, which can carry a password entered at its
			// prompt.
			typed = prepared;
			Cursor = Cursors.WaitCursor;
			_btnNetTest.Enabled = false;
			try
			{
				string err = NetworkLogStore.TestConnection(typed);
				_lblNetTest.ForeColor = err == null ? Color.FromArgb(20, 110, 20) : Color.Firebrick;
				_lblNetTest.Text = err ?? "Connected to " + typed.Host + ".";
			}
			catch (Exception exception)
			{
				_lblNetTest.ForeColor = Color.Firebrick;
				_lblNetTest.Text = exception.Message;
			}
			finally
			{
				_btnNetTest.Enabled = true;
				Cursor = Cursors.Default;
			}
		}

		/// <summary>
		/// Lays out the shortcut editor: a two-column list of actions, a read-only capture box
		/// whose KeyDown goes to CaptureKey, buttons to clear one shortcut or reset them all, and a
		/// hint label that the other shortcut methods reuse for their messages.
		/// </summary>
		private void BuildKeysTab(TabPage tab)
		{
			GroupBox shortcuts = new GroupBox
			{
				Text = "Shortcuts",
				Font = new Font("Arial", 9, FontStyle.Bold),
				Left = u(10), Top = u(10), Width = u(590), Height = u(430),
			};
			tab.Controls.Add(shortcuts);

			_lvKeys = new ListView
			{
				Left = u(12), Top = u(24), Width = u(566), Height = u(240),
				View = View.Details, FullRowSelect = true, MultiSelect = false,
				HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable,
				Font = new Font("Arial", 9), GridLines = true,
			};
			_lvKeys.Columns.Add("Action", u(330));
			_lvKeys.Columns.Add("Shortcut", u(210));
			UITheme.ApplyListHeader(_lvKeys, false);
			shortcuts.Controls.Add(_lvKeys);

			shortcuts.Controls.Add(new Label
			{
				Text = "New shortcut — click below, then press the keys:",
				Left = u(12), Top = u(276), Width = u(400), Height = u(18), AutoSize = false,
				Font = new Font("Arial", 9),
			});
			// ReadOnly not Enabled: a disabled box never gets the keystrokes.
			_txtCapture = new TextBox
			{
				Left = u(12), Top = u(298), Width = u(280), Height = u(24),
				ReadOnly = true, Font = new Font("Arial", 10, FontStyle.Bold),
				TabStop = true, Text = "", BackColor = SystemColors.Window,
			};
			_txtCapture.KeyDown += CaptureKey;
			shortcuts.Controls.Add(_txtCapture);

			Button btnNone = new Button { Text = "No shortcut", Left = u(300), Top = u(296), Width = u(110), Height = u(28) };
			// Keys.None goes through AssignKey like a real key, which skips the conflict check and
			// clears the selected action's shortcut.
			btnNone.Click += (s, e) => AssignKey(Keys.None);
			shortcuts.Controls.Add(btnNone);
			Button btnDefaults = new Button { Text = "Defaults", Left = u(468), Top = u(296), Width = u(110), Height = u(28) };
			btnDefaults.Click += (s, e) =>
			{
				// Only the in-memory bindings are reset; the list is redrawn so every row shows
				// its default again.
				_keys.SetDefaults();
				RefreshKeyList();
				_lblKeyHint.Text = "All shortcuts back to their defaults.";
			};
			shortcuts.Controls.Add(btnDefaults);

			_lblKeyHint = new Label
			{
				Left = u(12), Top = u(334), Width = u(566), Height = u(36), AutoSize = false,
				Font = new Font("Arial", 8), ForeColor = SystemColors.GrayText,
			};
			shortcuts.Controls.Add(_lblKeyHint);

			shortcuts.Controls.Add(new Label
			{
				Text = "A plain letter or digit cannot be a shortcut on its own — it would fire while typing a "
					+ "callsign. Use a function key, or hold Ctrl or Alt.",
				Left = u(12), Top = u(374), Width = u(566), Height = u(40), AutoSize = false,
				Font = new Font("Arial", 8), ForeColor = SystemColors.GrayText,
			});

			// A new selection clears the capture box so it never shows the previous action's keys;
			// the hint names the action to edit, or empties when nothing is selected.
			_lvKeys.SelectedIndexChanged += (s, e) =>
			{
				_lblKeyHint.Text = _lvKeys.SelectedItems.Count > 0
					? "Click the box and press the new keys for “" + _lvKeys.SelectedItems[0].Text + "”."
					: "";
				_txtCapture.Text = "";
			};
		}

		/// <summary>
		/// Handles every key pressed in the capture box. Marking the event handled and suppressing
		/// the key press keeps the keystroke from reaching the box itself. A bare modifier only
		/// previews, a combination IsBindable rejects leaves a message, and anything else is
		/// assigned with its modifiers.
		/// </summary>
		private void CaptureKey(object sender, KeyEventArgs e)
		{
			e.Handled = e.SuppressKeyPress = true;
			// KeyCode strips the modifier bits, so Ctrl+Shift+K gives K here while e.KeyData still
			// holds all three; Keys.Menu is the Alt key.
			Keys key = e.KeyData & Keys.KeyCode;

			// A lone modifier just shows a hint of what is being built.
			if (key == Keys.ControlKey || key == Keys.ShiftKey || key == Keys.Menu)
			{
				// The held modifiers are paired with F1 only so Format has a whole shortcut to
				// print, then F1 is swapped for an ellipsis, leaving the modifiers followed by
				// "…".
				_txtCapture.Text = KeyBindings.Format(e.KeyData & Keys.Modifiers
					| Keys.F1).Replace("F1", "…");
				return;
			}

			if (!KeyBindings.IsBindable(e.KeyData))
			{
				_txtCapture.Text = "";
				_lblKeyHint.Text = KeyBindings.Format(e.KeyData) + " cannot be a shortcut here.";
				return;
			}
			// The full KeyData is passed so the stored shortcut keeps its modifiers.
			AssignKey(e.KeyData);
		}

		/// <summary>
		/// Stores keyData for the selected action unless another action already holds the same
		/// keys. Holder gets the current action's id, and a non-null result is read as the id of
		/// the action that holds the keys. Keys.None skips that check, so any number of actions can
		/// have no shortcut. On success the capture box, list and hint are all updated.
		/// </summary>
		private void AssignKey(Keys keyData)
		{
			if (_lvKeys.SelectedItems.Count == 0)
			{
				_lblKeyHint.Text = "Pick an action in the list first.";
				return;
			}
			// Each row's Tag holds the action id that RefreshKeyList put there.
			string id = (string) _lvKeys.SelectedItems[0].Tag;

			if (keyData != Keys.None)
			{
				string holder = _keys.Holder(keyData, id);
				if (holder != null)
				{
					// First would throw if no action has this id, so this relies on Holder
					// returning an id listed in KeyBindings.Actions.
					string caption = KeyBindings.Actions.First(a => a.Id == holder).Caption;
					_lblKeyHint.Text = KeyBindings.Format(keyData) + " already belongs to “" + caption
						+ "”. Give that one another shortcut first.";
					return;
				}
			}

			_keys.Set(id, keyData);
			_txtCapture.Text = KeyBindings.Format(keyData);
			RefreshKeyList();
			_lblKeyHint.Text = keyData == Keys.None
				? "Shortcut removed. The button itself keeps working."
				: "Saved when you press Save.";
		}

		/// <summary>
		/// Rebuilds every row from KeyBindings.Actions and the current _keys. Clear drops the
		/// selection, so the selected action's id is read first and the row with the same id is
		/// selected again. BeginUpdate and EndUpdate keep the list from redrawing once per row.
		/// </summary>
		private void RefreshKeyList()
		{
			string keepId = _lvKeys.SelectedItems.Count > 0 ? (string) _lvKeys.SelectedItems[0].Tag : null;
			_lvKeys.BeginUpdate();
			_lvKeys.Items.Clear();
			foreach (KeyBindings.Act act in KeyBindings.Actions)
			{
				ListViewItem item = new ListViewItem(act.Caption) { Tag = act.Id };
				item.SubItems.Add(KeyBindings.Format(_keys.For(act.Id)));
				if (act.Id == keepId) item.Selected = true;
				_lvKeys.Items.Add(item);
			}
			_lvKeys.EndUpdate();
		}

		/// <summary>
		/// Copies saved settings into the controls section by section. When a saved value is not in
		/// a list, the code falls back to a fixed item, to the first item or, for COM ports, adds
		/// the saved text to the list. UpdateRigControlMode runs twice: after the LAN fields are
		/// set, and again after the line-format and DTR/RTS controls.
		/// </summary>
		private void FillValues()
		{
			PickByName(_lanSpk, _settings.Get("lan_audio", "speaker", "").Trim());
			PickByName(_lanMic, _settings.Get("lan_audio", "mic", "").Trim());
			FillScuAudio();
			// _keys has to be loaded before RefreshKeyList, which reads each action's shortcut
			// from it.
			_keys = KeyBindings.Load(_settings);
			RefreshKeyList();
			_chkReloadLogbook.Checked = _settings.ReloadLastLogbook;
			_chkHamlibEnabled.Checked = _settings.HamlibEnabled;

			// Preset combo
			_loadingPreset = true;
			// _loadingPreset is true only while the preset list is rebuilt and the saved preset
			// selected; FillKeying is then given the saved preset name.
			RefreshPresetCombo();
			_loadingPreset = false;
			FillKeying(_settings.LastPreset);

			// Rig combo - find the model saved in settings (Net rigctl included).
			int savedModel = _settings.RigModel;
			// Cast expects every item to be a RigEntry. A saved model that is not listed falls
			// back to the first entry, and an empty list leaves nothing selected.
			RigEntry found = _cmbRigModel.Items.Cast<RigEntry>().FirstOrDefault(r => r.Model == savedModel);
			if (found != null)
				_cmbRigModel.SelectedItem = found;
			else if (_cmbRigModel.Items.Count > 0)
				_cmbRigModel.SelectedIndex = 0;

			// COM port combo - find the port saved in settings
			string savedPort = _settings.RigPort;
			int foundIdx = -1;
			for (int i = 0; i < _cmbRigPort.Items.Count; i++)
			{
				string item = _cmbRigPort.Items[i]?.ToString() ?? "";
				// A saved port matches an item exactly or as the start of a longer label followed
				// by a space, ignoring case; saved "COM3" matches "COM3 (USB Serial)" but not
				// "COM30".
				if (item.Equals(savedPort, StringComparison.OrdinalIgnoreCase) ||
					item.StartsWith(savedPort + " ", StringComparison.OrdinalIgnoreCase))
				{
					foundIdx = i;
					break;
				}
			}
			if (foundIdx >= 0) _cmbRigPort.SelectedIndex = foundIdx;
			else
			{
				// An unlisted saved port is put at the top so it stays selectable; an empty one
				// only sets the text.
				if (!string.IsNullOrEmpty(savedPort)) _cmbRigPort.Items.Insert(0, savedPort);
				_cmbRigPort.Text = savedPort;
			}

			// COM port parameters
			string rigBaud = _settings.RigBaud.ToString();
			// The baud rate is compared as text against the list, and an unlisted rate selects
			// 9600.
			_cmbRigBaud.SelectedItem = _cmbRigBaud.Items.Contains(rigBaud) ? rigBaud : "9600";
			_txtRigHost.Text = _settings.RigHost;
			_txtRigNetPort.Text = _settings.RigNetPort.ToString();

			// Icom LAN.
			_chkRigLan.Checked = _settings.RigLan;
			_txtLanHost.Text = _settings.RigLanHost;
			_txtLanPort.Text = _settings.RigLanPort.ToString();
			// Ports of zero or less show as an empty box rather than as a number.
			_txtLanCiv.Text = _settings.RigLanCivPort > 0 ? _settings.RigLanCivPort.ToString() : "";
			_txtLanAudio.Text = _settings.RigLanAudioPort > 0 ? _settings.RigLanAudioPort.ToString() : "";
			_txtScuCat.Text = _settings.ScuCatPort > 0 ? _settings.ScuCatPort.ToString() : "";
			_txtScuAudio.Text = _settings.ScuAudioPort > 0 ? _settings.ScuAudioPort.ToString() : "";
			_txtScuScope.Text = _settings.ScuScopePort > 0 ? _settings.ScuScopePort.ToString() : "";
			ShowLanAudio(_settings.RigLanAudioSetup);
			_chkLanScope.Checked = _settings.RigLanScope;
			_txtLanUser.Text = _settings.RigLanUser;
			_txtLanPassword.Text = _settings.RigLanPassword;
			// Clearing _lanWasScu makes the next UpdateRigControlMode redo the LAN caption,
			// tooltip and layout, because null equals neither true nor false.
			_lanWasScu = null;
			UpdateRigControlMode();

			// Line format radio buttons
			SelectRadio(_settings.RigDataBits,
				("Default", _radDataDefault), ("7", _radDataSeven), ("8", _radDataEight));
			SelectRadio(_settings.RigStopBits,
				("Default", _radStopDefault), ("1", _radStopOne), ("2", _radStopTwo));
			SelectRadio(_settings.RigHandshake,
				("Default", _radHsDefault), ("None", _radHsNone), ("XONXOFF", _radHsXon), ("Hardware", _radHsHard));

			// DTR/RTS
			_cmbDtr.SelectedItem = _settings.RigDtr.Length > 0 ? _settings.RigDtr : "Low";
			_cmbRts.SelectedItem = _settings.RigRts.Length > 0 ? _settings.RigRts : "Low";
			if (_cmbDtr.SelectedIndex < 0) _cmbDtr.SelectedIndex = 0;
			if (_cmbRts.SelectedIndex < 0) _cmbRts.SelectedIndex = 0;
			UpdateRigControlMode();

			// Frequency handling - the QSY wipe
			_chkQsyWipe.Checked = _settings.GetBool("hamlib_settings", "qsy_wipe_enabled", false);
			_chkSpotMode.Checked = _settings.SpotSetsMode;
			_cmbSpotData.SelectedIndex = _settings.SpotDataAsPkt ? 0 : 1;
			_chkAfskTone.Checked = _settings.AfskToneOffset;
			_cmbRttySpot.SelectedIndex = _settings.RttySpotIsMark == false ? 0 : 1;
			string wipeSpeed = _settings.Get("hamlib_settings", "qsy_wipe_speed", "Medium");
			_cmbQsySpeed.SelectedItem = wipeSpeed;
			// An unknown speed leaves no selection and falls back to Medium; the poll interval
			// below falls back to 100 the same way.
			if (_cmbQsySpeed.SelectedIndex < 0) _cmbQsySpeed.SelectedItem = "Medium";

			// Polling interval
			string poll = _settings.HamlibPollInterval.ToString();
			_cmbPollInterval.SelectedItem = poll;
			if (_cmbPollInterval.SelectedIndex < 0) _cmbPollInterval.SelectedItem = "100";

			// Transverter
			_cmbTrvMode.SelectedIndex = TrvModeIndex(_settings.TrvMode);
			_cmbTrvIf.SelectedItem = _settings.TrvIfBand;
			if (_cmbTrvIf.SelectedIndex < 0) _cmbTrvIf.SelectedIndex = 0;
			_txtTrvOffset.Text = Transverter.FormatOffsetMhz(_settings.TrvOffsetHz);
			_txtTrvStart.Text = FormatIfStart(_settings.TrvIfStartHz);
			UpdateTransverterLine();

			// rigctld sharing
			_chkRigctldEnabled.Checked = _settings.RigctldServerEnabled;
			_txtRigctldPort.Text = _settings.RigctldServerPort.ToString();
			_chkRigctldTrace.Checked = _settings.RigctldTraceEnabled;

			// UDP
			_chkUdpStatusEnabled.Checked = _settings.UdpStatusEnabled;
			_lvUdpDest.Items.Clear();
			foreach (AppSettings.UdpDestination d in _settings.GetUdpDestinationList())
				AddDestRow(d);
			_cmbUdpStatusInterval.SelectedItem = _settings.UdpStatusInterval.ToString();
			if (_cmbUdpStatusInterval.SelectedIndex < 0) _cmbUdpStatusInterval.SelectedIndex = 0;
			_txtUdpPort.Text = _settings.Get("UDP_ADIF_Settings", "udp_adif_port", "2333");

			// WSJT-X following in Tuner Assist.
			_chkWsjtxFollow.Checked = _settings.WsjtxFollow;
			_chkWsjtxLogQrz.Checked = _settings.WsjtxLogQrz;
			// The second box is enabled only while following is checked.
			_chkWsjtxLogQrz.Enabled = _chkWsjtxFollow.Checked;
			FillWsjtxInstances(_settings.WsjtxInstances, _settings.WsjtxFollowPort);

			// Backups
			_txtBackupFolder.Text = _settings.BackupFolder;
			_chkBackupClean.Checked = _settings.BackupAutoClean;
			// Assigning a number outside Minimum and Maximum to a NumericUpDown's Value throws, so
			// saved counts are clamped first; e.g. 500 in a box whose maximum is 365 shows 365.
			_numBackupDays.Value = Math.Clamp(_settings.BackupKeepDays,
				(int) _numBackupDays.Minimum, (int) _numBackupDays.Maximum);
			_numBackupFloor.Value = Math.Clamp(_settings.BackupKeepPerLogbook,
				(int) _numBackupFloor.Minimum, (int) _numBackupFloor.Maximum);
			_numBackupDays.Enabled = _numBackupFloor.Enabled = _chkBackupClean.Checked;

			// General
			_chkExitNoConfirm.Checked = _settings.GetBool("General", "exit_without_confirm", false);
			_chkRefsAuto.Checked = _settings.RefListsAuto;
			_chkShowSplash.Checked = _settings.ShowSplash;
			// A saved theme missing from ThemeChoices makes FindIndex return -1, which Max lifts
			// to the first choice.
			_cboTheme.SelectedIndex = Math.Max(0,
				Array.FindIndex(ThemeChoices, c => c.Key == _settings.Theme));
			_chkCheckUpdates.Checked = _settings.CheckUpdates;
			_chkAutoStartDxCluster.Checked = _settings.AutoStartDxCluster;
			_chkAutoStartLogbook.Checked = _settings.AutoStartLogbook;
			_chkAutoStartKeyMaster.Checked = _settings.AutoStartKeyMaster;
			// Auto-queue QSOs and the sources to queue from.
			_chkAutoQueue.Checked = _settings.AutoQueue;
			_chkAutoQueueManual.Checked = _settings.AutoQueueManual;
			_chkAutoQueueCw.Checked = _settings.AutoQueueCw;
			_chkAutoQueueUdp.Checked = _settings.AutoQueueUdp;
			_chkAutoQueueAdif.Checked = _settings.AutoQueueAdif;
			_chkAutoQueueContests.Checked = _settings.AutoQueueContests;
			UpdateQslHandlingEnabled();

			// QRZ Lookup
			_chkUseQrz.Checked = _settings.UseQrzLookup;
			_txtQrzUser.Text = _settings.QrzUsername;
			_txtQrzPass.Text = _settings.QrzPassword;
			// The login fields and their related controls are enabled only when lookups are turned
			// on.
			_txtQrzUser.Enabled = _chkUseQrz.Checked;
			_txtQrzPass.Enabled = _chkUseQrz.Checked;
			_btnShowPw.Enabled = _chkUseQrz.Checked;
			_chkQrzFillStation.Checked = _settings.QrzFillStation;
			_chkQrzFillStation.Enabled = _chkUseQrz.Checked;

			// ClubLog / eQSL
			FillNetServers();

			// TQSL / LoTW
			_txtTqslPath.Text = _settings.TqslPath;
			_txtLotwUser.Text = _settings.LotwUsername;
			_txtLotwPass.Text = _settings.LotwPassword;
		}

		/// <summary>
		/// Matches the connection controls to the selected model. The LAN checkbox shows only where
		/// IsIcomModel or IsScuModel is true. Its caption, tooltip, control sets, panel height and
		/// default port are redone only when the model family changes, tracked by _lanWasScu. The
		/// panel from RigPanelForModel is then the only one of the three left visible, and the tab
		/// is laid out again.
		/// </summary>
		private void UpdateRigControlMode()
		{
			bool scu = IsScuModel();
			_chkRigLan.Visible = IsIcomModel() || scu;
			if (_lanWasScu != scu)
			{
				_lanWasScu = scu;
				_chkRigLan.Text = scu ? "Network (SCU-LAN10)" : "Network (Icom LAN)";
				_tips.Tip(_chkRigLan, scu
					? "Reach the radio through a Yaesu SCU-LAN10 instead of the COM port - "
						+ "FTDX10 (tested), FTDX101D/MP, FT-710. Host, control port (50000 from the factory), "
						+ "and a user set in the SCU-LAN10 Setting Tool. The unit lets ONE program in, so close "
						+ "Yaesu's remote software. CAT, the scope and the radio's audio."
					: "Reach the radio over its own network server instead of the COM port - "
						+ "IC-7610, IC-9700, IC-705, IC-905, IC-7760, IC-7300MK2, IC-R8600. On the radio: "
						+ "Network Control on, and a network user with a password (MENU > SET > Network). "
						+ "The radio lets ONE program in, so close RS-BA1 and wfview. WSJT-X keeps working "
						+ "through ShackAssistant's rigctld server.");
				foreach (Control c in _lanIcomOnly) c.Visible = !scu;
				foreach (Control c in _lanScuOnly) c.Visible = scu;
				// The SCU layout ends just below _cboScuSend; the other family uses the remembered
				// full height.
				_pnlRigLan.Height = scu ? _cboScuSend.Bottom + u(8) : _lanFullHeight;
				LayoutLanFirstRow(scu);
				// Only the two stock port values are swapped, so a port the user typed survives a
				// change of family: 50001 becomes 50000 when switching to SCU, and the reverse
				// when switching back.
				string port = _txtLanPort.Text.Trim();
				if (scu && port == "50001") _txtLanPort.Text = "50000";
				else if (!scu && port == "50000") _txtLanPort.Text = "50001";
			}
			// A null panel hides all three.
			Panel panel = RigPanelForModel();
			_pnlRigSerial.Visible = panel == _pnlRigSerial;
			_pnlRigNetwork.Visible = panel == _pnlRigNetwork;
			_pnlRigLan.Visible = panel == _pnlRigLan;

			// Laying out behind a hidden page may happen at minimum size, where
			// the group clips what it contains. Redo it from the remembered size.
			LayoutRigTab(_grpRigConn.Width);
			// The page above the pictures grows and shrinks with every rig and
			// COM setting; the frames are re-measured rather than the boxes.
			if (IsHandleCreated && _designHeight > 0)
			{
				StretchFrames();
				SnapHeightToPages();
				FillColumnsFirst();
			}
		}

		/// <summary>The panel holding the radio's connection settings for this model,
		/// or null for models with no settings to make.</summary>
		private Panel RigPanelForModel()
		{
			// No selection, or an item that is not a RigEntry, gives model 0, which falls through
			// to the family test below.
			int model = (_cmbRigModel.SelectedItem as RigEntry)?.Model ?? 0;
			// Model 1 is "None" (no rig connection); model 2 is Net rigctl.
			if (model == 1) return null;
			if (model == 2) return _pnlRigNetwork;
			// LAN-capable models use the LAN panel only while its checkbox is ticked; every other
			// model uses the serial panel.
			return IsIcomModel() || IsScuModel()
				? (_chkRigLan.Checked ? _pnlRigLan : _pnlRigSerial)
				: _pnlRigSerial;
		}

		private bool IsIcomModel()
		{
			// The prefix test includes the trailing space and ignores case; with no selection the
			// chain is null and ?? yields false.
			return (_cmbRigModel.SelectedItem as RigEntry)?.Name
				.StartsWith("Icom ", StringComparison.OrdinalIgnoreCase) ?? false;
		}

		/// <summary>The Speaker and Microphone lists are the radio's own when it
		/// has one, and the Pi speaker and microphone when it does not - the
		/// "Icom LAN" name doing the job either way.</summary>
		private void FollowLanAudioName()
		{
			// FollowRig is told the family first so that ListName already reflects it when the
			// entries are renamed.
			Helpers.IcomLan.IcomLanAudio.FollowRig(IsScuModel());
			RenameLanEntries(this, Helpers.IcomLan.IcomLanAudio.ListName);
		}

		/// <summary>Renames a list's own entries, keeping which one is chosen -
		/// only the name on the entry changes, not what the name means.</summary>
		private static void RenameLanEntries(Control root, string name)
		{
			// Recurses into every child, so combos nested in group boxes and panels are reached
			// too.
			foreach (Control child in root.Controls)
			{
				if (child is ComboBox combo)
				{
					for (int i = 0; i < combo.Items.Count; i++)
					{
						string text = combo.Items[i] as string;
						// Entries that are not strings, already carry the new name, or are not LAN
						// names by IsLanName are left alone.
						if (text == null || text == name
							|| !Helpers.IcomLan.IcomLanAudio.IsLanName(text)) continue;
						bool wasChosen = combo.SelectedIndex == i;
						combo.Items[i] = name;
						// The chosen index is noted before the entry is replaced and set again
						// after it, so the same entry stays chosen.
						if (wasChosen) combo.SelectedIndex = i;
					}
				}
				RenameLanEntries(child, name);
			}
		}

		/// <summary>
		/// Uses the saved RigModel rather than the combo, so naming changed while browsing models
		/// goes back when the form closes; a model not found passes a null name to ScuModels.Is.
		/// </summary>
		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			// The LAN audio naming goes back to the rig saved in the settings.
			Helpers.IcomLan.IcomLanAudio.FollowRig(ScuModels.Is(HamlibNative.RigModels
				.FirstOrDefault(r => r.Model == _settings.RigModel)?.Name));
			base.OnFormClosed(e);
		}

		private bool IsScuModel()
		{
			return ScuModels.Is((_cmbRigModel.SelectedItem as RigEntry)?.Name);
		}

		/// <summary>
		/// True only when the model can use LAN and the box is ticked; a ticked box left over from
		/// another model does not count.
		/// </summary>
		private bool LanChosen => (IsIcomModel() || IsScuModel()) && _chkRigLan.Checked;

		/// <summary>Checks whichever button under these headings holds val; a
		/// heading with nothing saved falls back to the first.</summary>
		private static void SelectRadio(string val,
			params (string value, RadioButton button)[] pairs)
		{
			// The comparison is exact and case-sensitive: a saved stop-bits "2" checks
			// _radStopTwo, while an unknown or empty value checks the first button, which is the
			// Default one in every call here.
			foreach (var (value, button) in pairs)
				if (value == val) { button.Checked = true; return; }
			if (pairs.Length > 0) pairs[0].button.Checked = true;
		}

		private void RefreshPresetCombo()
		{
			_cmbPreset.Items.Clear();
			foreach (string name in _settings.GetPresetNames())
				_cmbPreset.Items.Add(name);
			string last = _settings.LastPreset;
			// The last preset is selected only if it still exists; otherwise the combo is left
			// with no selection.
			if (!string.IsNullOrEmpty(last) && _cmbPreset.Items.Contains(last))
				_cmbPreset.SelectedItem = last;
		}

		/// <summary>The answering site gives its IP after the hostname ("host — 203.0.113.4");
		/// only the hostname belongs in what is stored.</summary>
		private static string StripPort(string text)
		{
			// Null becomes empty. The cut is at the first space followed by an em dash, so "name —
			// x" gives "name", and dash > 0 keeps a string that starts with that pair whole.
			string s = (text ?? "").Trim();
			int dash = s.IndexOf(" —", StringComparison.Ordinal);
			return dash > 0 ? s.Substring(0, dash).Trim() : s;
		}

		private static void SelectByName(ComboBox combo, string name)
		{
			// An empty combo is left untouched, because index 0 would be out of range.
			if (combo.Items.Count == 0) return;
			// An empty or unlisted name selects the first item.
			int i = string.IsNullOrEmpty(name) ? -1 : combo.Items.IndexOf(name);
			combo.SelectedIndex = i >= 0 ? i : 0;
		}

		/// <summary>
		/// Uses the same matching as the COM port lookup in FillValues, but a blank saved value
		/// returns at once and changes nothing.
		/// </summary>
		private static void SelectPort(ComboBox combo, string saved)
		{
			if (string.IsNullOrWhiteSpace(saved)) return;
			for (int i = 0; i < combo.Items.Count; i++)
			{
				string item = combo.Items[i]?.ToString() ?? "";
				if (item.Equals(saved, StringComparison.OrdinalIgnoreCase) ||
					item.StartsWith(saved + " ", StringComparison.OrdinalIgnoreCase))
				{
					combo.SelectedIndex = i; return;
				}
			}
			// Port was not in the list (e.g. auto-detect or missing hardware), so inject it.
			combo.Items.Insert(0, saved);
			combo.Text = saved;
		}
	}
}
