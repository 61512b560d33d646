// Builds the one app that serves both stand-ins; the tests start it in-process.
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;

namespace CysaNex.Stubs;

public static class StubHost
{
    public static (WebApplication App, PortalStub Portal) Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var cfg = builder.Configuration;
        var app = builder.Build();

        // --key may repeat, which the configuration would fold into its last value.
        var keys = args.Zip(args.Skip(1)).Where(p => p.First == "--key")
            .Select(p => p.Second.Split('=', 3))
            .ToDictionary(k => k[0], k => (Client: k[1], RemotePath: k.ElementAtOrDefault(2) ?? ""));
        var portal = new PortalStub(keys, int.Parse(cfg["heartbeat"] ?? "300"), cfg["latest"], cfg["notes"]);
        portal.Map(app);

        var dir = Path.GetFullPath(cfg["dir"] ?? throw new ArgumentException("--dir é obrigatório."));
        new NextcloudStub(dir, cfg["user"] ?? "", cfg["password"] ?? "").Map(app);
        return (app, portal);
    }
}
