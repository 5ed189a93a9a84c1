using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Mobile.Contracts;

namespace Bridge.Mobile.Tests;

public sealed class BackEndTests
{
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, Rpc.Json);

    private static async Task<string> Problem(BackEnd backEnd, string method, object? param = null) =>
        (await Assert.ThrowsAsync<Plain>(() => backEnd.Call(method, param is null ? null : Json(param)))).Message;

    [Fact]
    public async Task PackagesSkipsEntriesThatFailACheck()
    {
        var folder = Setup.Folder(("index.html", "<p>notes</p>"));
        using var backEnd = new BackEnd();
        var told = new List<string>();
        backEnd.Notify += (method, _) => told.Add(method);
        await backEnd.Call("mobile.packages", Json(new
        {
            apps = new object[]
            {
                new { id = "notes", name = "Notes", folder, entry = "index.html", icon = "n.png" },
                new { id = "Notes", folder, entry = "index.html" },
                new { id = "relative", folder = "app", entry = "index.html" },
                new { id = "escapes", folder, entry = "../index.html" },
                new { id = "missing", folder, entry = "nope.html" },
                "not an entry",
            },
        }));
        Assert.Contains(Methods.MobileChanged, told);

        var status = (MobileStatus)(await backEnd.Call(Methods.MobileStatus, null))!;
        var app = Assert.Single(status.Apps);
        Assert.Equal(("notes", "Notes", "n.png"), (app.Id, app.Name, app.Icon));
        Assert.False(status.Running);
        Assert.DoesNotContain("mobile.ready", told);
    }

    [Fact]
    public async Task WindowCommands()
    {
        // A phone paired before the start is the back end's to rename, stop and forget.
        var phones = new Phones(PackageStore.For("bridge-mobile"));
        var id = phones.Pair(phones.NewKey().Key, "Pixel")!.Value.Phone.Id;
        using var backEnd = new BackEnd();

        Assert.Null(await backEnd.Call("mobile.answer", Json(new { seq = 99, result = 1 })));
        Assert.NotEmpty(await Problem(backEnd, Methods.MobilePair));

        Assert.True(((Ack)(await backEnd.Call(Methods.MobileRename, Json(new { id, name = "Work" })))!).Ok);
        Assert.True(((Ack)(await backEnd.Call(Methods.MobileAllow, Json(new { phone = id, app = "notes", on = false })))!).Ok);
        var status = (MobileStatus)(await backEnd.Call(Methods.MobileStatus, null))!;
        var phone = status.Phones.Single(p => p.Id == id);
        Assert.Equal(("Work", "notes"), (phone.Name, Assert.Single(phone.Off)));
        Assert.True(((Ack)(await backEnd.Call(Methods.MobileRemove, Json(new { id })))!).Ok);

        Assert.False(((Ack)(await backEnd.Call(Methods.MobileRename, Json(new { id, name = "x" })))!).Ok);
        Assert.False(((Ack)(await backEnd.Call(Methods.MobileRemove, Json(new { id })))!).Ok);
        Assert.False(((Ack)(await backEnd.Call(Methods.MobileAllow, Json(new { phone = id, app = "notes", on = true })))!).Ok);
        Assert.Equal("That couldn't be read. Try again.", await Problem(backEnd, Methods.MobileRename, "id"));
        Assert.Equal("That couldn't be read. Try again.", await Problem(backEnd, Methods.MobileRemove));
        Assert.Equal("That isn't something Bridge Mobile does.", await Problem(backEnd, "mobile.nope"));
    }
}
