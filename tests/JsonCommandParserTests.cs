/*
 * Check how JsonCommandParser turns one JSON line into a Command or one of its subtypes. On
 * failure it returns null and writes an error to standard output instead of throwing.
 */
using QUARAREL.Device.Communication.Commands;
using QUARAREL.Device.Communication.DeviceBridge;
using Xunit;

public class JsonCommandParserTests
{
    /// <summary>
    /// The parser reports errors by printing, so Console.Out is swapped for a StringWriter during
    /// the call. It is restored in finally even if parsing throws, which keeps later output intact.
    /// </summary>
    private static (Command, string) Parse(string json)
    {
        var output = new StringWriter();
        var original = Console.Out;
        Console.SetOut(output);
        try
        {
            return (JsonCommandParser.ParseJsonCommand(json), output.ToString());
        }
        finally
        {
            Console.SetOut(original);
        }
    }

    [Fact]
    public void CommandsWithArgumentsGetTheirConcreteType()
    {
        // Data arrives as base64 text and lands as bytes, while ReceiptNumber is still read onto
        // the subtype.
        var (send, _) = Parse("{\"CommandName\":\"SendBlock\",\"ReceiptNumber\":4,\"DeviceID\":\"A1\",\"Data\":\"/4A=\"}");
        var sendBlock = Assert.IsType<SendBlockCommand>(send);
        Assert.Equal(4, sendBlock.ReceiptNumber);
        Assert.Equal(new byte[] { 0xFF, 0x80 }, sendBlock.Data);

        // No ReceiptNumber is given here and parsing still succeeds; version takes no arguments
        // and only its name is checked.
        var (level, _) = Parse("{\"CommandName\":\"set_log_level\",\"Level\":4}");
        Assert.Equal(4, Assert.IsType<SetLogLevelCommand>(level).Level);
        var (version, _) = Parse("{\"CommandName\":\"version\",\"ReceiptNumber\":2}");
        Assert.Equal("version", version.CommandName);
    }

    [Fact]
    public void MalformedAndUnknownCommandsAnswerWithTheirError()
    {
        var (malformed, malformedOut) = Parse("{\"CommandName\":");
        Assert.Null(malformed);
        Assert.Contains("\"ErrorCode\":1", malformedOut);
        Assert.Contains("Malformed Command", malformedOut);

        foreach (var empty in new[] { "", "null" })
        {
            var (none, noneOut) = Parse(empty);
            Assert.Null(none);
            Assert.Contains("\"ErrorCode\":1", noneOut);
        }

        // Well-formed JSON with a text Timeout counts as malformed, code 1, not as unknown, code
        // 2.
        var (badArgs, badArgsOut) = Parse("{\"CommandName\":\"readblock\",\"Timeout\":\"soon\"}");
        Assert.Null(badArgs);
        Assert.Contains("\"ErrorCode\":1", badArgsOut);

        // Only a name the parser does not know gives code 2, with that name in the message.
        var (unknown, unknownOut) = Parse("{\"CommandName\":\"fly\"}");
        Assert.Null(unknown);
        Assert.Contains("\"ErrorCode\":2", unknownOut);
        Assert.Contains("Unknown command: fly", unknownOut);
    }
}
