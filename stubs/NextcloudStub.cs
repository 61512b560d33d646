// Stand-in for a Nextcloud server's WebDAV files endpoint, /remote.php/dav/files/{user}/{path},
// serving a local folder to its one user: PROPFIND, GET, PUT, MKCOL, MOVE and DELETE.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace CysaNex.Stubs;

public sealed class NextcloudStub(string root, string user, string password)
{
    private const string Prefix = "/remote.php/dav/files/";
    private static readonly XNamespace D = "DAV:";
    private readonly string _authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}"));

    public void Map(WebApplication app) => app.MapMethods(Prefix + "{account}/{**path}",
        ["PROPFIND", "GET", "PUT", "MKCOL", "MOVE", "DELETE"], Handle);

    private async Task<IResult> Handle(HttpContext ctx, string account, string? path)
    {
        if (account != user || ctx.Request.Headers.Authorization.ToString() != _authorization)
        {
            return Results.Unauthorized();
        }
        path = (path ?? "").Trim('/');
        var full = Local(path);
        // PROPFIND ignores the request body and always answers the same fixed set of properties,
        // whereas a WebDAV server returns only the properties that the request names.
        return ctx.Request.Method switch
        {
            "PROPFIND" => Propfind(path, full, ctx.Request.Headers["Depth"].ToString() == "0"),
            "GET" => File.Exists(full)
                ? Results.File(full, "application/octet-stream", lastModified: File.GetLastWriteTimeUtc(full),
                    entityTag: EntityTagHeaderValue.Parse(ETag(new FileInfo(full))), enableRangeProcessing: true)
                : Results.NotFound(),
            "PUT" => await Put(ctx, full),
            "MKCOL" => MkCol(full),
            "MOVE" => Move(ctx, full),
            _ => Delete(full),
        };
    }

    private string Local(string path) => Path.GetFullPath(Path.Combine(root, path));

    private static bool Exists(string full) => File.Exists(full) || Directory.Exists(full);

    /// <summary>Derived from the modification time and size, so it changes with the content.</summary>
    private static string ETag(FileSystemInfo info)
        => $"\"{info.LastWriteTimeUtc.Ticks:x}-{(info as FileInfo)?.Length ?? 0:x}\"";

    private IResult Propfind(string path, string full, bool depthZero)
    {
        FileSystemInfo item = Directory.Exists(full) ? new DirectoryInfo(full) : new FileInfo(full);
        if (!item.Exists)
        {
            return Results.NotFound();
        }
        var items = new[] { (Path: path, Info: item) }.AsEnumerable();
        if (!depthZero && item is DirectoryInfo dir)
        {
            items = items.Concat(dir.EnumerateFileSystemInfos().Select(c => ((path + "/" + c.Name).TrimStart('/'), (FileSystemInfo)c)));
        }
        var xml = new XElement(D + "multistatus", new XAttribute(XNamespace.Xmlns + "d", D),
            items.Select(i => Response(i.Path, i.Info)));
        return Results.Content(xml.ToString(SaveOptions.DisableFormatting), "application/xml", Encoding.UTF8, 207);
    }

    private XElement Response(string path, FileSystemInfo info)
    {
        var isDir = info is DirectoryInfo;
        var href = Prefix + string.Join("/", new[] { user }.Concat(path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            .Select(Uri.EscapeDataString)) + (isDir ? "/" : "");
        var prop = new XElement(D + "prop",
            new XElement(D + "displayname", path == "" ? "" : info.Name),
            new XElement(D + "getlastmodified", info.LastWriteTimeUtc.ToString("R")),
            new XElement(D + "creationdate", info.CreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ")),
            isDir ? null : new XElement(D + "getcontentlength", ((FileInfo)info).Length),
            new XElement(D + "resourcetype", isDir ? new XElement(D + "collection") : null),
            new XElement(D + "getetag", ETag(info)));
        return new XElement(D + "response", new XElement(D + "href", href),
            new XElement(D + "propstat", prop, new XElement(D + "status", "HTTP/1.1 200 OK")));
    }

    private static async Task<IResult> Put(HttpContext ctx, string full)
    {
        var exists = File.Exists(full);
        var ifMatch = ctx.Request.Headers.IfMatch.ToString();
        if ((exists && ctx.Request.Headers.IfNoneMatch.ToString() == "*")
            || (ifMatch != "" && (!exists || ifMatch != ETag(new FileInfo(full)))))
        {
            return Results.StatusCode(412);
        }
        if (!Directory.Exists(Path.GetDirectoryName(full)))
        {
            return Results.Conflict();
        }
        await using (var file = File.Create(full))
        {
            await ctx.Request.Body.CopyToAsync(file);
        }
        if (long.TryParse(ctx.Request.Headers["X-OC-MTime"], out var mtime))
        {
            File.SetLastWriteTimeUtc(full, DateTimeOffset.FromUnixTimeSeconds(mtime).UtcDateTime);
        }
        var etag = ETag(new FileInfo(full));
        ctx.Response.Headers.ETag = etag;
        ctx.Response.Headers["OC-ETag"] = etag;
        return Results.StatusCode(exists ? 204 : 201);
    }

    private static IResult MkCol(string full)
    {
        if (Exists(full))
        {
            return Results.StatusCode(405);
        }
        if (!Directory.Exists(Path.GetDirectoryName(full)))
        {
            return Results.Conflict();
        }
        Directory.CreateDirectory(full);
        return Results.StatusCode(201);
    }

    private IResult Move(HttpContext ctx, string full)
    {
        var dest = Uri.UnescapeDataString(new Uri(ctx.Request.Headers["Destination"].ToString()).AbsolutePath);
        var own = Prefix + user + "/";
        if (!dest.StartsWith(own) || !Exists(full))
        {
            return Results.NotFound();
        }
        var target = Local(dest[own.Length..].Trim('/'));
        var replaced = Exists(target);
        // An absent Overwrite header refuses the replacement here, unlike WebDAV, where a MOVE
        // without that header acts as Overwrite: T.
        if (replaced && ctx.Request.Headers["Overwrite"].ToString() != "T")
        {
            return Results.StatusCode(412);
        }
        if (!Directory.Exists(Path.GetDirectoryName(target)))
        {
            return Results.Conflict();
        }
        Delete(target);
        if (Directory.Exists(full))
        {
            Directory.Move(full, target);
        }
        else
        {
            File.Move(full, target);
        }
        return Results.StatusCode(replaced ? 204 : 201);
    }

    private static IResult Delete(string full)
    {
        if (Directory.Exists(full))
        {
            Directory.Delete(full, recursive: true);
        }
        else if (File.Exists(full))
        {
            File.Delete(full);
        }
        else
        {
            return Results.NotFound();
        }
        return Results.NoContent();
    }
}
