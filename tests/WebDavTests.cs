/*
 * Exercises WebDavClient against NextcloudStub. Each test gets a fresh StubServer whose folder
 * holds Meus Documentos with a Sub folder and a file a b.txt; the server is started before the
 * client is built and disposed after it. The tests cover the connection check, listing and stat,
 * conditional uploads, whole and ranged downloads, and operations that must not fail when
 * repeated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CysaNex.Provider;
using Xunit;

namespace CysaNex.Provider.Tests;

public sealed class WebDavTests : IAsyncLifetime
{
    private const string Remote = "Meus Documentos";
    private readonly CancellationToken _ct = TestContext.Current.CancellationToken;
    private readonly StubServer _stubs = new();
    private WebDavClient _dav = null!;

    private string Local(string path) => Path.Combine(_stubs.Dir, Remote, path);

    public async ValueTask InitializeAsync()
    {
        Directory.CreateDirectory(Local("Sub"));
        File.WriteAllText(Local("a b.txt"), "olá!!");
        await _stubs.App.StartAsync(_ct);
        _dav = new WebDavClient(_stubs.Url, Remote, StubServer.User, StubServer.Password);
    }

    public async ValueTask DisposeAsync()
    {
        _dav.Dispose();
        await _stubs.DisposeAsync();
    }

    private static MemoryStream Text(string s) => new(Encoding.UTF8.GetBytes(s));

    [Fact]
    public async Task BrowseListsAndStats()
    {
        Assert.True(await _dav.TestConnectionAsync(_ct));
        using (var wrong = new WebDavClient(_stubs.Url, Remote, StubServer.User, "errada"))
        {
            Assert.False(await wrong.TestConnectionAsync(_ct));
        }

        var items = (await _dav.ListAsync("", _ct)).OrderBy(i => i.Name).ToList();

        Assert.Equal(2, items.Count);
        // The size is 6 because "olá!!" is six bytes in UTF-8: á takes two.
        Assert.Equal(("a b.txt", "a b.txt", false, 6L), (items[0].Name, items[0].RelativePath, items[0].IsDirectory, items[0].Size));
        Assert.Equal(("Sub", "Sub", true), (items[1].Name, items[1].RelativePath, items[1].IsDirectory));
        Assert.Equal(items[0], await _dav.StatAsync("a b.txt", _ct));
        Assert.Null(await _dav.StatAsync("nada.txt", _ct));
    }

    [Fact]
    public async Task PutCreatesThenReplacesOnlyTheVersionSeen()
    {
        var first = new DateTime(2026, 3, 4, 5, 6, 7, 800, DateTimeKind.Utc);

        var created = await _dav.PutAsync("novo.txt", Text("um"), first, null, _ct);

        Assert.False(created.Conflicted);
        var item = await _dav.StatAsync("novo.txt", _ct);
        Assert.Equal(created.ServerEtag, item?.ETag);
        // NextcloudStub sets the file time from whole Unix seconds, so 05:06:07.800 comes back as
        // 05:06:07.
        Assert.Equal(first.AddMilliseconds(-800), item?.LastModified);
        // With no etag known the upload may only create the file, and it now exists, so it reports
        // a conflict instead of overwriting.
        Assert.True((await _dav.PutAsync("novo.txt", Text("dois"), first, null, _ct)).Conflicted);
        var replaced = await _dav.PutAsync("novo.txt", Text("três"), first.AddMinutes(1), created.ServerEtag, _ct);
        Assert.False(replaced.Conflicted);
        Assert.NotEqual(created.ServerEtag, replaced.ServerEtag);
        // The first etag is stale after the replacement, so this upload conflicts and the file
        // keeps "três".
        Assert.True((await _dav.PutAsync("novo.txt", Text("quatro"), first, created.ServerEtag, _ct)).Conflicted);
        Assert.Equal("três", File.ReadAllText(Local("novo.txt")));
    }

    [Fact]
    public async Task DownloadWholeRangeAndStaleVersion()
    {
        var data = new byte[300 * 1024];
        new Random(7).NextBytes(data);
        File.WriteAllBytes(Local("grande.bin"), data);
        var totals = new Totals();

        using var whole = new MemoryStream();
        await _dav.DownloadAsync("grande.bin", whole, progress: totals, ct: _ct);
        using var range = new MemoryStream();
        await _dav.DownloadAsync("grande.bin", range, offset: 100, length: 50, ct: _ct);

        Assert.Equal(data, whole.ToArray());
        Assert.Equal(data[100..150], range.ToArray());
        // Progress reports running totals, so the values never decrease and the last one equals
        // the file size.
        Assert.Equal(data.Length, totals.Values[^1]);
        Assert.Equal(totals.Values.Order(), totals.Values);
        Assert.Equal(data, await _dav.DownloadBytesAsync("grande.bin", _ct));

        var etag = (await _dav.StatAsync("grande.bin", _ct))?.ETag;
        File.WriteAllText(Local("grande.bin"), "outra versão");
        // Rewriting the file changes its time and size, so the earlier etag no longer matches and
        // a download made on the condition of that etag throws.
        await Assert.ThrowsAsync<ServerVersionChangedException>(
            () => _dav.DownloadAsync("grande.bin", Stream.Null, ct: _ct, ifMatchEtag: etag));
    }

    [Fact]
    public async Task FoldersMovesAndDeletesRepeatQuietly()
    {
        // Creating an existing folder, moving a missing file and deleting a missing folder each
        // finish without throwing, even though NextcloudStub answers 405 or 404.
        await _dav.MkColAsync("Nova", _ct);
        await _dav.MkColAsync("Nova", _ct);
        await _dav.MoveAsync("a b.txt", "Nova/c d.txt", _ct);
        await _dav.MoveAsync("sumiu.txt", "x.txt", _ct);

        Assert.Equal("olá!!", File.ReadAllText(Local("Nova/c d.txt")));
        Assert.False(File.Exists(Local("a b.txt")));
        await _dav.DeleteAsync("Nova", _ct);
        Assert.False(Directory.Exists(Local("Nova")));
        await _dav.DeleteAsync("Nova", _ct);
    }

    private sealed class Totals : IProgress<long>
    {
        public List<long> Values { get; } = [];

        public void Report(long value) => Values.Add(value);
    }
}
