namespace ShackAssistant.Helpers.Net;

/// <summary>
/// One answer to "who is running the station from here", held by every machine the same way.
///
/// The machine chosen as master is the one whose radio spots arrive on and whose knobs are moved.
/// A choice is ranked by its sequence number; two different choices under the same number are a
/// clash, which leaves no master until one is chosen again.
/// </summary>
public sealed class ClusterMaster
{
    /// <summary>Marks <see cref="By"/> when two different masters were claimed under the same sequence.</summary>
    public const string ClashPrefix = "clash:";

    /// <summary>Who this machine is. Pairs with the sequence to rank a choice.</summary>
    public string Me { get; }
    private bool _saidGone;
    /// <summary>Whose radio spots arrive on and whose knobs are moved, or empty while there is no master.</summary>
    public string Master { get; private set; } = "";
    /// <summary>Who made that choice. Who made it is how a tie between two petitions is broken.</summary>
    public string By { get; private set; } = "";
    /// <summary>Incremented on every change.</summary>
    public long Seq { get; private set; }
    public bool IAmMaster => Master.Length > 0 && Eq(Master, Me);

    /// <summary>Reported the instant something changes, for the machine the operator is sitting in front of.</summary>
    public event Action<string, bool>? Note;
    /// <summary>Reported whenever the answer changes, on top of <see cref="Note"/>.</summary>
    public event Action? Changed;

    public ClusterMaster(string me) => Me = me;

    /// <summary>Re-establishes a remembered master without announcing it on the link.
    /// Keeping the petition sequence stops this machine's first real choice from losing
    /// to a stale claim.</summary>
    public void Restore(long seq)
    {
        // A remembered sequence that does not beat the current one is ignored, so a newer choice
        // heard first stands.
        if (seq <= 0 || seq <= Seq)
            return;
        Master = Me;
        Seq = seq;
        By = Me;
        Note?.Invoke("This machine is the cluster master again (remembered from the last session).", false);
        Changed?.Invoke();
    }

    /// <summary>Make <paramref name="machine"/> the cluster master - this machine, another one, or nobody
    /// (null or an empty name), under the next sequence number.</summary>
    public (string Master, long Seq, string By) Choose(string machine)
    {
        // Seq + 1 outranks the current choice. A null machine means no master.
        Adopt(machine ?? "", Seq + 1, Me);
        return (Master, Seq, By);
    }

    /// <summary>Another machine's petition, answered the same way every time.</summary>
    public void Heard(string master, long seq, string by = "")
    {
        // Older petitions are dropped. An equal sequence is settled below.
        if (seq <= 0 || seq < Seq)
            return;
        master ??= "";
        // A higher sequence is taken whole, including who chose it.
        if (seq > Seq)
        {
            Adopt(master, seq, by ?? "");
            return;
        }
        // The same petition, heard on two machines at once: keep the lower name of who made it,
        // so every machine converges on the same answer.
        if (Eq(master, Master))
        {
            by ??= "";
            if (string.CompareOrdinal(by, By) < 0)
            {
                By = by;
                Changed?.Invoke();
            }
            return;
        }
        // Two different masters under one sequence are a clash. Empty names are dropped, and the
        // rest are sorted so every machine builds the same By text.
        var names = new[] { Master, master }.Where(n => n.Length > 0)
                                            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
        // The clash takes seq + 1 so it outranks both claims. If both claimed 7, the clash is 8
        // and the next Choose is 9.
        Adopt("", seq + 1, ClashPrefix + string.Join(",", names));
    }

    /// <summary>
    /// Call this every time a machine arrives or is named, with every name that is meant to be
    /// talking right now: that is the only way to notice the master has <i>gone</i>, and saying
    /// it happened - once - beats leaving the operator to work out why the radio stopped moving.
    /// </summary>
    public void Present(IEnumerable<string> machines)
    {
        // With no master, or with this machine as master, there is no one to miss.
        if (Master.Length == 0 || IAmMaster)
        {
            _saidGone = false;
            return;
        }
        bool here = machines.Any(m => Eq(m, Master));
        if (!here && !_saidGone)
        {
            _saidGone = true;
            Note?.Invoke($"{Master}, the cluster master, is gone - there is no cluster until it is back or another master is chosen in Network Stations.", true);
        }
        else if (here && _saidGone)
        {
            _saidGone = false;
            Note?.Invoke($"{Master}, the cluster master, is back.", false);
        }
    }

    private void Adopt(string master, long seq, string by)
    {
        Master = master;
        Seq = seq;
        By = by;
        // Resetting the flag means a new master's absence is reported afresh.
        _saidGone = false;
        // A clash is loud: the operator has to choose again.
        Note?.Invoke(Say(), By.StartsWith(ClashPrefix, StringComparison.Ordinal));
        Changed?.Invoke();
    }

    private string Say()
    {
        if (By.StartsWith(ClashPrefix, StringComparison.Ordinal))
        {
            string[] two = By[ClashPrefix.Length..].Split(',', StringSplitOptions.RemoveEmptyEntries);
            // When a clash side was empty, fewer than two names remain, so the wording turns
            // generic.
            string tail = two.Length == 2
                ? $"{two[0]} and {two[1]} were both"
                : "Two machines were";
            return $"{tail} cluster master - neither is now. Choose one in Network Stations.";
        }
        string who = By.Length == 0 ? "" : Eq(By, Me) ? " (chosen here)" : $" (chosen on {By})";
        if (Master.Length == 0)
            return $"There is no cluster master any more{who}.";
        if (IAmMaster)
            return $"This machine is now the cluster master{who}.";
        return $"{Master} is now the cluster master{who}.";
    }

    private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
