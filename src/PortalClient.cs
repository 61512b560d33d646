using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace CysaNex.Provider;

/// <summary>
/// Cliente HTTP do portal.
/// </summary>
public sealed class PortalClient : IDisposable
{
    private readonly HttpClient _http;
    public string BaseUrl { get; }

    public PortalClient(string? baseUrl = null)
    {
        // A null, empty or whitespace URL falls back to the default portal; trailing slashes are
        // removed so the paths built below never contain "//".
        BaseUrl = (string.IsNullOrWhiteSpace(baseUrl) ? "https://portal.example" : baseUrl)
            .TrimEnd('/');
        _http = new HttpClient
        {
            // Trailing slash importa: sem ela o path-base (/api/v1) é substituído e "stations/activate"
            // resolveria para a raiz do host em vez de /api/v1/stations/activate.
            BaseAddress = new Uri(BaseUrl + "/api/v1/"),
            Timeout = TimeSpan.FromSeconds(30),
        };
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"CysaNex/{StationState.AppVersion()}");
    }

    public static PortalClient FromConfig(IReadOnlyDictionary<string, string> cfg)
        => new(cfg.TryGetValue("PortalUrl", out var u) ? u : null);

    /// <summary>URL do feed JSON da estação.</summary>
    public string FeedUrl(string token) => $"{BaseUrl}/api/v1/feed/{Uri.EscapeDataString(token)}/";

    public sealed record ActivationResult(
        [property: JsonPropertyName("station_token")] string StationToken,
        [property: JsonPropertyName("client_name")] string? ClientName,
        [property: JsonPropertyName("remote_path")] string? RemotePath);

    public sealed record UpdateOffer(
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("notes")] string? Notes);

    public sealed record HeartbeatResult(
        [property: JsonPropertyName("client_name")] string? ClientName,
        [property: JsonPropertyName("heartbeat_seconds")] int HeartbeatSeconds,
        [property: JsonPropertyName("update")] UpdateOffer? Update);

    public sealed class PortalException : Exception
    {
        public PortalException(System.Net.HttpStatusCode status, string message) : base(message) => Status = status;
        public System.Net.HttpStatusCode Status { get; }
    }

    public async Task<ActivationResult> ActivateAsync(string activationKey, CancellationToken ct = default)
    {
        var payload = InfoPayload();
        // Surrounding whitespace from a pasted key is removed before sending.
        payload["activation_key"] = activationKey.Trim();
        payload["machine_id"] = StationState.MachineId();
        using var resp = await _http.PostAsJsonAsync("stations/activate", payload, ct);
        return await ReadAsync<ActivationResult>(resp, ct);
    }

    public async Task<HeartbeatResult> HeartbeatAsync(string token, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "stations/heartbeat")
        {
            Content = JsonContent.Create(InfoPayload()),
        };
        // The token goes on this request only, so the shared client never carries a station token
        // in its default headers.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await _http.SendAsync(req, ct);
        return await ReadAsync<HeartbeatResult>(resp, ct);
    }

    private static Dictionary<string, string> InfoPayload() => new()
    {
        ["hostname"] = Environment.MachineName,
        ["windows_user"] = Environment.UserDomainName + "\\" + Environment.UserName,
        ["os_version"] = RuntimeInformation.OSDescription,
        ["app_version"] = StationState.AppVersion(),
    };

    private static async Task<T> ReadAsync<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        var text = await resp.Content.ReadAsStringAsync(ct);
        // The body is read before the status check so an error response can supply its own
        // "message" text.
        if (!resp.IsSuccessStatusCode)
        {
            var msg = $"Portal respondeu {(int)resp.StatusCode}.";
            try
            {
                using var doc = JsonDocument.Parse(text);
                // An empty or non-string "message" leaves the generic status text in place.
                if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                    && m.GetString() is { Length: > 0 } ms)
                    msg = ms;
            }
            catch (JsonException) { /* corpo não-JSON: mantém a mensagem genérica */ }
            throw new PortalException(resp.StatusCode, msg);
        }
        // A body of literal null deserializes to null and is reported as an empty response rather
        // than returning null.
        return JsonSerializer.Deserialize<T>(text)
            ?? throw new PortalException(resp.StatusCode, "Resposta vazia do portal.");
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Log do provider: console e arquivo em disco, com rotação ao atingir o tamanho máximo.
/// </summary>
public static class ProviderLog
{
    private const long MaxBytes = 10 * 1024 * 1024;

