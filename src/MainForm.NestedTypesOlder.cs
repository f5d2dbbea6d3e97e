using Microsoft.VisualBasic;
using ShackAssistant.Services;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Adif;
using ShackAssistant.Helpers.CatBus;
using ShackAssistant.Helpers.CatCommand;
using ShackAssistant.Helpers.DxCluster;
using ShackAssistant.Helpers.Fldigi;
using ShackAssistant.Helpers.HamDb;
using ShackAssistant.Helpers.Hamlib;
using ShackAssistant.Helpers.Hamqth;
using ShackAssistant.Helpers.IcomLan;
using ShackAssistant.Helpers.LoTW;
using ShackAssistant.Helpers.Lookup;
using ShackAssistant.Helpers.Updates;
using ShackAssistant.Helpers.Callsigns;
using ShackAssistant.Helpers.MacroContest;
using ShackAssistant.Helpers.Scope;
using ShackAssistant.Helpers.Net;
using ShackAssistant.Helpers.Net.Discovery;
using ShackAssistant.Helpers.Qrz;
using ShackAssistant.Helpers.Scope.Registers;
using ShackAssistant.Helpers.TCI;
using ShackAssistant.Helpers.WsjtxUdp;
using ShackAssistant.Helpers.Sounds;
using ShackAssistant.Helpers.Web;
using ShackAssistant.Models;
using ShackAssistant.Storage;
using ShackAssistant.TabControlX;
using ShackAssistant.TabControlX.Themes;
using MySqlConnector;
using Newtonsoft.Json.Linq;

namespace ShackAssistant;

public partial class MainForm : Form
{
    /// <summary>One contest-field box plus its label, key and sizing.</summary>
    private readonly partial record struct ContestCell;

    /// <summary>Derived state worth computing once — a log scan or a settings walk — and
    /// handing around as one immutable value, instead of when each consumer runs.</summary>
    private sealed record Shared(List<QsoRecord> Records, List<Tomb> Gone,
        Dictionary<string, string> Station, ContestProfile Contest, string LogbookId,
        Dictionary<string, long> Have);
    #region Auto-log toast

    // Non-focusable, topmost WinForms toast.
    private sealed class ToastForm : Form
    {
        /// <summary>
        /// Returning true lets Show display the toast without pulling focus from whatever window
        /// the user is typing in.
        /// </summary>
        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams
        {
            // The flags are OR'd onto the base style so the bits WinForms already sets are kept.
            get { var cp = base.CreateParams; cp.ExStyle |= 0x08000008; return cp; } // WS_EX_NOACTIVATE | WS_EX_TOPMOST
        }
    }

    #endregion

    /// <summary>Ends a freeze of the form when disposed.</summary>
    private sealed class Thaw : IDisposable
    {
        private MainForm? _form;

        public Thaw(MainForm form)
        {
            _form = form;
        }

        public void Dispose()
        {
            _form?.EndFreeze();
            // Clearing the reference makes any later Dispose a no-op, so each Thaw ends the freeze
            // at most once even if disposed twice.
            _form = null;
        }
    }

    internal sealed record ScopeBand(string Label, long Low, long High, long Default);
}
