// Stand-in for the portal's station API (/api/v1/stations/...). The real portal manages stations;
// this plain one activates the keys of its table and answers the heartbeats of the stations it
// activated or was given.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CysaNex.Stubs;

public sealed record Station(string Client, string MachineId);

public sealed class PortalStub(
    IReadOnlyDictionary<string, (string Client, string RemotePath)> keys,
    int heartbeatSeconds,
    string? latestVersion,
    string? notes)
{
    /// <summary>Stations by token.</summary>
    public ConcurrentDictionary<string, Station> Stations { get; } = new();

    public void Map(WebApplication app)
    {
        app.MapPost("/api/v1/stations/activate", (Dictionary<string, string> body) =>
        {
            if (!keys.TryGetValue(body.GetValueOrDefault("activation_key") ?? "", out var key))
            {
                return Results.NotFound(new { message = "Chave de ativação inválida." });
            }
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            Stations[token] = new Station(key.Client, body.GetValueOrDefault("machine_id") ?? "");
            return Results.Ok(new { station_token = token, client_name = key.Client, remote_path = key.RemotePath });
        });

        app.MapPost("/api/v1/stations/heartbeat", (HttpRequest request, Dictionary<string, string> body) =>
        {
            var auth = request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ") || !Stations.TryGetValue(auth["Bearer ".Length..], out var station))
            {
                return Results.Json(new { message = "Token de estação inválido." }, statusCode: 401);
            }
            var newer = Version.TryParse(latestVersion, out var latest)
                && Version.TryParse(body.GetValueOrDefault("app_version"), out var current)
                && latest > current;
            return Results.Ok(new
            {
                client_name = station.Client,
                heartbeat_seconds = heartbeatSeconds,
                update = newer ? new { version = latestVersion, notes } : null,
            });
        });
    }
}