    public static readonly string LogDir = Path.Combine(AppConfig.DataDir, "logs");
    public static readonly string LogFile = Path.Combine(LogDir, "provider.log");
    private static readonly object _lock = new();

    public static bool DebugEnabled { get; set; }

    public static void Info(string msg) => Write("INFO ", msg);

    public static void Warn(string msg) => Write("AVISO", msg);

    public static void Error(string msg, Exception? ex = null)
        => Write("ERRO ", ex is null ? msg : $"{msg}\n{ex}");

    public static void Debug(string msg)
    {
        if (DebugEnabled) Write("DEBUG", msg);
    }

    private static void Write(string level, string msg)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {level} {msg}";
        // The lock serializes rotation and appends within this process only.
        lock (_lock)
        {
            Console.WriteLine(line);
            try
            {
                Directory.CreateDirectory(LogDir);
                RotateIfNeeded();
                // Any failure here is swallowed so logging never breaks the caller; the console
                // line above has already been written.
                File.AppendAllText(LogFile, line + Environment.NewLine, System.Text.Encoding.UTF8);
            }
            catch { /* falha de gravação do log é ignorada */ }
        }
    }

    private static void RotateIfNeeded()
    {
        var fi = new FileInfo(LogFile);
        // Rotation happens before the write, so the file can exceed 10 MiB by one line; only one
        // previous file (.1) is kept, the older one being deleted.
        if (!fi.Exists || fi.Length < MaxBytes) return;
        var old = LogFile + ".1";
        File.Delete(old);
        File.Move(LogFile, old);
    }
}

/// <summary>
/// Registro da instalação no portal: identidade da máquina, ativação única e heartbeat.
/// Estado em disco (station.json); o token é protegido via DPAPI pelo AppConfig.
/// </summary>
public sealed class StationState
{
    public static readonly string FilePath = Path.Combine(AppConfig.DataDir, "station.json");

    public string? TokenDpapi { get; set; }
    public string? ClientName { get; set; }
    public DateTime? ActivatedAt { get; set; }

    /// <summary>Versão para a qual o balão de "atualização disponível" foi mostrado por último —
    /// evita o mesmo balão a cada heartbeat.</summary>
    public string? LastNotifiedVersion { get; set; }
    public DateTime? LastNotifiedAt { get; set; }

    public bool IsActivated => !string.IsNullOrEmpty(TokenDpapi);

    /// <summary>Token em claro (protegido com DPAPI no disco).</summary>
    [JsonIgnore]
    public string? Token
    {
        get
        {
            if (string.IsNullOrEmpty(TokenDpapi)) return null;
            // A token that no longer decrypts (other user profile, corrupted data) reads as null
            // rather than throwing, while IsActivated still reports true because it only checks
            // the stored string.
            try { return AppConfig.Unprotect(TokenDpapi); } catch { return null; }
        }
        set => TokenDpapi = value is null ? null : AppConfig.Protect(value);
    }

    private static readonly object _lock = new();

