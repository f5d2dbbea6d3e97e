// The online jobs whose classes are not in the build yet: compiled once ClubLogService and
// HrdLogService (AppVersion, issue 15), DecodeAlertForm (AwardContext) and RefLists/RefList are in;
// delete this file's Compile Remove line in ShackAssistant.Tests.csproj.
using System.Net;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;

namespace ShackAssistant.Tests;

public class OnlinePendingTests
{
    [Fact]
    public async Task OneQsoUploadsToClubLogAndHrdLog()
    {
        using var web = OnlineTests.Web();
        string adif = AdifHelper.ExportSingle(OnlineTests.Qso(), "G4TST");
        Assert.Equal(200, (await ClubLogService.UploadQsoAsync(adif, "me@example.org", "app-pw", "G4TST")).code);
        var (result, _) = await HrdLogService.UploadQsoAsync(adif, "G4TST", "CODE");
        Assert.Equal(HrdLogService.Result.Added, result);
        Assert.Equal(new[] { "clublog.org", "robot.hrdlog.net" }, web.Uploads.Select(u => u.Host));
    }

    [Fact]
    public void DecodeAlertFlagsANewDxccAndNotAWorkedOne()
    {
        var log = new List<Models.QsoRecord> { OnlineTests.Qso("DL1ABC") };
        string data = Path.Combine(AppContext.BaseDirectory, "data");
        var dxcc = new DxccHelper(CtyParser.Parse(Path.Combine(data, "cty.dat")), Path.Combine(data, "prefix_to_dxcc.json"));
        using var form = new DecodeAlertForm(new AppSettings(), dxcc, () => log,
            () => new HashSet<string> { "G4TST" }, () => "IO91", (_, _) => { }, (_, _) => false, _ => false, _ => true);
        form.OnStatus(new WsjtxStatus("G4TST", "", "", false, "", 14_074_000, "FT8", "WSJT-X", "IO91"));
        var from = new IPEndPoint(IPAddress.Loopback, 2237);
        var ja = form.OnDecode(new WsjtxDecode("WSJT-X", true, 0, -10, 0.1, 1200, "~", "CQ JA1XYZ PM95", false, false), from)!;
        Assert.Contains(ja.Matched, r => r.Id == "NEWDXCC");
        var dl = form.OnDecode(new WsjtxDecode("WSJT-X", true, 0, -10, 0.1, 1300, "~", "CQ DL2XYZ JO62", false, false), from)!;
        Assert.DoesNotContain(dl.Matched, r => r.Id == "NEWDXCC");
    }

    [Fact]
    public async Task ReferenceListDownloads()
    {
        using var web = OnlineTests.Web();
        RefLists.Folder = Path.Combine(Path.GetTempPath(), "online-refs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(RefLists.Folder);
        var csv = "\"reference\",\"name\",\"active\",\"entityId\",\"locationDesc\",\"latitude\",\"longitude\",\"grid\"\n"
            + string.Concat(Enumerable.Range(1, 120).Select(i => $"\"DE-{i:0000}\",\"Park {i}\",\"1\",\"230\",\"DE-BY\",\"48.1\",\"11.5\",\"JN58\"\n"));
        web.Files["pota.app/all_parks_ext.csv"] = System.Text.Encoding.UTF8.GetBytes(csv);
        await RefLists.UpdateAsync(RefProgram.Pota);
        Assert.Equal(120, RefLists.Get(RefProgram.Pota)!.Count);
    }
}
