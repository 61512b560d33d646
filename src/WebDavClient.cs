using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace CysaNex.Provider;

/// <summary>
/// WebDAV client for one remote folder: every relative path resolves under the base URL built in
/// the constructor, and every request carries Basic credentials.
/// </summary>
public class WebDavClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _rootPath;

    // HttpClient deixado sem timeout vai ficar pendurado para sempre quando a
    // conexão morre (desligar Wi-Fi/VPN, cabo de rede puxado, Nextcloud
    // reiniciando). O opt-out-of-sync deixa de funcionar porque o await do
    // RalradorFileSystem nunca retorna, o arquivo não é renomeado e o
    // "CysaNex" reaparece. CancelAfter num CTS vinculado é mais confiável que
    // HttpClient.Timeout: este último também cobre o Stream.CopyToAsync das
    // respostas e se comporta diferente em .NET 8 (levanta TimeoutException em
    // vez de OperationCanceledException).
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan LongTimeout    = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan UploadTimeout  = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Sends with a per-request deadline, 60 s unless given. The linked source is disposed when
    /// this returns, so with ResponseHeadersRead the deadline ends at the headers and a later body
    /// read is bounded only by the caller's token.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken ct,
        TimeSpan? timeout = null,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        var limit = timeout ?? DefaultTimeout;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(limit);

        try
        {
            return await _http.SendAsync(request, completion, cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // CancelAfter estourou, não o caller. Converte em TimeoutException
            // em vez de deixar o falso "sync cancelado" subir.
            throw new TimeoutException(
                $"{request.Method} sem resposta do servidor em {limit.TotalSeconds:N0} s " +
                $"({request.RequestUri?.AbsolutePath}).");
        }
    }

    private const string PropfindBody = """
        <?xml version="1.0" encoding="utf-8"?>
        <D:propfind xmlns:D="DAV:">
          <D:prop>
            <D:displayname/>
            <D:getlastmodified/>
            <D:creationdate/>
            <D:getcontentlength/>
            <D:resourcetype/>
            <D:getetag/>
          </D:prop>
        </D:propfind>
        """;

    public WebDavClient(string serverUrl, string remotePath, string user, string password)
    {
        // Example: remotePath "/Docs/" gives _rootPath "Docs" and a base URL ending in
        // ".../files/{escaped user}/Docs". The user segment is escaped, but _rootPath is inserted
        // as given.
        _rootPath = remotePath.Trim('/');
        // Nextcloud WebDAV endpoint: /remote.php/dav/files/{user}/{path}
        _baseUrl = $"{serverUrl.TrimEnd('/')}/remote.php/dav/files/{Uri.EscapeDataString(user)}/{_rootPath}";

        var handler = new HttpClientHandler();

        _http = new HttpClient(handler)
        {
            // HttpClient.Timeout is NEVER used: it also caps the body stream,
            // which would kill legitimate long downloads/uploads. SendAsync
            // applies DefaultTimeout per request on the headers phase.
            Timeout = Timeout.InfiniteTimeSpan
        };

        // "user:password" is encoded as UTF-8 and then Base64. As a default header it goes out
        // with every request, without waiting for an authentication challenge.
        var cred = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}"));
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", cred);
        _http.DefaultRequestHeaders.Add("Depth", "1");
    }

    /// <summary>Lista o conteúdo de uma pasta via PROPFIND depth=1.</summary>
    public async Task<List<WebDavItem>> ListAsync(string relativePath, CancellationToken ct = default)
    {
        var url = BuildUrl(relativePath);
        var req = new HttpRequestMessage(new HttpMethod("PROPFIND"), url)
        {
            Content = new StringContent(PropfindBody, Encoding.UTF8, "application/xml")
        };
        req.Headers.Add("Depth", "1");

        using var resp = await SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();

        var xml = await resp.Content.ReadAsStringAsync(ct);
        return ParsePropfind(xml, relativePath);
    }

    /// <summary>Testa se credenciais/caminho remoto estão válidos.</summary>
    public async Task<bool> TestConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            var req = new HttpRequestMessage(new HttpMethod("PROPFIND"), _baseUrl)
            {
                Content = new StringContent(PropfindBody, Encoding.UTF8, "application/xml")
            };
            req.Headers.Add("Depth", "0");
            using var resp = await SendAsync(req, ct);
            return resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.MultiStatus;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Baixa um arquivo remoto para o stream informado.
    ///
    /// <para><paramref name="ifMatchEtag"/>: se informado, o GET vai com
    /// <c>If-Match</c> e, em todo caso, o <c>ETag</c> da resposta é conferido. Se o
    /// servidor não honrou a precondição (válido pela RFC, mas alguns proxies
    /// ignoram) ou entregou uma versão diferente, lança
    /// <see cref="ServerVersionChangedException"/>. Isso fecha a janela entre o
    /// PROPFIND que planejou o sync e o GET que busca o conteúdo: sem isso o LOCAL
    /// gravava o arquivo novo carimbado com a MTime antiga do plano, e o milissegundo
    /// perdido virava a fonte do pânico do RemoteNewer.</para>
    /// </summary>
    public async Task DownloadAsync(
        string relativePath,
        Stream destination,
        long offset = 0,
        long length = -1,
        IProgress<long>? progress = null,
        CancellationToken ct = default,
        string? ifMatchEtag = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, BuildUrl(relativePath));
        // The Range end is inclusive: offset 100 and length 50 send bytes=100-149. A positive
        // offset with length <= 0 asks for everything from the offset on. Offset 0 with length -1
        // sends no Range header.
        if (offset > 0 || length > 0)
        {
            req.Headers.Range = new RangeHeaderValue(offset, length > 0 ? offset + length - 1 : null);
        }
        if (ifMatchEtag is not null)
            // Caracteres inválidos num ETag não devem virar HttpRequestException
            // antes do servidor responder: vira contrato e cai no catch do sync.
            req.Headers.TryAddWithoutValidation("If-Match", "\"" + ifMatchEtag + "\"");

        using var response = await SendAsync(req, ct, completion: HttpCompletionOption.ResponseHeadersRead);

        // 412: o servidor recusou o If-Match, a versão remota mudou.
        if (response.StatusCode == HttpStatusCode.PreconditionFailed)
            throw new ServerVersionChangedException(relativePath, ifMatchEtag);

        // This runs after the 412 test. Otherwise a refused If-Match would surface as
        // HttpRequestException rather than ServerVersionChangedException.
        response.EnsureSuccessStatusCode();

        var servedEtag = response.Headers.ETag?.Tag?.Trim('"');
        // A response without an ETag is accepted. Only a present, different value counts as a
        // changed version, compared ordinally without quotes.
        if (ifMatchEtag is not null
            && !string.IsNullOrEmpty(servedEtag)
            && !string.Equals(servedEtag, ifMatchEtag, StringComparison.Ordinal))
        {
            throw new ServerVersionChangedException(relativePath, ifMatchEtag, servedEtag);
        }

        using var stream = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[1024 * 256];
        long written = 0;
        int read;
        // Progress reports the running total, not the chunk size. With 256 KiB reads, a 600 KiB
        // file reports 262144, 524288 and 614400.
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
            written += read;
            progress?.Report(written);
        }
    }

    /// <summary>Remove um arquivo ou pasta (vai para a lixeira do Nextcloud).</summary>
    public async Task DeleteAsync(string relativePath, CancellationToken ct = default)
    {
        var req = new HttpRequestMessage(HttpMethod.Delete, BuildUrl(relativePath));
        // Uma pasta se apaga inteira: sem isso valeria o Depth 1 padrão do cliente.
        req.Headers.Add("Depth", "infinity");
        using var resp = await SendAsync(req, ct, timeout: LongTimeout);
        // A missing item counts as already deleted, so repeating a delete succeeds.
        if (resp.StatusCode == HttpStatusCode.NotFound) return;
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Baixa um arquivo em memória.</summary>
    public async Task<byte[]> DownloadBytesAsync(string relativePath, CancellationToken ct = default)
    {
        using var ms = new MemoryStream();
        await DownloadAsync(relativePath, ms, ct: ct);
        return ms.ToArray();
    }

    /// <summary>Move/renomeia um item no servidor.</summary>
    public async Task MoveAsync(string fromRelativePath, string toRelativePath, CancellationToken ct = default)
    {
        var req = new HttpRequestMessage(new HttpMethod("MOVE"), BuildUrl(fromRelativePath));
        req.Headers.Add("Destination", BuildUrl(toRelativePath));
        // Overwrite "T" lets the move replace an existing item at the destination. A 404 for the
        // source returns without error, so the caller is not told that nothing moved.
        req.Headers.Add("Overwrite", "T");
        req.Headers.Add("Depth", "infinity");
        using var resp = await SendAsync(req, ct, timeout: LongTimeout);
        if (resp.StatusCode == HttpStatusCode.NotFound) return;
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Sobe um conteúdo ao servidor, criando-o ou atualizando-o.
    ///
    /// <para>Com <paramref name="ifMatchEtag"/> só sobrescreve exatamente essa versão;
    /// sem ele só cria. Um 412 volta como conflito.</para>
    /// </summary>
    public async Task<PutResult> PutAsync(
        string relativePath,
        Stream content,
        DateTime lastWriteUtc,
        string? ifMatchEtag,
        CancellationToken ct = default)
    {
        // lastWriteUtc is sent as whole Unix seconds, so 12.9 s past a second becomes 12. A
        // DateTime of Unspecified kind is read as local time by DateTimeOffset.
        var req = new HttpRequestMessage(HttpMethod.Put, BuildUrl(relativePath))
        {
            Content = new StreamContent(content)
        };

        if (ifMatchEtag is not null)
        {
            // Sobrescrever exatamente a versão observada: o 412 cobre o resto.
            req.Headers.TryAddWithoutValidation("If-Match", "\"" + ifMatchEtag + "\"");
        }
        else
        {
            // "Só crie, não sobrescreva": protege o caminho de criação.
            req.Headers.TryAddWithoutValidation("If-None-Match", "*");
        }

        // Nextcloud honors this; most other servers will just ignore the header.
        req.Headers.TryAddWithoutValidation("X-OC-MTime", new DateTimeOffset(lastWriteUtc).ToUnixTimeSeconds().ToString());

        // The 30-minute deadline also covers sending the whole body, because the upload happens
        // inside SendAsync.
        using var resp = await SendAsync(req, ct, timeout: UploadTimeout);

        // With If-None-Match "*", a 412 means the item already exists. With If-Match, it means the
        // server holds another version. Either way the caller gets Conflicted instead of an
        // exception.
        if (resp.StatusCode == HttpStatusCode.PreconditionFailed)
            return new PutResult(Conflicted: true);

        resp.EnsureSuccessStatusCode();

        // O ETag volta entre aspas; sem ele, usa o cabeçalho OC-ETag do Nextcloud.
        var etag = resp.Headers.ETag?.Tag;

        if (string.IsNullOrEmpty(etag) && resp.Headers.TryGetValues("OC-ETag", out var ocEtags))
            etag = ocEtags.FirstOrDefault();

        // ServerEtag is null when neither ETag nor OC-ETag came back.
        return new PutResult(Conflicted: false, ServerEtag: etag?.Trim('"'));
    }

    /// <summary>
    /// Returns null on 404. Passing "\0" as the requested path keeps the item itself in the parsed
    /// list, since the parser drops only the entry equal to the requested path. Statting the root
    /// still yields null, because an empty relative path is dropped.
    /// </summary>
    public async Task<WebDavItem?> StatAsync(string relativePath, CancellationToken ct = default)
    {
        var req = new HttpRequestMessage(new HttpMethod("PROPFIND"), BuildUrl(relativePath))
        {
            Content = new StringContent(PropfindBody, Encoding.UTF8, "application/xml")
        };
        // Depth 0: este item e nenhum dos filhos
        req.Headers.Remove("Depth");
        req.Headers.Add("Depth", "0");

        using var resp = await SendAsync(req, ct);

        if (resp.StatusCode == HttpStatusCode.NotFound)
            return null;

        resp.EnsureSuccessStatusCode();
        var xml = await resp.Content.ReadAsStringAsync(ct);
        return ParsePropfind(xml, "\0").FirstOrDefault();
    }

    /// <summary>
    /// Cria uma pasta. "Já existe" (405, a resposta obrigatória do MKCOL quando
    /// o recurso já está lá) é tratado como sucesso: a chamada faz parte da
    /// sincronia de pastas novas e tem que ser idempotente.
    /// </summary>
    public async Task MkColAsync(string relativePath, CancellationToken ct = default)
    {
        var req = new HttpRequestMessage(new HttpMethod("MKCOL"), BuildUrl(relativePath));
        using var resp = await SendAsync(req, ct);
        if (resp.StatusCode == HttpStatusCode.MethodNotAllowed) return;
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Parseia a resposta XML do PROPFIND.</summary>
    private List<WebDavItem> ParsePropfind(string xml, string requestedRelativePath)
    {
        var list = new List<WebDavItem>();
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("D", "DAV:");

        var nodes = doc.SelectNodes("//D:response", ns);
        if (nodes == null) return list;

        var baseUri = Uri.UnescapeDataString(new Uri(_baseUrl).AbsolutePath).TrimEnd('/');

        foreach (XmlNode node in nodes)
        {
            var hrefNode = node.SelectSingleNode("D:href", ns);
            if (hrefNode == null) continue;

            var href = hrefNode.InnerText.TrimEnd('/');

            // o href pode vir absoluto ("http://host/remote.php/dav/files/...") ou só o path;
            // compara-se sem escapes, como o caminho base
            var path = Uri.UnescapeDataString(href.StartsWith("/") ? href : new Uri(href).AbsolutePath);

            // Example: base path "/remote.php/dav/files/u/Docs" and href
            // "/remote.php/dav/files/u/Docs/a%20b.txt/" give "a b.txt". An href outside the base
            // keeps its whole path minus the leading slash.
            var relative = path.StartsWith(baseUri, StringComparison.OrdinalIgnoreCase)
                ? path[baseUri.Length..].TrimStart('/')
                : path.TrimStart('/');

            if (relative == requestedRelativePath.TrimStart('/') || relative.Equals("", StringComparison.Ordinal))
                continue;

            // Only the propstat whose status contains "200" is read. Properties the server reports
            // as missing sit in another propstat and are ignored, and an entry with no such block
            // is dropped.
            var propstat = node.SelectSingleNode("D:propstat[D:status[contains(.,'200')]]", ns);
            if (propstat == null) continue;

            var prop = propstat.SelectSingleNode("D:prop", ns);
            if (prop == null) continue;

            var isDir = prop.SelectSingleNode("D:resourcetype/D:collection", ns) != null;
            // Folders usually lack getcontentlength and get size 0. A missing or unparseable date
            // becomes the current UTC time.
            var size = ParseLong(prop.SelectSingleNode("D:getcontentlength", ns)?.InnerText);
            var modified = ParseDate(prop.SelectSingleNode("D:getlastmodified", ns)?.InnerText);
            var created = ParseDate(prop.SelectSingleNode("D:creationdate", ns)?.InnerText);
            var etag = prop.SelectSingleNode("D:getetag", ns)?.InnerText?.Trim('"');

            var name = Path.GetFileName(relative);
            if (string.IsNullOrEmpty(name)) continue;

            list.Add(new WebDavItem(name, relative, isDir, size, modified, created, etag));
        }

        return list;
    }

    private string BuildUrl(string relativePath)
    {
        if (string.IsNullOrEmpty(relativePath)) return _baseUrl;
        // Each segment is escaped on its own so "/" stays a separator, and empty segments vanish:
        // "a//b c/" becomes "a/b%20c". Null or empty maps to the base URL.
        var encoded = string.Join("/", relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.EscapeDataString));
        return _baseUrl + "/" + encoded;
    }

    private static long ParseLong(string? s) => long.TryParse(s, out var v) ? v : 0;

    private static DateTime ParseDate(string? s)
    {
        if (string.IsNullOrEmpty(s)) return DateTime.UtcNow;
        return DateTime.TryParse(s, out var v) ? v.ToUniversalTime() : DateTime.UtcNow;
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>Um item remoto lido do PROPFIND; datas em UTC, ETag sem aspas.</summary>
public sealed record WebDavItem(
    string Name,
    string RelativePath,
    bool IsDirectory,
    long Size,
    DateTime LastModified,
    DateTime Created,
    string? ETag);

/// <summary>Resultado do PUT: conflito (412) ou o ETag novo do servidor.</summary>
public sealed record PutResult(bool Conflicted, string? ServerEtag = null);

/// <summary>O servidor recusou o If-Match do GET ou entregou outra versão do arquivo.</summary>
public sealed class ServerVersionChangedException : Exception
{
    public ServerVersionChangedException(string path, string? expectedEtag, string? servedEtag = null)
        : base($"A versão de '{path}' mudou no servidor (ETag esperado: {expectedEtag ?? "nenhum"}, " +
               $"servido: {servedEtag ?? "desconhecido"}).")
    {
    }
}
