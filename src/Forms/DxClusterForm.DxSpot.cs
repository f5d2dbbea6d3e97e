using System;

namespace ShackAssistant.Forms;

// One DX cluster spot destructured from the aggregate line:
//   DX de <spotter>:   <freq kHz>  <dx call>   <comment>   <HHMM>Z
internal sealed record DxSpot(
    string Time,      // HHMMZ, e.g. "0627Z"
    double Freq,      // kHz
    string Dx,        // call that was spotted
    string Country,   // DX Country
    string DxContinent,
    string SpotterContinent,
    string Spotter,   // call that posted the spot (relayed from the cluster node)
    string Comment,
    DateTime Dt)      // sort key derived from the spot time
{
    /// <summary>One of our own band-map marks (<see cref="Helpers.BandMapMarks"/>), not a cluster spot.</summary>
    public bool Mark { get; init; }
}

// One cluster endpoint.
internal sealed record ClusterEntry(string Host, int Port)
{
    public string DisplayName => Host + ":" + Port;
}
