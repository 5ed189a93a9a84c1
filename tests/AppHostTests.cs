using System.Text.Json;
using Bridge.Kit;

namespace Bridge.Mobile.Tests;

[Collection("serial")]
public sealed class AppHostTests
{
    [Fact]
    public void AnswersTheWindowOverStandardInputAndOutput()
    {
        var input = string.Join('\n',
            """{"jsonrpc":"2.0","id":1,"method":"mobile.status"}""",
            "not json",
            """{"jsonrpc":"2.0","method":"mobile.answer","params":{"seq":5}}""",
            """{"jsonrpc":"2.0","id":"two","method":"mobile.nope","params":{}}""");
        var output = new StringWriter();
        var (stdin, stdout) = (Console.In, Console.Out);
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        try { Assert.Equal(0, AppHost.Run([], () => new BackEnd())); }
        finally { Console.SetIn(stdin); Console.SetOut(stdout); }

        var lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonDocument.Parse(line).RootElement).ToList();
        Assert.All(lines, line => Assert.Equal("2.0", line.GetProperty("jsonrpc").GetString()));
        Assert.Contains(lines, line => line.TryGetProperty("method", out var m) && m.GetString() == "mobile.ready");
        var replies = lines.Where(line => line.TryGetProperty("id", out _)).ToList();
        Assert.Equal(2, replies.Count);
        Assert.Equal(1, replies[0].GetProperty("id").GetInt32());
        Assert.False(replies[0].GetProperty("result").GetProperty("running").GetBoolean());
        Assert.Equal(JsonValueKind.Array, replies[0].GetProperty("result").GetProperty("phones").ValueKind);
        Assert.Equal("two", replies[1].GetProperty("id").GetString());
        Assert.Equal(-32000, replies[1].GetProperty("error").GetProperty("code").GetInt32());
        Assert.Equal("That isn't something Bridge Mobile does.", replies[1].GetProperty("error").GetProperty("message").GetString());
    }
}
