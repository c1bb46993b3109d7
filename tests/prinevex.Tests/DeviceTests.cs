/*
 * Tests for device-side behaviour of the till: moving the data folder from its old name to the new
 * one, telling scanner input from typing and checking EAN digits, and decoding weight frames from
 * a scale. The data-folder tests give PosDataDir a throwaway root, either through the
 * PRINEVEX_POS_APPDATA variable plus ResetForTests or by passing the root to Resolve, and read
 * LastResult to see which branch ran. The scale tests build frames with Frame and check parsed
 * fields and the error for each malformed shape.
 */
using System.Text;
using prinevex.Pos.Core.Auth;
using prinevex.Pos.Core.Data;
using prinevex.Pos.Core.Hardware;

namespace prinevex.Tests;

public class DeviceTests
{
    static string Base() => Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void DataDir_MovesOldDataOnce_LeavesMarker()
    {
        var root = Base();
        var old = Directory.CreateDirectory(Path.Combine(root, PosDataDir.OldName)).FullName;
        File.WriteAllText(Path.Combine(old, "catalog.db"), "db");
        Directory.CreateDirectory(Path.Combine(old, "logs"));
        File.WriteAllText(Path.Combine(old, "logs", "a.log"), "log");

        // PosDataDir takes its root from this variable and caches the resolved path; ResetForTests
        // drops the cache so the next Path access resolves against this root.
        Environment.SetEnvironmentVariable("PRINEVEX_POS_APPDATA", root);
        PosDataDir.ResetForTests();
        try
        {
            // The first access to Path performs the move: the new-named folder is returned with
            // files and subfolders copied in, and the old folder gets a marker file.
            var dir = PosDataDir.Path;
            Assert.Equal(Path.Combine(root, PosDataDir.NewName), dir);
            Assert.Equal("db", File.ReadAllText(Path.Combine(dir, "catalog.db")));
            Assert.Equal("log", File.ReadAllText(Path.Combine(dir, "logs", "a.log")));
            Assert.True(File.Exists(Path.Combine(old, PosDataDir.MarkerName)));
            Assert.Equal(Path.Combine(dir, "session.json"), FileTokenStore.DefaultPath());

            // данные уже в новой папке — повторно не копируются
            File.WriteAllText(Path.Combine(old, "catalog.db"), "changed");
            Assert.Equal(dir, PosDataDir.Resolve(root));
            Assert.Equal("db", File.ReadAllText(Path.Combine(dir, "catalog.db")));
            Assert.Equal("новая папка уже с данными", PosDataDir.LastResult);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PRINEVEX_POS_APPDATA", null);
            PosDataDir.ResetForTests();
        }
    }

    [Fact]
    public void DataDir_MergesIntoExistingFolder_AndFallsBackWhenCopyFails()
    {
        var root = Base();
        var old = Directory.CreateDirectory(Path.Combine(root, PosDataDir.OldName)).FullName;
        File.WriteAllText(Path.Combine(old, "session.json"), "old");
        File.WriteAllText(Path.Combine(old, "settings.ini"), "old");
        // The new folder already exists, so the move merges: session.json, missing there, is
        // copied from the old folder, while its own settings.ini keeps the value new.
        var fresh = Directory.CreateDirectory(Path.Combine(root, PosDataDir.NewName)).FullName;
        File.WriteAllText(Path.Combine(fresh, "settings.ini"), "new");
        Assert.Equal(fresh, PosDataDir.Resolve(root));
        Assert.Equal("old", File.ReadAllText(Path.Combine(fresh, "session.json")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(fresh, "settings.ini")));
        Assert.False(Directory.Exists(fresh + ".migrating"));

        var root2 = Base();
        var old2 = Directory.CreateDirectory(Path.Combine(root2, PosDataDir.OldName)).FullName;
        File.WriteAllText(Path.Combine(old2, "catalog.db"), "db");
        // A plain file sits on the .migrating staging path, so the copy cannot start; Resolve
        // falls back to the old folder and LastResult reports the failure.
        File.WriteAllText(Path.Combine(root2, PosDataDir.NewName + ".migrating"), "not a folder");
        Assert.Equal(old2, PosDataDir.Resolve(root2));
        Assert.StartsWith("перенос не удался", PosDataDir.LastResult);

        // слияние сорвалось на середине — скопированные файлы данных не выдают новую папку за перенесённую
        var root3 = Base();
        var old3 = Directory.CreateDirectory(Path.Combine(root3, PosDataDir.OldName)).FullName;
        File.WriteAllText(Path.Combine(old3, "catalog.db"), "db");
        Directory.CreateDirectory(Path.Combine(old3, "logs"));
        File.WriteAllText(Path.Combine(old3, "logs", "a.log"), "log");
        // Inside the new folder logs is a file, so copying the old logs folder fails partway; both
        // Resolve calls must still return the old folder rather than the half-filled new one.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root3, PosDataDir.NewName)).FullName, "logs"), "file");
        Assert.Equal(old3, PosDataDir.Resolve(root3));
        Assert.Equal(old3, PosDataDir.Resolve(root3));
        var empty = Base();
        Assert.True(Directory.Exists(PosDataDir.Resolve(empty)));
        Assert.Equal("старых данных нет", PosDataDir.LastResult);
    }

