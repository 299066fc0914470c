using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using GpsPhotoTagger;
using Xunit;

public class AppTests
{
    private static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
    private const string Trip = "{'id':'t1','name':'N','points':[{'time':'2026-05-01T02:00:00Z','lat':25.1,'lon':121.5},{'time':'2026-05-01T03:00:00Z','lat':25.2,'lon':121.7}]}";
    private const string Backup = "{'trips':[" + Trip + ",{'id':'t2','name':'S','points':[]}]}";
    /// <summary>
    /// Under xUnit each test runs on a new instance, so each test gets a fresh folder named by a
    /// new GUID.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName;

    private string Run(string program, string arguments)
    {
        using (Process process = Process.Start(new ProcessStartInfo(program, arguments.Replace("~", dir)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            string error = process.StandardError.ReadToEnd();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Stdout comes before stderr, and the whole is trimmed, so a silent success reads "0:
            // ".
            return process.ExitCode + ": " + (output + error).Trim();
        }
    }

    private string App(string arguments)
    {
        return Run("mono", AppDir + "GpsPhotoTagger.exe " + arguments);
    }

    private void Write(string path, string text)
    {
        File.WriteAllText(path.Replace("~", dir), text.Replace('\'', '"'));
    }

    private void WriteSecret(string path, string api)
    {
        // The endpoints are built from the api prefix, so "x/" gives auth_uri "x/auth" and
        // token_uri "x/token", as the self-check test expects.
        Write(path, "{'installed':{'client_id':'c','client_secret':'s','auth_uri':'" + api + "auth','token_uri':'" + api + "token'}}");
    }

    [Fact]
    public void ConvertWritesTheAskedTripAndNamesAnUnknownOne()
    {
        Write("~/backup.json", Backup);
        // Trip t1 has two points, so the summary is id, name and point count: "t1,N,2".
        Assert.Equal("0: t1,N,2", App("--convert -BackupPath ~/backup.json -TripId t1 -OutputPath ~/trip.json"));
        Assert.Contains("\"lon\": 121.7", File.ReadAllText(dir + "/trip.json"));
        Assert.Equal("1: Trip not found in the session backup: t9", App("--convert -BackupPath ~/backup.json -TripId t9 -OutputPath ~/x"));
    }

    [Fact]
    public void ApplyUpdateWaitsThenPutsNewInPlaceOfTargetAndStartsIt()
    {
        Write("~/new", "#!/bin/sh\ntouch $0.started");
        Write("~/target", "old");
        Run("chmod", "+x ~/new ~/target");
        // Passing this process's id makes the app wait for it, so it must have exited by the time
        // the app returns.
        using (Process running = Process.Start("sleep", "2"))
        {
            Assert.Equal("0: ", App("--apply-update ~/new ~/target " + running.Id));
            Assert.True(running.HasExited);
        }
        Assert.False(File.Exists(dir + "/new"));
        // The new script touches "$0.started", and it runs as target. So target.started shows that
        // target was replaced and started. The wait allows up to 10 s because the start is not
        // awaited.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(dir + "/target.started"), 10000));
    }

    [Fact]
    public void HostRefusesUnknownModesArgumentsAndUrlsAndParsesBrowserCommands()
    {
        Assert.Equal("1: Unknown internal mode.", App("--bogus"));
        Assert.Equal("1: Unknown application argument: -Folder", App("--convert -Folder x"));
        Assert.Equal("Unknown embedded application mode.", EmbeddedScriptBridge.Run("ui", new string[0]).Error);
        Assert.Throws<ArgumentException>(() => BrowserLauncher.Open("file:///etc/hosts"));
        // A quoted path followed by "%1" and an unquoted one both give C:\w.exe, and an empty
        // command gives an empty string.
        Assert.Equal(new[] { "C:\\w.exe", "C:\\w.exe", "" }, new[] { "\"C:\\w.exe\" \"%1\"", "C:\\w.exe %1", "" }.Select(BrowserLauncher.ParseExecutable));
    }

    [Fact]
    public void HelperInterpolatesPhotoTimesOnTheTrackAndWritesReportAndGps()
    {
        // Only IMG_1 gets a DateTimeOriginal. Its time, 02:15 UTC, lies a quarter of the way
        // between the points at 02:00 and 03:00: 25.1+0.25·0.1=25.125 and 121.5+0.25·0.2=121.55.
        // IMG_2 has no time, so its coordinates are empty.
        new Bitmap(8, 8).Save(dir + "/IMG_1.jpg", System.Drawing.Imaging.ImageFormat.Jpeg);
        File.Copy(dir + "/IMG_1.jpg", dir + "/IMG_2.jpg");
        Run("exiftool", "-overwrite_original -DateTimeOriginal=\"2026:05:01 02:15:00\" ~/IMG_1.jpg");
        Write("~/trip.json", Trip);
        Assert.Equal("0: IMG_1.jpg,25.125000,121.550000\nIMG_2.jpg,,", App("--helper -Folder ~ -TripPackage ~/trip.json -PhotoTimezone UTC"));
        // In Asia/Taipei (UTC+8), 10:30:30 becomes 02:30:30 UTC, and the 30-second offset takes it
        // to 02:30:00. That is halfway along the track: 25.15, 121.6. IMG_2 works out to 03:59:30,
        // after the last point, so it gets no position. The GPX lists its points newest first, yet
        // the result is the same.
        Write("~/photo-times.csv", "IMG_1.jpg,2026-05-01 10:30:30\nIMG_2.jpg,2026-05-01 12:00:00");
        Write("~/t.gpx", "<gpx xmlns='http://www.topografix.com/GPX/1/1'><trk><trkseg><trkpt lat='25.2' lon='121.7'><time>2026-05-01T03:00:00Z</time></trkpt><trkpt lat='25.1' lon='121.5'><time>2026-05-01T02:00:00Z</time></trkpt></trkseg></trk></gpx>");
        Assert.Equal("0: IMG_1.jpg,25.150000,121.600000\nIMG_2.jpg,,", App("--helper -Folder ~ -Gpx ~/t.gpx -PhotoTimezone Asia/Taipei " +
            "-CameraTimeOffsetSeconds 30 -UsePhotoTimeFixture -WriteReport -WriteGpsExif -GeneratedAtUnix 1777600000"));
        // The header time comes from -GeneratedAtUnix, and the report lists the corrected UTC time
        // of each photo.
        Assert.Equal("# generated 2026-05-01T01:46:40Z\nfile,photo_time_utc,latitude,longitude\nIMG_1.jpg,2026-05-01T02:30:00Z,25.150000,121.600000\n" +
            "IMG_2.jpg,2026-05-01T03:59:30Z,,", File.ReadAllText(dir + "/gps-report.csv").Trim());
        // With -f, exiftool prints "-" for a missing tag, which shows that no GPS was written to
        // IMG_2.
        Assert.Equal("0: 25.15 121.6\n-", Run("exiftool", "-q -f -n -p $GPSPosition ~/IMG_1.jpg ~/IMG_2.jpg"));
        Assert.Equal("1: Photo folder not found: " + dir + "/no", App("--helper -Folder ~/no -Gpx ~/t.gpx"));
    }

    [Fact]
    public void CloudSignsInDownloadsTheBackupAndListsItsTrips()
    {
        // The stubs folder is five levels above the test output folder.
        string stubs = Path.GetFullPath(AppDir + "../../../../../stubs");
        using (Process server = Process.Start(new ProcessStartInfo("pwsh", stubs + "/GoogleStandIn.ps1 " + dir) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            string api = server.StandardOutput.ReadLine();
            WriteSecret("~/secret.json", api);
            Write("~/new", Backup);
            Environment.SetEnvironmentVariable("GPS_PHOTO_TAGGER_DRIVE_API", api);
            Environment.SetEnvironmentVariable("PATH", stubs + "/bin:" + Environment.GetEnvironmentVariable("PATH"));
            string result = App("--cloud -GoogleClientSecret ~/secret.json -SessionBackupPath ~/saved.json");
            // The server is killed before any assertion, so a failing check does not leave it
            // running.
            server.Kill();
            // Each trip line gives id, name, first point time and point count. t2 has no points,
            // so its time is empty and its count is 0.
            Assert.Equal("0: t1,N,2026-05-01T02:00:00Z,2\nt2,S,,0", result);
        }
        // The backup saved by the app must match the text written to ~/new.
        Assert.Equal(Backup.Replace('\'', '"'), File.ReadAllText(dir + "/saved.json"));
        Assert.Equal("1: Google client secret missing or incomplete: " + dir + "/no", App("--cloud -SelfCheck -Language en -GoogleClientSecret ~/no"));
    }

    [Fact]
    public void UiSelfCheckFindsExifToolAndTheClientSecretBesideTheExe()
    {
        // With no client secret beside the exe, the self-check fails. Once one is written, it
        // passes and reports the endpoints taken from it.
        File.Delete(AppDir + "client_secret.json");
        Assert.StartsWith("1: ", App("-SelfCheck"));
        WriteSecret(AppDir + "client_secret.json", "x/");
        Assert.Matches("^0: ExifTool: [0-9.]+\nGoogle: client_id=c; auth_uri=x/auth; token_uri=x/token; drive_api=\\S+$", App("-SelfCheck"));
    }
}
