/*
 * Keeps settings in a flat key=value INI file in the per-user local app data folder, with one lock
 * so that Read and Set do not interleave in this process. Before touching the file, both run
 * MigrateLegacy, which copies the old installation's config and data files when no new config
 * exists yet. ReadIni turns the file into a case-insensitive dictionary, while Set edits the
 * existing lines in place. Passwords are read from a base64 DPAPI value tied to the current user,
 * with a plain "Password" key as fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CysaNex.Provider;

/// <summary>
/// Leitura/escrita do config.ini.
///
/// Usa o prefixo <c>CysaNex</c> na pasta de dados.
/// Na primeira execução, dados/configuração úteis da instalação SelviVo
/// são copiados automaticamente para preservar estações já configuradas.
/// </summary>
public static class AppConfig
{
    public const string ProductName = "CysaNex";
    public const string DefaultPortalUrl = "https://portal.cysanex.example";
    public const string DefaultServerUrl = "https://cysanex.example";
    public const string DefaultDisplayName = "CysaNex";

    // Prefixo da versão anterior (rebrand): as configurações migram transparentemente.
    private const string LegacyName = "SelviVo";
    private const string LegacyServerUrl = "https://selvivo.example";
    private const string LegacyRemotePath = "NorleVik";

    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductName);

    public static readonly string ConfigPath = Path.Combine(DataDir, "config.ini");

    public static readonly string DefaultLocalFolder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ProductName);

    private static readonly string LegacyDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LegacyName);

    private static readonly string LegacyLocalFolder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), LegacyName);

    /// <summary>
    /// FirstOrDefault takes the first existing candidate, so the order sets priority: the legacy
    /// data folder, then the folder of the running executable, then a bin subfolder of the legacy
    /// data folder.
    /// </summary>
    private static readonly string[] LegacyConfigPaths =
    [
        Path.Combine(LegacyDataDir, "config.ini"),
        Path.Combine(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), "config.ini"),
        Path.Combine(LegacyDataDir, "bin", "config.ini"),
    ];

    /// <summary>
    /// Only these file names are copied during migration, and an existing file in the new folder is
    /// never overwritten.
    /// </summary>
    private static readonly string[] LegacyDataFiles =
    [
        "station.json", "syncstate.json", "pending-deletes.json",
        "deletes.approve", "deletes.restore",
    ];

    private static readonly object _lock = new();

    public static Dictionary<string, string> Read()
    {
        lock (_lock)
        {
            MigrateLegacy();
            return ReadIni(ConfigPath);
        }
    }

    /// <summary>Grava chaves (null remove). Preserva comentários; chaves novas vão ao fim.</summary>
    public static void Set(IReadOnlyDictionary<string, string?> values)
    {
        lock (_lock)
        {
            MigrateLegacy();
            Directory.CreateDirectory(DataDir);
            var lines = File.Exists(ConfigPath)
                ? File.ReadAllLines(ConfigPath).ToList()
                : new List<string> { "[Settings]" };

            // Matching is case-insensitive, like ReadIni, and each matched key is removed, so each
            // key is written at most once.
            var remaining = new Dictionary<string, string?>(values, StringComparer.OrdinalIgnoreCase);
            // The loop walks backwards so RemoveAt does not shift lines still to be visited. If a
            // key appears twice, only the last occurrence changes: with "A=1" and "A=2", setting
            // A=3 gives "A=1" and "A=3", and ReadIni still reads 3 because the last value wins.
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                var eq = lines[i].IndexOf('=');
                // This skips lines without '=' and lines whose key would be empty.
                if (eq < 1)
                {
                    continue;
                }
                var key = lines[i][..eq].Trim();
                if (!remaining.TryGetValue(key, out var v))
                {
                    continue;
                }
                if (v is null)
                {
                    lines.RemoveAt(i);
                }
                else
                {
                    // The line is rebuilt from the trimmed key, so its original spacing around '='
                    // is lost.
                    lines[i] = key + "=" + v;
                }
                remaining.Remove(key);
            }
            // Keys not found in the file are appended at the end, after any section header. A null
            // value for an absent key adds nothing.
            foreach (var (k, v) in remaining)
            {
                if (v is not null)
                {
                    lines.Add(k + "=" + v);
                }
            }
            File.WriteAllLines(ConfigPath, lines);
        }
    }

    /// <summary>Senha consciente do escopo: DPAPI (usuário atual) quando presente, legado em claro caso contrário.</summary>
    public static string GetPassword(IReadOnlyDictionary<string, string> cfg)
    {
        // An empty PasswordDpapi counts as absent.
        if (cfg.TryGetValue("PasswordDpapi", out var dp) && dp != "")
        {
            try
            {
                return Unprotect(dp);
            }
            catch (Exception ex)
            {
                // If decryption fails, the code logs a warning and falls through to the plain
                // Password key, or to "" if that key is absent.
                ProviderLog.Warn("PasswordDpapi ilegível (outro usuário/máquina?): " + ex.Message);
            }
        }
        return cfg.TryGetValue("Password", out var pw) ? pw : "";
    }

    /// <summary>DPAPI atado ao usuário atual.</summary>
    public static string Protect(string value) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));

    /// <summary>
    /// This reverses Protect: base64 decode, DPAPI decrypt with no extra entropy, then UTF-8
    /// decode. It throws on malformed base64 or on data protected by another user.
    /// </summary>
    public static string Unprotect(string value) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));

    private static void MigrateLegacy()
    {
        // Once the new config exists, migration never runs again. A run that fails before writing
        // it is retried on the next call.
        if (File.Exists(ConfigPath))
        {
            return;
        }
        var legacy = LegacyConfigPaths.FirstOrDefault(File.Exists);
        if (legacy is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(DataDir);

            foreach (var name in LegacyDataFiles)
            {
                var oldPath = Path.Combine(LegacyDataDir, name);
                var newPath = Path.Combine(DataDir, name);
                if (File.Exists(oldPath) && !File.Exists(newPath))
                {
                    File.Copy(oldPath, newPath);
                }
            }

            var lines = File.ReadAllLines(legacy).ToList();
            var old = ReadIni(legacy);
            // Values are appended only when the legacy file lacks them. LocalFolder is added only
            // if the old local folder exists on disk.
            if (!old.ContainsKey("LocalFolder") && Directory.Exists(LegacyLocalFolder))
            {
                lines.Add("LocalFolder=" + LegacyLocalFolder);
            }
            if (!old.ContainsKey("ServerUrl"))
            {
                lines.Add("ServerUrl=" + LegacyServerUrl);
            }
            if (!old.ContainsKey("RemotePath"))
            {
                lines.Add("RemotePath=" + LegacyRemotePath);
            }
            // Only a DisplayName exactly equal to the legacy name, ignoring case and surrounding
            // spaces, is replaced. Custom names are kept.
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Trim().Equals("DisplayName=" + LegacyName, StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = "DisplayName=" + DefaultDisplayName;
                }
            }
            // The config is written last, so it is the marker that stops later migrations. Data
            // files copied before a failure stay in place, and the no-overwrite check skips them
            // on retry.
            File.WriteAllLines(ConfigPath, lines);
            ProviderLog.Info($"Dados da instalação SelviVo migrados de {legacy} para {DataDir}.");
        }
        catch (Exception ex)
        {
            ProviderLog.Warn("Não foi possível migrar os dados da instalação SelviVo: " + ex.Message);
        }
    }

    private static Dictionary<string, string> ReadIni(string path)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path))
        {
            return dict;
        }
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            // Comments and section headers are skipped, so sections are flattened, and a key
            // repeated anywhere keeps its last value.
            if (line.StartsWith(';') || line.StartsWith('#') || line.StartsWith('['))
            {
                continue;
            }
            var eq = line.IndexOf('=');
            if (eq >= 1)
            {
                // Only the first '=' splits the line, so " Key = a=b " gives key "Key" and value
                // "a=b".
                dict[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }
        return dict;
    }
}
