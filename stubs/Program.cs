// Starts the stand-ins for the portal (PortalStub) and the Nextcloud server (NextcloudStub) on one
// address, e.g.: dotnet run --project stubs -- --urls http://127.0.0.1:5080 --dir <folder>
//   --user <name> --password <pw> --key "<key>=<client name>=<remote path>" [--key …]
//   [--heartbeat <seconds>] [--latest <version> --notes <text>]
using System;
using CysaNex.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

var (app, _) = StubHost.Create(args);
await app.StartAsync();
Console.WriteLine("Stand-ins do portal e do Nextcloud em " + string.Join(", ", app.Urls));
await app.WaitForShutdownAsync();
