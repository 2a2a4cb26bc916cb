using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using RenmeTor.CadTransfer;
using Xunit;
using AddIn = RenmeTor.CadTransfer.AutoCAD.CadTransferExtension;
#if ZWCAD
using CadApplication = ZwSoft.ZwCAD.ApplicationServices.Core.Application;
#else
using CadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
#endif

// The add-in loaded by the example CAD host, as a user runs it; the Rhino side publishes and claims through the
// protocol core's own calls. Transfers live in a temporary folder (the core's RootOverride).
public sealed class CadTransferTests : IDisposable
{
#if ZWCAD
    private const string Cad = "zwcad", Rhino = "rhino-zwcad";
#else
    private const string Cad = "cad", Rhino = "rhino";
#endif
    private const string RhinoInstance = "0123456789abcdef0123456789abcdef";
    private readonly string folder = Path.Combine(Path.GetTempPath(), "cad-transfer-" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter output = new StringWriter();
    private readonly TextWriter console = Console.Out;

    static CadTransferTests() { CadHost.Load(typeof(AddIn).Assembly.Location); }

    public CadTransferTests()
    {
        Directory.CreateDirectory(folder);
        CadTransferProtocol.RootOverride = Path.Combine(folder, "transfers");
        Console.SetOut(output);
    }

    public void Dispose()
    {
        Console.SetOut(console);
        foreach (var document in CadApplication.DocumentManager) document.CloseAndDiscard();
        CadTransferProtocol.RootOverride = null;
        Directory.Delete(folder, true);
    }

    private string Drawing(string name, string units, params string[] lines)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, DrawingText(units, lines));
        return path;
    }

    // A drawing in the CAD stand-in's file format: fields split by spaces, "|" for the space between points.
    private static string DrawingText(string units, params string[] lines) =>
        "CAD-STANDIN-DRAWING\t1\nINSUNITS\t" + units + "\n" + string.Join("\n", lines.Select(l => l.Replace(' ', '\t').Replace('|', ' '))) + "\n";

    private string Saved()
    {
        var path = Path.Combine(folder, "saved.dwg");
        CadHost.Run("save " + path);
        return File.ReadAllText(path);
    }

    private static string Publish(string unit, int count, int targetProcess, params string[] lines)
    {
        var directory = CadTransferProtocol.Begin(Rhino, out var id, out var staging);
        File.WriteAllText(staging, DrawingText(unit, lines));
        CadTransferProtocol.PublishToProcess(directory, id, Rhino, staging, unit, count, targetProcess);
        return id;
    }

    private static Tuple<string, bool, string> Receipt(string source, string id) => CadTransferProtocol.GetReceipts(source).Single(r => r.Item1 == id);

    private static void Idle() { Thread.Sleep(600); CadApplication.RaiseIdle(); }

    // A target process with no live heartbeat: the transfer is held for the manual command.
    private const int NoSuchProcess = 999999;
    private static readonly string[] Target = { "LTYPE DASHED", "LAYER Wall color=1 ltype=DASHED", "LAYER Glass color=5", "BLOCK Door", "ENTITY 30 CIRCLE 0 0,0,0" };
    private static readonly string[] Incoming = { "LTYPE DASHED", "LAYER Wall color=1 ltype=DASHED", "LAYER Glass color=4", "BLOCK Door", "ENTITY 30 LINE 0 0,0,0|1,0,0",
        "BLOCK *Model_Space", "ENTITY 20 LINE Wall 0,0,0|1,0,0", "ENTITY 21 LWPOLYLINE Glass 0,0,0|0,2,0", "ENTITY 22 INSERT 0 3,3,0 block=Door", "ENTITY 23 DIMENSION 0 0,0,0|1,0,0" };

    [Fact]
    public void SendExportsTheSelectionWithCustomEntitiesExplodedForRhino()
    {
        CadHost.Run("open " + Drawing("plan.dwg", "Millimeters", "LAYER Wall", "ENTITY 20 LINE Wall 0,0,0|100,0,0", "ENTITY 21 TCH_WALL Wall 0,0,0|0,100,0|100,100,0"));
        CadHost.Run("rsSendToRhino all");

        Assert.True(CadTransferProtocol.TryClaim(RhinoInstance, Cad, "", out var directory, out var manifest));
        Assert.Equal(Tuple.Create("Millimeters", 2), Tuple.Create(manifest.SourceUnit, manifest.ObjectCount));
        var payload = File.ReadAllText(CadTransferProtocol.Validate(directory, manifest));
        Assert.Contains("LINE\tWall\t0,0,0 0,100,0", payload);
        Assert.Contains("LINE\tWall\t0,100,0 100,100,0", payload);
        Assert.DoesNotContain("TCH_WALL", payload);
        Assert.Contains("TCH_WALL", Saved());
        Assert.Contains("已发送 2 个对象到 Rhino。传输编号：" + manifest.Id, output.ToString());
    }

    [Fact]
    public void SendExplodesTwoCustomEntitiesOfTheSameSpace()
    {
        CadHost.Run("open " + Drawing("plan.dwg", "Millimeters", "ENTITY 21 TCH_WALL 0 0,0,0|0,100,0", "ENTITY 22 TCH_WALL 0 0,0,0|100,0,0"));
        CadHost.Run("rsSendToRhino all");

        Assert.True(CadTransferProtocol.TryClaim(RhinoInstance, Cad, "", out var directory, out var manifest));
        var payload = File.ReadAllText(CadTransferProtocol.Validate(directory, manifest));
        Assert.Contains("LINE\t0\t0,0,0 0,100,0", payload);
        Assert.Contains("LINE\t0\t0,0,0 100,0,0", payload);
    }

    [Fact]
    public void ReceiveImportsAHeldTransferScaledWithLayersMergedOrRenamedAndMarksTheDrawing()
    {
        CadHost.Run("open " + Drawing("target.dwg", "Millimeters", Target));
        var id = Publish("Meters", 4, NoSuchProcess, Incoming);
        CadHost.Run("rsCadReceivePending");

        var drawing = Saved();
        Assert.Contains("LINE\tWall\t0,0,0 1000,0,0", drawing);
        Assert.Contains("LAYER\tGlass_Rhino\tcolor=4", drawing);
        Assert.Contains("LWPOLYLINE\tGlass_Rhino\t0,0,0 0,2000,0", drawing);
        Assert.Contains("INSERT\t0\t3000,3000,0\tblock=Door_Rhino\tscale=1000", drawing);
        Assert.Contains("DIMENSION\t0\t0,0,0 1000,0,0\tdimscale=1000", drawing);
        Assert.DoesNotContain("$Wall", drawing);
        Assert.DoesNotContain("Wall_Rhino", drawing);
        Assert.Contains("XRECORD\tRenmeTorCadTransfer/" + id, drawing);
        Assert.Equal(Tuple.Create(id, true, "已接收 4 个对象。"), Receipt(Rhino, id));
    }

    [Fact]
    public void IdlePassBeatsReportsReceiptsOnceAndReceivesTransfersAddressedToThisDrawing()
    {
        var path = Drawing("plan.dwg", "Millimeters", "ENTITY 20 LINE 0 0,0,0|1,0,0");
        CadHost.Run("open " + path);
        Idle();
        var heartbeat = CadTransferProtocol.FindReceiver(Cad);
        Assert.Equal(Process.GetCurrentProcess().Id, heartbeat.ProcessId);
        Assert.EndsWith("|" + Path.GetFullPath(path), heartbeat.Document);

        var id = Publish("Millimeters", 1, 0, "ENTITY 20 CIRCLE 0 5,5,0");
        Idle();
        Assert.Contains("CIRCLE\t0\t5,5,0", Saved());
        Assert.Equal(Tuple.Create(id, true, "已接收 1 个对象。"), Receipt(Rhino, id));

        CadHost.Run("rsSendToRhino all");
        Assert.True(CadTransferProtocol.TryClaim(RhinoInstance, Cad, "", out var directory, out var manifest));
        CadTransferProtocol.Finish(directory, RhinoInstance, "已导入 Rhino。", true);
        Idle();
        Idle();
        Assert.Single(output.ToString().Split(new[] { "Rhino 传输 " + manifest.Id + "：成功，已导入 Rhino。" }, StringSplitOptions.None).Skip(1));
    }

    [Fact]
    public void ClaimsGoToOneReceiverHeldTransfersWaitForTheManualCommandAndOwnSendsAreNotTakenBack()
    {
        Publish("Meters", 1, 0, "ENTITY 20 POINT 0 0,0,0");
        Assert.True(CadTransferProtocol.TryClaim(RhinoInstance, Rhino, "", out _, out _));
        Assert.False(CadTransferProtocol.TryClaim(Guid.NewGuid().ToString("N"), Rhino, "", out _, out _));

        CadHost.Run("open " + Drawing("plan.dwg", "Millimeters", "ENTITY 20 LINE 0 0,0,0|1,0,0"));
        CadHost.Run("rsSendToRhino all");
        Publish("Meters", 1, NoSuchProcess, "ENTITY 20 POINT 0 1,1,0");
        Idle();
        Assert.DoesNotContain("POINT", Saved());
        CadHost.Run("rsCadReceivePending");
        Assert.Contains("POINT\t0\t1000,1000,0", Saved());
        CadHost.Run("rsCadReceivePending");
        Assert.Contains("没有待接收的 Rhino 批次。", output.ToString());
        Assert.True(CadTransferProtocol.TryClaim(RhinoInstance, Cad, "", out _, out _));
    }

    [Fact]
    public void ExpiredOrAlteredTransfersAreRefusedAndReportedAsFailed()
    {
        CadHost.Run("open " + Drawing("plan.dwg", "Millimeters"));
        var expired = Publish("Meters", 1, NoSuchProcess, "ENTITY 20 POINT 0 0,0,0");
        var manifestPath = Path.Combine(CadTransferProtocol.Root, expired, "manifest.json");
        var created = DateTime.UtcNow.AddHours(-25) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.WriteAllText(manifestPath, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(manifestPath), @"Date\(\d+", "Date(" + (long)created.TotalMilliseconds));
        CadHost.Run("rsCadReceivePending");
        var altered = Publish("Meters", 1, NoSuchProcess, "ENTITY 20 POINT 0 0,0,0");
        File.AppendAllText(Path.Combine(CadTransferProtocol.Root, altered, "payload.dwg"), "ENTITY\t21\tPOINT\t0\t9,9,0\n");
        CadHost.Run("rsCadReceivePending");

        Assert.Equal(Tuple.Create(expired, false, "传输清单无效或已过期。"), Receipt(Rhino, expired));
        Assert.Equal(Tuple.Create(altered, false, "DWG 文件不完整或校验失败。"), Receipt(Rhino, altered));
        Assert.DoesNotContain("POINT", Saved());
    }

    [Fact]
    public void CleanupFailsUnclaimedTransfersOlderThanADayAndLeavesYoungerOnes()
    {
        var old = Publish("Meters", 1, NoSuchProcess, "ENTITY 20 POINT 0 0,0,0");
        var young = Publish("Meters", 1, NoSuchProcess, "ENTITY 20 POINT 0 0,0,0");
        var oldDirectory = Path.Combine(CadTransferProtocol.Root, old);
        Directory.SetCreationTimeUtc(oldDirectory, DateTime.UtcNow.AddHours(-25));
        Directory.SetLastWriteTimeUtc(oldDirectory, DateTime.UtcNow.AddHours(-25));
        CadTransferProtocol.CleanupExpired();

        Assert.Equal(Tuple.Create(old, false, "传输超过 24 小时，未被接收。"), Receipt(Rhino, old));
        Assert.False(File.Exists(Path.Combine(oldDirectory, "payload.dwg")));
        Assert.DoesNotContain(CadTransferProtocol.GetReceipts(Rhino), r => r.Item1 == young);
        Assert.True(CadTransferProtocol.TryClaim(RhinoInstance, Rhino, "", out var directory, out _, true));
        Assert.EndsWith(young, directory);
    }

    [Fact]
    public void UndefinedUnitsAreTakenFromTheOtherDrawingsOrAskedAndAnUnsupportedUnitStopsTheSend()
    {
        CadHost.Run("open " + Drawing("metres.dwg", "Meters"));
        CadHost.Run("open " + Drawing("inherit.dwg", "Undefined", "ENTITY 20 POINT 0 0,0,0"));
        CadHost.Run("rsSendToRhino all");
        CadHost.Run("close");
        CadHost.Run("close");
        CadHost.Run("open " + Drawing("asked.dwg", "Undefined", "ENTITY 20 POINT 0 0,0,0"));
        CadHost.Run("rsSendToRhino all 0 -4 4");
        Assert.Contains("INSUNITS\tMillimeters", Saved());
        CadHost.Run("close");
        CadHost.Run("open " + Drawing("unsupported.dwg", "Undefined", "ENTITY 20 POINT 0 0,0,0"));
        CadHost.Run("rsSendToRhino all 8");

        Assert.True(CadTransferProtocol.TryClaim(RhinoInstance, Cad, "", out _, out var first));
        Assert.True(CadTransferProtocol.TryClaim(RhinoInstance, Cad, "", out _, out var second));
        Assert.False(CadTransferProtocol.TryClaim(RhinoInstance, Cad, "", out _, out _));
        Assert.Equal(new[] { "Meters", "Millimeters" }, new[] { first.SourceUnit, second.SourceUnit }.OrderBy(u => u));
        Assert.Contains("两端不支持或未设置单位：Microinches", output.ToString());
    }

    [Fact]
    public void ABatchAlreadyMarkedInTheDrawingIsNotImportedTwice()
    {
        CadHost.Run("open " + Drawing("plan.dwg", "Millimeters"));
        var id = Publish("Millimeters", 1, NoSuchProcess, "ENTITY 20 POINT 0 0,0,0");
        CadHost.Run("rsCadReceivePending");
        var directory = Path.Combine(CadTransferProtocol.Root, id);
        File.Delete(Path.Combine(directory, "claimed"));
        File.Delete(Path.Combine(directory, "done"));
        File.WriteAllText(Path.Combine(directory, "request"), "1");
        CadHost.Run("rsCadReceivePending");

        Assert.Equal(Tuple.Create(id, true, "该批次已在当前图纸接收，未重复导入。"), Receipt(Rhino, id));
        Assert.Single(Saved().Split('\n').Where(l => l.Contains("\tPOINT\t")));
    }

    [Fact]
    public void ACustomEntityThatCannotBeExplodedStopsTheSendAndLeavesNoTransfer()
    {
        CadHost.Run("open " + Drawing("plan.dwg", "Millimeters", "ENTITY 20 LINE 0 0,0,0|1,0,0", "ENTITY 21 TCH_OPENING 0 |"));
        CadHost.Run("rsSendToRhino all");

        Assert.Contains("天正/自定义对象无法在传输副本中转换为标准 CAD 几何（TCH_OPENING）", output.ToString());
        Assert.Empty(Directory.GetDirectories(CadTransferProtocol.Root));
    }
}