    [Fact]
    public void BarcodeInput_EanCheckAndScannerOrKeyboard()
    {
        // With EAN-13 weights 1,3,1,3… the first twelve digits sum to 89, so the check digit must
        // be 1; ending in 2, having twelve digits or containing a letter must fail.
        Assert.True(BarcodeScan.IsValidEan("4006381333931"));
        Assert.True(BarcodeScan.IsValidEan("96385074"));
        Assert.False(BarcodeScan.IsValidEan("4006381333932"));
        Assert.False(BarcodeScan.IsValidEan("400638133393"));
        Assert.False(BarcodeScan.IsValidEan("40063813339a1"));

        // Thirteen timestamps 10 ms apart give twelve intervals averaging 10.0 ms, classed as a
        // scanner; 200 ms gaps read as manual typing, and one character has no interval, so it is
        // Unknown.
        var scan = BarcodeScan.Analyze("4006381333931", [0, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100, 110, 120]);
        Assert.Equal((true, true, 10.0, BarcodeScan.InputKind.Scanner), (scan.IsEan, scan.EanValid, scan.AvgIntervalMs, scan.Kind));
        Assert.Equal(BarcodeScan.InputKind.Manual, BarcodeScan.Analyze("123", [0, 200, 400]).Kind);
        Assert.Equal(BarcodeScan.InputKind.Unknown, BarcodeScan.Analyze("1", [0]).Kind);
        Assert.Equal(BarcodeScan.InputKind.Empty, BarcodeScan.Analyze("", [0, 1]).Kind);
        Assert.Equal("похоже на ручной набор", BarcodeScan.KindRu(BarcodeScan.InputKind.Manual));
        Assert.Equal("не определено", BarcodeScan.KindRu(BarcodeScan.InputKind.Unknown));
    }

    /// <summary>
    /// A stray 0xFF precedes SOH, so every parse test also checks that noise before the frame is
    /// skipped; eot: false leaves off the trailing EOT.
    /// </summary>
    static byte[] Frame(string text, bool eot = true) =>
        [0xFF, MassaK.SOH, MassaK.STX, .. Encoding.ASCII.GetBytes(text), MassaK.ETX, .. eot ? new[] { MassaK.EOT } : []];

    [Fact]
    public void Scale_ParsesFrames()
    {
        // The test expects the last payload byte as Control, the leading S as Flag, and RawHex
        // covering the whole buffer including the stray byte and EOT.
        var r = MassaK.ParseFrame(Frame("S 1.235kg"), out var error)!.Value;
        Assert.Null(error);
        Assert.Equal((1.235m, 'S', "kg", (byte)'g'), (r.Kg, r.Flag, r.Unit, r.Control));
        Assert.Equal("FF 01 02 53 20 31 2E 32 33 35 6B 67 03 04", r.RawHex);
        Assert.Equal(-12.5m, MassaK.ParseWeight("-0012,50кг", out var unit));
        Assert.Equal(1.25m, MassaK.ParseWeight("1250 g", out unit));
        Assert.Equal("g", unit);
        Assert.Equal((1.25m, (byte)'7'), MassaK.ParseFrame(Frame("+0001.25" + "7"), out _) is { } c ? (c.Kg, c.Control) : default);
        Assert.Null(MassaK.ParseWeight("ERR", out _));
    }

    [Fact]
    public void Scale_FrameErrors()
    {
        // A byte other than EOT after ETX only produces a warning and the weight is still
        // returned, unlike the truncated frames below, which give null.
        Assert.Equal(0.5m, MassaK.ParseFrame([.. Frame("0.500", eot: false), 0x00], out var warn)!.Value.Kg);
        Assert.StartsWith("после ETX не EOT", warn);
        Assert.Null(MassaK.ParseFrame("1.0"u8, out var e1));
        Assert.StartsWith("нет SOH", e1);
        Assert.Null(MassaK.ParseFrame([MassaK.SOH, (byte)'1'], out var e2));
        Assert.StartsWith("нет STX", e2);
        Assert.Null(MassaK.ParseFrame([MassaK.SOH, MassaK.STX, (byte)'1'], out var e3));
        Assert.StartsWith("нет ETX", e3);
        Assert.Null(MassaK.ParseFrame([MassaK.SOH, MassaK.STX, MassaK.ETX], out var e4));
        Assert.StartsWith("пустой payload", e4);
        Assert.Null(MassaK.ParseFrame(Frame("ERR" + "0"), out var e5));
        Assert.Equal("не распознан вес в «ERR»", e5);
    }
}
