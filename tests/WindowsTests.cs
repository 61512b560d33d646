using System;
using System.Runtime.InteropServices;
using System.Threading;
using CysaNex.Provider;
using CysaNex.Provider.Native;
using Xunit;

namespace CysaNex.Provider.Tests;

// StopSignal logs to the data folder, which ConfigTests empties.
[Collection(DataFolder.Name)]
public sealed class WindowsTests
{
    [Fact, Trait("Host", "Windows")]
    public void StopSignalReachesEveryListener()
    {
        // Two listeners stand for two other instances: one signal must stop both.
        using var stopped = new ManualResetEventSlim();
        using var other = new ManualResetEventSlim();
        StopSignal.Listen(stopped.Set);
        StopSignal.Listen(other.Set);

        Assert.True(StopSignal.SendAndWait(TimeSpan.FromSeconds(5)));
        Assert.True(stopped.Wait(TimeSpan.FromSeconds(5), TestContext.Current.CancellationToken));
        Assert.True(other.Wait(TimeSpan.FromSeconds(5), TestContext.Current.CancellationToken));
    }

    // Asks the Windows Runtime for the registered roots: on Linux its failure surfaces later, from a finalizer.
    [Fact, Trait("Host", "Windows")]
    public void SyncRootIdUsesCurrentNaming()
        => Assert.Equal("CysaNex!ana!cysanex", SyncRootManager.GetSyncRootId("ana"));

    [Fact]
    public void ThrowIfFailedCarriesHresult()
    {
        var ex = Assert.Throws<COMException>(() => CfApi.ThrowIfFailed(CfApi.HR_NOT_A_CLOUD_FILE, "CfGetPlaceholderInfo"));
        Assert.Equal(CfApi.HR_NOT_A_CLOUD_FILE, ex.HResult);
        Assert.Contains("HRESULT=0x80070178", ex.Message);
        CfApi.ThrowIfFailed(0, "ok");
        CfApi.ThrowIfFailed(1, "S_FALSE");
    }
}
