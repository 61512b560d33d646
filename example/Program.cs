/*
 * Runs one pass of the station startup from the command line. It stores the portal and server
 * addresses, the user and the protected password in the configuration. It activates the station
 * with the given key only when the saved station state is not yet activated, then sends a
 * heartbeat and lists the top of the remote folder over WebDAV. Activation writes RemotePath into
 * the configuration, so the configuration is read again before the WebDAV client is built. Exit
 * code 2 means too few arguments, 1 a portal error or a failed connection, and 0 success.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CysaNex.Provider;

namespace CysaNex.Example;

/// <summary>
/// Exemplo de chamador: grava a configuração, ativa a estação no portal (só na primeira vez), manda o
/// heartbeat e lista a pasta remota no servidor.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 5)
        {
            Console.Error.WriteLine("Uso: CysaNex.Example <url do portal> <url do servidor> <usuário> <senha> <chave de ativação>");
            return 2;
        }

        // The password is written only in protected form under PasswordDpapi;
        // AppConfig.GetPassword turns it back into plain text when the WebDAV client is built
        // below.
        AppConfig.Set(new Dictionary<string, string?>
        {
            ["PortalUrl"] = args[0],
            ["ServerUrl"] = args[1],
            ["User"] = args[2],
            ["PasswordDpapi"] = AppConfig.Protect(args[3]),
        });
        var cfg = AppConfig.Read();

        try
        {
            using var portal = PortalClient.FromConfig(cfg);
            var station = StationState.Load();
            if (!station.IsActivated)
            {
                var activation = await portal.ActivateAsync(args[4]);
                station.Token = activation.StationToken;
                station.ClientName = activation.ClientName;
                station.ActivatedAt = DateTime.UtcNow;
                station.Save();
                AppConfig.Set(new Dictionary<string, string?> { ["RemotePath"] = activation.RemotePath });
                cfg = AppConfig.Read();
            }

            var beat = await portal.HeartbeatAsync(station.Token ?? "");
            ProviderLog.Info($"Cliente {beat.ClientName}; próximo heartbeat em {beat.HeartbeatSeconds} s; " +
                (beat.Update is { } update ? $"atualização {update.Version} disponível: {update.Notes}" : "sem atualização."));
        }
        catch (PortalClient.PortalException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }

        // When no activation ever stored a RemotePath, the client works on an empty remote path.
        using var dav = new WebDavClient(cfg["ServerUrl"], cfg.GetValueOrDefault("RemotePath", ""), cfg["User"],
            AppConfig.GetPassword(cfg));
        if (!await dav.TestConnectionAsync())
        {
            Console.Error.WriteLine($"Não foi possível conectar a {cfg["ServerUrl"]} (usuário, senha ou pasta remota?).");
            return 1;
        }
        foreach (var item in await dav.ListAsync(""))
        {
            Console.WriteLine($"{(item.IsDirectory ? "pasta  " : "arquivo")} {item.Size,10} {item.LastModified:yyyy-MM-dd HH:mm} {item.RelativePath}");
        }
        return 0;
    }
}
