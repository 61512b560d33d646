/*
 * Checks AppConfig's settings file, the first-read migration from the legacy SelviVo folder, the
 * password lookup, StationState persistence, and ProviderLog's levels and rotation, all against
 * the real data folder. The collection makes these tests run one at a time, and the constructor
 * empties both folders before each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CysaNex.Provider;
using Xunit;

namespace CysaNex.Provider.Tests;

[Collection(DataFolder.Name)]
public sealed class ConfigTests
{
    public ConfigTests() => DataFolder.Reset();

    [Fact]
    public void SetRewritesInPlaceRemovesAndAppends()
    {
        Assert.Empty(AppConfig.Read());
        Directory.CreateDirectory(AppConfig.DataDir);
        File.WriteAllLines(AppConfig.ConfigPath, ["[Settings]", "; servidor", "ServerUrl=https://a", "User=ana"]);

        // Keys match without regard to case. The lowercase serverurl rewrites the existing
        // ServerUrl line in place, keeping its spelling. The null value removes User. The unknown
        // key is appended at the end. The section header and the comment line stay as they were.
        AppConfig.Set(new Dictionary<string, string?>
        {
            ["serverurl"] = "https://b", ["User"] = null, ["LocalFolder"] = "C:\\Nex",
        });

        Assert.Equal(["[Settings]", "; servidor", "ServerUrl=https://b", "LocalFolder=C:\\Nex"],
            File.ReadAllLines(AppConfig.ConfigPath));
        var cfg = AppConfig.Read();
        Assert.Equal("https://b", cfg["ServerUrl"]);
        Assert.False(cfg.ContainsKey("User"));
    }

    [Fact]
    public void FirstReadMigratesSelviVo()
    {
        Directory.CreateDirectory(DataFolder.LegacyDir);
        File.WriteAllLines(Path.Combine(DataFolder.LegacyDir, "config.ini"), ["[Settings]", "DisplayName=SelviVo", "User=ana"]);
        File.WriteAllText(Path.Combine(DataFolder.LegacyDir, "station.json"), "{\"ClientName\":\"Cli\"}");
        File.WriteAllText(Path.Combine(DataFolder.LegacyDir, "syncstate.json"), "velho");
        Directory.CreateDirectory(AppConfig.DataDir);
        File.WriteAllText(Path.Combine(AppConfig.DataDir, "syncstate.json"), "novo");

        // The legacy config is migrated with DisplayName, ServerUrl and RemotePath filled in, and
        // station.json is carried over. A syncstate.json already in the new folder wins over the
        // legacy one.
        var cfg = AppConfig.Read();

        Assert.Equal("ana", cfg["User"]);
        Assert.Equal("CysaNex", cfg["DisplayName"]);
        Assert.Equal("https://selvivo.example", cfg["ServerUrl"]);
        Assert.Equal("NorleVik", cfg["RemotePath"]);
        Assert.Equal("{\"ClientName\":\"Cli\"}", File.ReadAllText(StationState.FilePath));
        Assert.Equal("novo", File.ReadAllText(Path.Combine(AppConfig.DataDir, "syncstate.json")));
    }

    [Fact, Trait("Host", "Windows")]
    public void PasswordComesFromDpapiElsePlain()
    {
        // These bytes are valid Base64 but not protected data, so GetPassword falls back to the
        // plain Password entry; with neither key it returns an empty string.
        var garbage = Convert.ToBase64String("lixo"u8.ToArray());
        Assert.Equal("s3nha", AppConfig.GetPassword(new Dictionary<string, string>
        {
            ["PasswordDpapi"] = AppConfig.Protect("s3nha"), ["Password"] = "claro",
        }));
        Assert.Equal("claro", AppConfig.GetPassword(new Dictionary<string, string>
        {
            ["PasswordDpapi"] = garbage, ["Password"] = "claro",
        }));
        Assert.Equal("", AppConfig.GetPassword(new Dictionary<string, string>()));
    }

    [Fact, Trait("Host", "Windows")]
    public void StationStateRoundTripsWithoutPlainToken()
    {
        var at = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
        var state = new StationState { Token = "tok-123", ClientName = "Cliente", ActivatedAt = at };
        state.Save();

        // The saved file must not hold the token in clear text. A file that is not valid JSON
        // loads as not activated instead of throwing.
        Assert.DoesNotContain("tok-123", File.ReadAllText(StationState.FilePath));
        var loaded = StationState.Load();
        Assert.True(loaded.IsActivated);
        Assert.Equal("tok-123", loaded.Token);
        Assert.Equal("Cliente", loaded.ClientName);
        Assert.Equal(at, loaded.ActivatedAt);

        File.WriteAllText(StationState.FilePath, "{ não é json");
        Assert.False(StationState.Load().IsActivated);
    }

    [Fact]
    public void LogWritesLevelsAndRotates()
    {
        ProviderLog.Info("linha info");
        ProviderLog.Warn("linha aviso");
        ProviderLog.Error("linha erro", new InvalidOperationException("falhou"));
        ProviderLog.Debug("escondida");
        ProviderLog.DebugEnabled = true;
        try
        {
            ProviderLog.Debug("visivel");
        }
        finally
        {
            ProviderLog.DebugEnabled = false;
        }

        var text = File.ReadAllText(ProviderLog.LogFile);
        Assert.Contains("INFO  linha info", text);
        Assert.Contains("AVISO linha aviso", text);
        Assert.Contains("ERRO  linha erro", text);
        Assert.Contains("falhou", text);
        Assert.Contains("DEBUG visivel", text);
        Assert.DoesNotContain("escondida", text);

        // Growing the log to exactly 10 MiB (10,485,760 bytes) makes the next write move the whole
        // file to LogFile.1 and start a new file that holds only the new line.
        using (var fs = File.OpenWrite(ProviderLog.LogFile))
        {
            fs.SetLength(10 * 1024 * 1024);
        }
        ProviderLog.Info("depois");

        Assert.Equal(10 * 1024 * 1024, new FileInfo(ProviderLog.LogFile + ".1").Length);
        Assert.EndsWith("INFO  depois", File.ReadAllLines(ProviderLog.LogFile).Single());
    }
}
