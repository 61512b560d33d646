/*
 * Runs PortalClient against PortalStub served in-process, covering activation, heartbeat and how
 * error responses become a PortalException that carries the status and the server's message. Each
 * test builds, starts and disposes its own StubServer.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CysaNex.Provider;
using CysaNex.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace CysaNex.Provider.Tests;

public sealed class PortalTests
{
    private readonly CancellationToken _ct = TestContext.Current.CancellationToken;

    [Fact, Trait("Host", "Windows")]
    public async Task ActivationSendsMachineIdAndRejectsUnknownKey()
    {
        await using var stubs = new StubServer("--key", "K1-ABC=Cliente Um=Meus Documentos");
        await stubs.App.StartAsync(_ct);
        using var portal = PortalClient.FromConfig(new Dictionary<string, string> { ["PortalUrl"] = stubs.Url });

        // The key arrives with spaces around it and still matches K1-ABC, so the client trims it
        // before sending it. The stored machine id must be 40 lowercase hex characters equal to
        // StationState.MachineId().
        var result = await portal.ActivateAsync(" K1-ABC ", _ct);

        Assert.Equal("Cliente Um", result.ClientName);
        Assert.Equal("Meus Documentos", result.RemotePath);
        var machineId = stubs.Portal.Stations[result.StationToken].MachineId;
        Assert.Matches("^[0-9a-f]{40}$", machineId);
        Assert.Equal(StationState.MachineId(), machineId);
        var ex = await Assert.ThrowsAsync<PortalClient.PortalException>(() => portal.ActivateAsync("OUTRA", _ct));
        Assert.Equal(HttpStatusCode.NotFound, ex.Status);
        Assert.Equal("Chave de ativação inválida.", ex.Message);
    }

    [Fact]
    public async Task HeartbeatOffersUpdateAndReportsErrors()
    {
        await using var stubs = new StubServer("--heartbeat", "120", "--latest", "99.0", "--notes", "Correções");
        // This extra route answers 500 with a numeric message, so a client based on /quebrado gets
        // the generic "Portal respondeu 500." text instead of the body's message.
        stubs.App.MapPost("/quebrado/api/v1/stations/heartbeat", () => Results.Json(new { message = 42 }, statusCode: 500));
        await stubs.App.StartAsync(_ct);
        stubs.Portal.Stations["tok-1"] = new Station("Cliente Um", "m");
        using var portal = new PortalClient(stubs.Url);

        var beat = await portal.HeartbeatAsync("tok-1", _ct);

        Assert.Equal("Cliente Um", beat.ClientName);
        Assert.Equal(120, beat.HeartbeatSeconds);
        // PortalStub offers an update only if it can parse the app_version sent and 99.0 is
        // greater, so this also proves the client sends a lower, parseable version.
        Assert.Equal(new PortalClient.UpdateOffer("99.0", "Correções"), beat.Update);
        var ex = await Assert.ThrowsAsync<PortalClient.PortalException>(() => portal.HeartbeatAsync("outro", _ct));
        Assert.Equal(HttpStatusCode.Unauthorized, ex.Status);
        Assert.Equal("Token de estação inválido.", ex.Message);
        using var broken = new PortalClient(stubs.Url + "/quebrado");
        ex = await Assert.ThrowsAsync<PortalClient.PortalException>(() => broken.HeartbeatAsync("tok-1", _ct));
        Assert.Equal("Portal respondeu 500.", ex.Message);
    }
}
