/*
 * Hosts StubHost in-process on port 0, so the system picks a free port, with a fixed user, a fixed
 * password and a temporary folder; disposal stops the app before it deletes that folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CysaNex.Stubs;
using Microsoft.AspNetCore.Builder;

namespace CysaNex.Provider.Tests;

/// <summary>The stand-ins of stubs/, built in-process on a free port of 127.0.0.1 over a temporary folder.</summary>
internal sealed class StubServer : IAsyncDisposable
{
    public const string User = "ana@cliente.com";
    public const string Password = "s3nha";

    /// <summary>
    /// Property initializers run before the constructor body, so Dir already holds the temporary
    /// folder when it is passed as --dir.
    /// </summary>
    public StubServer(params string[] args)
        => (App, Portal) = StubHost.Create(
            ["--urls", "http://127.0.0.1:0", "--dir", Dir, "--user", User, "--password", Password, .. args]);

    public string Dir { get; } = Directory.CreateTempSubdirectory("cysanex-").FullName;
    public WebApplication App { get; }
    public PortalStub Portal { get; }
    public string Url => App.Urls.First();

    public async ValueTask DisposeAsync()
    {
        await App.DisposeAsync();
        Directory.Delete(Dir, recursive: true);
    }
}
