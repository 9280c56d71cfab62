/*
 * Start the built console program as a child process through ProgramRun and check its output in
 * both input modes. Human mode takes space-separated commands and prints text. The --json mode
 * takes one JSON command per line and answers with receipt-numbered payloads and named events.
 * Each run gets a fresh temporary folder, since the program writes and reads its catalog files in
 * its working directory.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using QUARAREL.Device.Communication.Windows10;
using Xunit;

public class ProgramTests
{
    [Fact]
    public void HelpAndUnknownArgumentsPrintTheUsageAndExit()
    {
        // An unknown flag is handled like help: the usage line comes first and the console banner
        // never appears.
        foreach (var arg in new[] { "--help", "-h", "--bogus" })
        {
            using var run = new ProgramRun(ProgramRun.NewFolder(), arg);
            // Quit fails the test if the program has not ended within ten seconds.
            var output = run.Quit();
            Assert.StartsWith("BriroZa [-h|--help] [-j|--json]", output);
            Assert.DoesNotContain("Tordefen Device Console", output);
        }
    }

    [Fact]
    public void HumanModeWritesTheCatalogAndLaterUsesTheOneCatalogLocationNames()
    {
        var folder = ProgramRun.NewFolder();
        // The first run in an empty folder writes the default catalog, with text equal to
        // Resources.GetDefaultCatalogJson.
        using (var first = new ProgramRun(folder))
            first.Quit();
        var written = Path.Combine(folder, "bluetooth-operation-catalog.json");
        Assert.Equal(Resources.GetDefaultCatalogJson(), File.ReadAllText(written));

        // Another catalog whose discovery knows only the PCHMP service.
        var catalog = JObject.Parse(File.ReadAllText(written));
        catalog["discovery"]!["services"] = new JArray("9313B260-84D8-45D1-8CCB-BBB3B185AA28");
        catalog["discovery"]!["device_broadcast_names"] = new JArray();
        var other = Path.Combine(folder, "other.json");
        File.WriteAllText(other, catalog.ToString());
        // The catalog-location file points the next run at the other catalog; the path is followed
        // by a newline, and the run still finds the file.
        File.WriteAllText(Path.Combine(folder, "catalog-location"), other + Environment.NewLine);

        using var run = new ProgramRun(folder);
        run.Send("scan 2");
        // With discovery cut to one service and no broadcast names, Dive Unit Four is reported and
        // Dive Unit One is not.
        var output = run.WaitFor("Scan finished");
        Assert.Contains("\"Name\":\"Dive Unit Four\"", output);
        Assert.DoesNotContain("Dive Unit One", output);
        run.Quit();
    }

    [Fact]
    public void BothModesEndAtTheEndOfTheirInput()
    {
        // Each case pairs a mode's arguments with its version command and the answer expected.
        foreach (var (args, version, answer) in new[]
                 {
                     (new string[0], "version", "API Version 3"),
                     (new[] { "--json" }, "{\"CommandName\":\"version\",\"ReceiptNumber\":1}", "{\"ReceiptNumber\":1,\"Payload\":3}"),
                 })
        {
            using var run = new ProgramRun(ProgramRun.NewFolder(), args);
            run.Send(version);
            // Passing null closes standard input instead of sending a quit line, so the program
            // must end at the end of its input with exit code 0.
            Assert.Contains(answer, run.Quit(null));
            Assert.Equal(0, run.ExitCode);
        }
    }

    [Fact]
    public void HumanModeAnswersVersionHelpUnpairAndUnknownCommands()
    {
        using var run = new ProgramRun(ProgramRun.NewFolder());
        run.Send("version");
        // help connect prints the connect usage; the two unpair lines yield the unpair usage text
        // and the not-supported message.
        run.Send("help connect");
        run.Send("unpair A1B2C3D4E501");
        run.Send("unpair A1B2C3D4E501 2");
        run.Send("fly");
        run.Send("exit");
        var output = run.Quit();

        Assert.Contains("API Version 3", output);
        Assert.Contains("connect deviceID connectionType", output);
        Assert.Contains("unpair deviceID connectionType", output);
        Assert.Contains("Pairing commands not supported atm", output);
        Assert.Contains("Command not recognized.", output);
    }

    [Fact]
    public void JsonModeAnswersWithReceiptsAndRaisesEvents()
    {
        using var run = new ProgramRun(ProgramRun.NewFolder(), "--json");
        run.Send("{\"CommandName\":\"version\",\"ReceiptNumber\":1}");
        // set_log_level must be known in JSON mode; the later check is that it is not answered as
        // unknown.
        run.Send("{\"CommandName\":\"set_log_level\",\"ReceiptNumber\":2,\"Level\":4}");
        run.Send("{\"CommandName\":\"scan\",\"ReceiptNumber\":3,\"ConnectionKind\":2}");
        // Each WaitFor holds back the next command until the step before has printed: scan must
        // finish before connect, and connect must answer before a block is sent.
        run.WaitFor("scanfinished");
        run.Send("{\"CommandName\":\"connect\",\"ReceiptNumber\":4,\"DeviceID\":\"A1B2C3D4E501\",\"ConnectionKind\":2}");
        run.WaitFor("\"ReceiptNumber\":4");
        // The block's receipt answers with Success, and blockready is awaited as a separate event
        // naming the device.
        run.Send("{\"CommandName\":\"sendblock\",\"ReceiptNumber\":8,\"DeviceID\":\"A1B2C3D4E501\",\"Data\":\"/4AEACKAEMA=\"}");
        run.WaitFor("blockready");
        run.Send("{\"CommandName\":\"disconnect\",\"ReceiptNumber\":5,\"DeviceID\":\"A1B2C3D4E501\"}");
        run.WaitFor("devicedisconnected");
        // After the disconnect, the devices command answers with an empty array.
        run.Send("{\"CommandName\":\"devices\",\"ReceiptNumber\":6}");
        run.Send("{\"CommandName\":\"fly\",\"ReceiptNumber\":7}");
        // A truncated line is answered as malformed and reading goes on, so the quit command after
        // it still ends the run.
        run.Send("{\"CommandName\":");
        var output = run.Quit("{\"CommandName\":\"quit\"}");

        Assert.Contains("{\"ReceiptNumber\":1,\"Payload\":3}", output);
        Assert.DoesNotContain("Unknown command: set_log_level", output);
        Assert.Contains("{\"EventName\":\"devicediscovered\",\"Payload\":{\"Id\":\"A1B2C3D4E501\"", output);
        Assert.DoesNotContain("Heart Rate Strap", output);
        Assert.Contains("{\"ReceiptNumber\":4,\"Payload\":{\"DeviceId\":\"A1B2C3D4E501\",\"ConnectionKind\":2,\"ConnectionProtocol\":1,\"Success\":true", output);
        Assert.Contains("{\"ReceiptNumber\":8,\"Payload\":{\"Success\":true", output);
        Assert.Contains("{\"EventName\":\"blockready\",\"Payload\":\"A1B2C3D4E501\"}", output);
        Assert.Contains("{\"EventName\":\"devicedisconnected\",\"Payload\":\"A1B2C3D4E501\"}", output);
        Assert.Contains("{\"ReceiptNumber\":6,\"Payload\":[]}", output);
        Assert.Contains("{\"ErrorCode\":2,\"ErrorMessage\":\"Unknown command: fly\"}", output);
        Assert.Contains("Malformed Command", output);
    }
}