    public static StationState Load()
    {
        lock (_lock)
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<StationState>(File.ReadAllText(FilePath))
                           ?? new StationState();
            }
            catch (Exception ex)
            {
                // Any read or parse failure yields an empty state, which makes IsActivated false
                // and forces a new activation.
                ProviderLog.Warn("[Portal] station.json ilegível, será preciso ativar de novo: " + ex.Message);
            }
        return new StationState();
    }

    public void Save()
    {
        lock (_lock)
        {
            Directory.CreateDirectory(AppConfig.DataDir);
            // Writing to a temporary file and then moving it over the target means a crash
            // mid-write leaves either the old station.json or the new one, never a truncated file.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, overwrite: true);
        }
    }

    /// <summary>Chave estável por PC+usuário — atrela a ativação ao conjunto em vez de um número.</summary>
    public static string MachineId()
    {
        // When MachineGuid cannot be read, the machine name stands in, so the id still hashes but
        // changes if the PC is renamed.
        var guid = (Microsoft.Win32.Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string)
            ?? Environment.MachineName;
        // The account SID is preferred over the user name because it survives a rename of the
        // account.
        var user = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        var raw = Convert.ToHexString(
            SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(guid + "|" + user)));
        // 40 of the 64 hex characters of the SHA-256 are kept, lowercased; the same PC and Windows
        // user always yield the same value, so reactivating on that pair sends an identical
        // machine_id.
        return raw[..40].ToLowerInvariant();
    }

    /// <summary>Versão real do app (Velopack) — a informational version do assembly é só fallback de dev.</summary>
    public static string AppVersion()
    {
        try
        {
            var mgr = new Velopack.UpdateManager("https://portal.example");
            // Outside a Velopack install (running from a build folder) this branch is skipped and
            // the assembly version is used.
            if (mgr.IsInstalled && mgr.CurrentVersion != null)
                return mgr.CurrentVersion.ToString();
        }
        catch { }
        var info = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
        var plus = info.IndexOf('+');
        // The part after '+' (build metadata) is dropped, so "1.2.3+abc" reports as "1.2.3"; a '+'
        // at position 0 leaves the string whole.
        return plus > 0 ? info[..plus] : info;
    }
}

/// <summary>
/// Evento nomeado para pedir que as demais instâncias do Provider na sessão encerrem
/// (desinstalação/atualização).
/// </summary>
public static class StopSignal
{
    private const string EventName = @"Local\CysaNex_Stop";

    /// <summary>Instância de serviço/console: workers param e finalizam.</summary>
    public static void Listen(Action onStop)
    {
        // ManualReset: um sinal acorda todas as instâncias que esperam.
        var handle = new EventWaitHandle(false, EventResetMode.ManualReset, EventName);
        var t = new Thread(() =>
        {
            // Blocks for the life of the process; as a background thread it does not keep the
            // process alive on exit.
            handle.WaitOne();
            ProviderLog.Info("Pedido de encerramento recebido (desinstalação/atualização).");
            onStop();
        })
        { IsBackground = true, Name = "StopSignal" };
        t.Start();
    }

    /// <summary>
    /// Sinaliza o evento e espera, até o prazo dado, que as outras instâncias da mesma sessão saiam.
    /// Retorna false se alguma ainda estiver em execução ao fim do prazo.
    /// </summary>
    public static bool SendAndWait(TimeSpan timeout)
    {
        // When no instance is listening the event does not exist and nothing is signalled, but the
        // wait for running processes below still happens.
        if (EventWaitHandle.TryOpenExisting(EventName, out var ev))
            using (ev) ev.Set();

        using var self = Process.GetCurrentProcess();
        var deadline = DateTime.UtcNow + timeout;
        // Only processes in this session are waited on, matching the Local\ scope of the event
        // name; the current process is excluded so it never waits on itself.
        foreach (var proc in Process.GetProcessesByName("CysaNex")
                     .Where(p => p.Id != self.Id && p.SessionId == self.SessionId))
        {
            // All processes share one deadline, so the total wait never exceeds the timeout
            // however many instances are running.
            var left = deadline - DateTime.UtcNow;
            // WaitForExit takes the remaining time; an already exited process returns true at
            // once.
            if (left <= TimeSpan.Zero || !proc.WaitForExit(left))
                return false;
        }
        return true;
    }
}

