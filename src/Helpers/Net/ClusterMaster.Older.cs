using System;
using System.Collections.Generic;
using System.Linq;

namespace ShackAssistant.Helpers.Net;

/// <summary>
/// Which machine is the cluster master, as this machine believes.
///
/// Seq orders the states: a newer one replaces the current one, an older one is refused, and an
/// equal one is reconciled (see Heard).
/// </summary>
public sealed class ClusterMaster
{
  public const string ClashPrefix = "clash:";

  /// <summary>
  /// Stops the "master gone" message from repeating on every Present call while the master is away.
  /// </summary>
  private bool _saidGone;

  /// Fires once per change: (message to log, whether it needs attention).
  public event Action<string, bool> Note;

  /// Fires after Master, Seq or By have been changed.
  public event Action Changed;

  public string Me { get; }
  public string Master { get; private set; } = "";
  public long Seq { get; private set; }
  public string By { get; private set; } = "";

  /// <summary>
  /// Names are compared without regard to case, and an empty Master means there is no master.
  /// </summary>
  public bool IAmMaster => Master.Length > 0 && Eq(Master, Me);

  public ClusterMaster(string me)
  {
    Me = me;
  }

  /// <summary>Put back the state remembered from the last session, in which this machine was the
  /// master, unless a state with the same or a newer Seq is already held.</summary>
  public void Restore(long seq)
  {
    // A remembered Seq at or below the current one would overwrite a state as new or newer, so it
    // is ignored.
    if (seq <= 0 || seq <= Seq)
    {
      return;
    }
    Master = Me;
    Seq = seq;
    By = Me;
    Note?.Invoke("This machine is the cluster master again (remembered from the last session).", false);
    Changed?.Invoke();
  }

  /// <summary>
  /// Choose a master on this machine (an empty or null name means none), as a new state with the
  /// next Seq.
  /// </summary>
  /// <returns>This machine's state afterwards.</returns>
  public (string Master, long Seq, string By) Choose(string machine)
  {
    // Seq plus one makes this state win over every state already heard, so other machines adopt
    // it.
    Adopt(machine ?? "", Seq + 1, Me);
    return (Master, Seq, By);
  }

  /// <summary>
  /// A state heard from the network.  A newer Seq is adopted and an older one dropped.  With an equal
  /// Seq and the same master, the ordinally lowest chooser is kept so every machine ends up alike;
  /// with an equal Seq and a different master, there is a clash and neither is master any more.
  /// </summary>
  public void Heard(string master, long seq, string by = "")
  {
    if (seq <= 0 || seq < Seq)
    {
      return;
    }
    master ??= "";

    if (seq > Seq)
    {
      Adopt(master, seq, by ?? "");
      return;
    }

    // For the same master and same Seq, taking the lowest chooser makes every machine settle on
    // the same By whatever order the messages arrive in.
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

    // Sorted so every machine that sees the same clash writes the same names in By.
    string[] names = new[] { Master, master }
      .Where(n => n.Length > 0)
      .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
      .ToArray();
    // Seq goes one higher so the "no master" result replaces both clashing states on other
    // machines too.
    Adopt("", seq + 1, ClashPrefix + string.Join(",", names));
  }

  /// <summary>
  /// The machines present now.  When this machine is not the master, says once when the master has
  /// gone and once when it is back.
  /// </summary>
  public void Present(IEnumerable<string> machines)
  {
    if (Master.Length == 0 || IAmMaster)
    {
      _saidGone = false;
      return;
    }

    // Also returns here while this machine is master or there is no master, so the next absence is
    // reported afresh.
    bool here = machines.Any(m => Eq(m, Master));

    if (!here && !_saidGone)
    {
      _saidGone = true;
      Note?.Invoke(Master + ", the cluster master, is gone - there is no cluster until it is back or another master is chosen in Network Stations.", true);
    }
    else if (here && _saidGone)
    {
      _saidGone = false;
      Note?.Invoke(Master + ", the cluster master, is back.", false);
    }
  }

  private void Adopt(string master, long seq, string by)
  {
    Master = master;
    Seq = seq;
    By = by;
    _saidGone = false;
    // The attention flag is raised only for clashes.
    Note?.Invoke(Say(), By.StartsWith(ClashPrefix, StringComparison.Ordinal));
    Changed?.Invoke();
  }

  private string Say()
  {
    if (By.StartsWith(ClashPrefix, StringComparison.Ordinal))
    {
      // The names come from By as written in Heard; a name containing a comma breaks the split, so
      // the wording falls back to "Two machines".
      string[] two = By[ClashPrefix.Length..].Split(',', StringSplitOptions.RemoveEmptyEntries);
      return (two.Length == 2 ? two[0] + " and " + two[1] + " were both" : "Two machines were") + " cluster master - neither is now. Choose one in Network Stations.";
    }

    string chosen = By.Length == 0 ? "" : Eq(By, Me) ? " (chosen here)" : " (chosen on " + By + ")";

    if (Master.Length == 0)
    {
      return "There is no cluster master any more" + chosen + ".";
    }

    if (IAmMaster)
    {
      return "This machine is now the cluster master" + chosen + ".";
    }

    return Master + " is now the cluster master" + chosen + ".";
  }

  private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
