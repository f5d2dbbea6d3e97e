/*
 * Round-trips QSO records through AdifHelper. Export writes ADIF text under a station call, and
 * Import reads it back. The tests check that ordinary fields and the POTA, SOTA and eQSL fields
 * survive, and that a record with both TIME_ON and TIME_OFF keeps its start time.
 */
using ShackAssistant.Helpers;
using ShackAssistant.Models;

namespace ShackAssistant.Tests;

public class AdifTests
{
    [Fact]
    public void ExportThenImportKeepsTwoQsos()
    {
        var qsos = new List<QsoRecord>
        {
            new() { Date = "2026-12-01", Time = "12:34", Callsign = "DL1ABC", Band = "20m", Mode = "SSB", Frequency = "14.250", Sent = "59", Received = "57", Locator = "JO62QM", PotaRef = "DA-0123", MySotaRef = "G/LD-001", EqslReceived = "Y" },
            new() { Date = "2026-12-02", Time = "08:05", Callsign = "JA1XYZ", Band = "40m", Mode = "CW", Frequency = "7.012", Sent = "599", Received = "579" },
        };
        string adif = AdifHelper.Export(qsos, "G4TST");
        var back = AdifHelper.Import(adif);

        Assert.Equal(2, back.Count);
        Assert.Equal("DL1ABC", back[0].Callsign);
        Assert.Equal("JO62QM", back[0].Locator);
        Assert.Equal("57", back[0].Received);
        // The three extra fields are packed into one tuple, so a single assert covers them all.
        Assert.Equal(("DA-0123", "G/LD-001", "Y"), (back[0].PotaRef, back[0].MySotaRef, back[0].EqslReceived));
        Assert.Equal("CW", back[1].Mode);
        Assert.Equal("7.012", back[1].Frequency);
    }

    [Fact]
    public void ImportKeepsTheStartTimeWhenAnEndTimeIsGiven()
    {
        var back = AdifHelper.Import("<CALL:6>DL1ABC <QSO_DATE:8>20261201 <TIME_ON:4>1234 <TIME_OFF:4>1250 <BAND:3>20m <MODE:2>CW <EOR>");
        // TIME_ON 1234 comes back as 12:34:00, so imported times carry seconds even though the
        // exported records were given as hh:mm.
        Assert.Equal("12:34:00", Assert.Single(back).Time);
    }
}
