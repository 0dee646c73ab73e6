// Stand-in for the update service (UpdateServiceUrl): ProductUpdate answers from the package files in packages/,
// named "{product}_{major}.{minor}.{patch}[.{build}][.ext]", newest first, and serves those files under /packages/.
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using GarvoNia.Updates.Objects;
using static CloudStandIn.ServiceStackJson;

namespace CloudStandIn;

public static class UpdateService
{
    private static readonly Regex PackageName = new(@"^(.+)_(\d+)\.(\d+)\.(\d+)(?:\.(\d+))?(?:\.[^.\d][^.]*)?$");

    public static void Map(WebApplication app, string folder)
    {
        Directory.CreateDirectory(folder);
        app.MapGet("/json/reply/ProductUpdate", (HttpRequest r) =>
        {
            var updates = Directory.EnumerateFiles(folder)
                .Select(file => (File: file, Match: PackageName.Match(Path.GetFileName(file))))
                .Where(p => p.Match.Success && string.Equals(p.Match.Groups[1].Value, r.Query["Product"], StringComparison.OrdinalIgnoreCase))
                .Select(p => new ProductUpdateDetail
                {
                    MajorVersion = int.Parse(p.Match.Groups[2].Value), MinorVersion = int.Parse(p.Match.Groups[3].Value), PatchVersion = int.Parse(p.Match.Groups[4].Value),
                    BuildNumber = p.Match.Groups[5].Success ? int.Parse(p.Match.Groups[5].Value) : null,
                    PackageUri = new Uri($"{BaseUrl(r)}/packages/{Uri.EscapeDataString(Path.GetFileName(p.File))}"),
                    PackageHash = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(p.File))),
                })
                .OrderByDescending(u => (u.MajorVersion, u.MinorVersion, u.PatchVersion, u.BuildNumber ?? 0)).ToList();
            if (bool.TryParse(r.Query["NewestVersionOnly"], out var newestOnly) && newestOnly)
                updates = updates.Take(1).ToList();
            return Dto(new ProductUpdateResponse { ProductUpdates = updates });
        });
        app.MapGet("/packages/{file}", (string file) =>
            File.Exists(Path.Combine(folder, file)) ? Results.File(Path.Combine(folder, file), "application/octet-stream") : Results.NotFound());
    }
}
