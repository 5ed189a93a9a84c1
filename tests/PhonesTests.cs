using Bridge.Kit.Storage;

namespace Bridge.Mobile.Tests;

public sealed class PhonesTests
{
    [Fact]
    public void KeyWorksOnceAndDiesAfterFiveWrongTries()
    {
        var phones = new Phones(Setup.Store());
        var (key, seconds) = phones.NewKey();
        Assert.Equal(300, seconds);
        for (var i = 0; i < 4; i++) Assert.Null(phones.Pair("wrong", "x"));
        var (phone, token) = phones.Pair(key, "Pixel")!.Value;
        Assert.Same(phone, phones.Find(token));
        Assert.Null(phones.Pair(key, "again"));

        (key, _) = phones.NewKey();
        for (var i = 0; i < 5; i++) Assert.Null(phones.Pair("wrong", "x"));
        Assert.Null(phones.Pair(key, "late"));
        Assert.Single(phones.List());
    }

    [Fact]
    public void SixteenPhonesAtMost()
    {
        var phones = new Phones(Setup.Store());
        for (var i = 0; i < 16; i++) Assert.NotNull(phones.Pair(phones.NewKey().Key, "p" + i));
        Assert.Null(phones.Pair(phones.NewKey().Key, "one more"));
        Assert.Equal(16, phones.List().Count);
    }

    [Fact]
    public void NamesAreCleaned()
    {
        var phones = new Phones(Setup.Store());
        var phone = phones.Pair(phones.NewKey().Key, " An\u0007n\n ")!.Value.Phone;
        Assert.Equal("Ann", phone.Name);
        Assert.True(phones.Rename(phone.Id, new string('x', 50)));
        Assert.Equal(new string('x', 40), phones.List()[0].Name);
        Assert.True(phones.Rename(phone.Id, "\t"));
        Assert.Equal("Phone", phones.List()[0].Name);
        Assert.False(phones.Rename("nobody", "x"));
    }

    [Fact]
    public void AllowRemoveAndKeep()
    {
        var store = Setup.Store();
        var phones = new Phones(store);
        var (phone, token) = phones.Pair(phones.NewKey().Key, "Pixel")!.Value;
        Assert.True(phones.MayUse(phone, "notes"));
        Assert.True(phones.Allow(phone.Id, "notes", false));
        Assert.True(phones.Allow(phone.Id, "notes", false));
        Assert.False(phones.MayUse(phone, "notes"));
        Assert.True(phones.MayUse(phone, "chat"));
        Assert.False(phones.Allow(phone.Id, "", false));
        Assert.False(phones.Allow("nobody", "notes", false));
        Assert.Null(phones.Find("not a token"));

        // A new Phones on the same store finds the phone and what it may use.
        var again = new Phones(store);
        var kept = again.Find(token)!;
        Assert.Equal(["notes"], kept.Off);
        Assert.False(again.MayUse(kept, "notes"));

        Assert.True(again.Remove(phone.Id));
        Assert.False(again.Remove(phone.Id));
        Assert.Null(again.Find(token));
        Assert.False(again.MayUse(kept, "chat"));
        Assert.Empty(new Phones(store).List());
    }

    [Fact]
    public void CorruptDocumentStartsEmpty()
    {
        var id = "t" + Guid.NewGuid().ToString("n");
        var folder = Path.Combine(Paths.Root, "packages", id);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "phones.json"), "{ not json");
        Assert.Empty(new Phones(Bridge.Kit.Packages.PackageStore.For(id)).List());
    }
}