/// <summary>
/// Registro da pasta como Sync Root do Cloud Files (StorageProviderSyncRoot API).
/// Cada usuário do Windows tem seu próprio registro — daí o id incluir o nome do usuário.
/// </summary>
public static class SyncRootManager
{
    public static string GetSyncRootId(string userName)
    {
        // The id that existed before the current naming is kept while the OS still lists it, so an
        // existing install keeps its registration instead of gaining a second root for the same
        // user.
        if (!IsIdRegistered(LegacyId(userName)))
            return $"CysaNex!{userName}!cysanex";
        return LegacyId(userName);
    }

    private static string LegacyId(string userName) => $"LevelDrive!{userName}!leveldrive";

    public static async Task RegisterAsync(string localFolder, string userName, string displayName)
    {
        var syncRootId = GetSyncRootId(userName);

        // Remove o registro anterior e re-registra com os valores atuais.
        try
        {
            // Unregister runs first so Register always sees the current display name, icon and
            // policies; its failure on a first install is expected and swallowed.
            Windows.Storage.Provider.StorageProviderSyncRootManager.Unregister(syncRootId);
            ProviderLog.Info("[SyncRoot] Registro anterior removido — re-registrando com configurações atuais.");
        }
        catch { /* primeiro registro: não havia nada */ }

        Directory.CreateDirectory(localFolder);
        var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(localFolder);

        var info = new Windows.Storage.Provider.StorageProviderSyncRootInfo
        {
            Id = syncRootId,
            DisplayNameResource = displayName,
            IconResource = @"%SystemRoot%\system32\imageres.dll,-1043",
            HydrationPolicy = Windows.Storage.Provider.StorageProviderHydrationPolicy.Full,
            HydrationPolicyModifier = Windows.Storage.Provider.StorageProviderHydrationPolicyModifier.None,
            PopulationPolicy = Windows.Storage.Provider.StorageProviderPopulationPolicy.Full,
            InSyncPolicy = Windows.Storage.Provider.StorageProviderInSyncPolicy.DirectoryLastWriteTime | Windows.Storage.Provider.StorageProviderInSyncPolicy.FileLastWriteTime,
            Version = "1.0",
            ShowSiblingsAsGroup = false,
            Context = Windows.Security.Cryptography.CryptographicBuffer.ConvertStringToBinary(syncRootId,
                          Windows.Security.Cryptography.BinaryStringEncoding.Utf8),
            Path = folder,
        };

        Windows.Storage.Provider.StorageProviderSyncRootManager.Register(info);
        ProviderLog.Info($"[SyncRoot] Registrado: {syncRootId} → {localFolder}");
    }

    public static void Unregister(string userName)
    {
        var syncRootId = GetSyncRootId(userName);
        try
        {
            Windows.Storage.Provider.StorageProviderSyncRootManager.Unregister(syncRootId);
            ProviderLog.Info($"[SyncRoot] Removido: {syncRootId}");
        }
        catch (Exception ex)
        {
            ProviderLog.Warn($"[SyncRoot] Erro ao remover: {ex.Message}");
        }
    }

    public static bool IsRegistered(string userName) => IsIdRegistered(GetSyncRootId(userName));

    /// <summary>Verifica se o DisplayNameResource registrado difere do valor esperado para este usuário.</summary>
    public static bool NeedsDisplayNameUpdate(string userName, string displayName)
    {
        try
        {
            var info = Windows.Storage.Provider.StorageProviderSyncRootManager.GetSyncRootInformationForId(GetSyncRootId(userName));
            return info.DisplayNameResource != displayName;
        }
        catch { return false; }
    }

    private static bool IsIdRegistered(string syncRootId)
    {
        try
        {
            foreach (var root in Windows.Storage.Provider.StorageProviderSyncRootManager.GetCurrentSyncRoots())
                if (root.Id == syncRootId) return true;
        }
        catch { }
        return false;
    }
}
