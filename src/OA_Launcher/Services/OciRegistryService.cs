/*
 * Queries an OCI/Docker v2 registry over HTTP to list an image's tags, pick the tag with the
 * highest numeric version, or total the layer sizes of a tag's manifest. Every request builds its
 * URL from NormalizeRegistryBaseUrl and a trimmed image name, and uses a fresh HttpClient from
 * CreateRegistryHttpClient with optional Basic auth. Each public operation runs inside
 * TracingUtility.TraceOperationAsync and records its inputs and results as span tags.
 * GetHighestSemverTagAsync builds on ListImageTagsAsync and TryParseLooseImageVersion.
 * GetManifestInfoAsync parses a single-platform manifest directly, or picks a linux entry from a
 * list or index and fetches that manifest by digest.
 */
using System.Text.Json;
using OpenTelemetry.Trace;

namespace OA_Launcher.Services;

/// <summary>
/// HTTP client for OCI-compliant container registries.
/// </summary>
public class OciRegistryService
{
    /// <summary>
    /// Lists repository tags for an image via the Docker Registry HTTP API V2.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListImageTagsAsync(
        string registryUrl,
        string imageName,
        string? username = null,
        string? passwordOrToken = null,
        CancellationToken cancellationToken = default)
    {
        return await TracingUtility.TraceOperationAsync<IReadOnlyList<string>>(
            "OciRegistryService.ListImageTags",
            async activity =>
            {
                // These tags are set before any request is made, so they are already on the span
                // if a later step throws.
                activity?.SetTag("registry.url", registryUrl);
                activity?.SetTag("registry.image", imageName);

                var baseUrl = NormalizeRegistryBaseUrl(registryUrl);
                // Only outer whitespace and slashes are removed: " /org/app/ " becomes "org/app",
                // and inner slashes of nested repository paths stay.
                var name = imageName.Trim().Trim('/');
                var url = $"{baseUrl}/v2/{name}/tags/list";

                // The client is disposed when the lambda finishes, so headers set on it affect
                // only this request.
                using var client = CreateRegistryHttpClient(username, passwordOrToken);

                var response = await client.GetAsync(url, cancellationToken);
                // A non-success status such as 401 or 404 throws HttpRequestException instead of
                // parsing the error body.
                response.EnsureSuccessStatusCode();

                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
                // A body with no "tags" property, or with "tags" set to null, yields an empty list
                // rather than an error.
                if (!doc.RootElement.TryGetProperty("tags", out var tagsElement) || tagsElement.ValueKind != JsonValueKind.Array)
                {
                    return Array.Empty<string>();
                }

                var list = new List<string>();
                foreach (var t in tagsElement.EnumerateArray())
                {
                    // Null and blank entries are dropped, and kept tags are trimmed.
                    var s = t.GetString();
                    if (!string.IsNullOrWhiteSpace(s))
                        list.Add(s.Trim());
                }

                // The count is taken after filtering, so it can be lower than the array length in
                // the response.
                activity?.SetTag("registry.tags_count", list.Count);
                return list;
            });
    }

    /// <summary>
    /// Highest numeric version among tags; tags with equal versions are ordered by ordinal tag comparison.
    /// Tags that cannot be parsed (such as <c>latest</c>) are skipped.
    /// </summary>
    public async Task<string?> GetHighestSemverTagAsync(
        string registryUrl,
        string imageName,
        string? username = null,
        string? passwordOrToken = null,
        CancellationToken cancellationToken = default)
    {
        return await TracingUtility.TraceOperationAsync(
            "OciRegistryService.GetHighestSemverTag",
            async activity =>
            {
                activity?.SetTag("registry.url", registryUrl);
                activity?.SetTag("registry.image", imageName);

                // Listing errors propagate unchanged; an empty tag list returns null without any
                // parsing.
                var tags = await ListImageTagsAsync(registryUrl, imageName, username, passwordOrToken, cancellationToken);
                if (tags.Count == 0)
                    return null;

                string? best = null;
                Version? bestVer = null;
                foreach (var tag in tags)
                {
                    // Tags that do not parse, such as "latest" or "main", are skipped; if none
                    // parse, best stays null.
                    if (!TryParseLooseImageVersion(tag, out var v))
                        continue;

                    // Example: "1.2", "1.2.0" and "1.2.0-rc1" parse to 1.2, 1.2.0 and 1.2.0.
                    // Version(1,2) is lower than 1.2.0 because its missing build part counts as
                    // -1. The tie between the last two goes to the ordinally greater tag,
                    // "1.2.0-rc1", because it is "1.2.0" plus extra characters.
                    if (bestVer == null || v > bestVer || (v == bestVer && string.Compare(tag, best, StringComparison.Ordinal) > 0))
                    {
                        bestVer = v;
                        best = tag;
                    }
                }

                // "none" marks the span when no tag parsed.
                activity?.SetTag("registry.highest_tag", best ?? "none");

                return best;
            });
    }

    private static string NormalizeRegistryBaseUrl(string registryUrl)
    {
        return (registryUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? registryUrl
            : $"https://{registryUrl}").TrimEnd('/');
    }

    private static HttpClient CreateRegistryHttpClient(string? username, string? passwordOrToken)
    {
        var client = new HttpClient();
        client.DefaultRequestHeaders.Add("User-Agent", "PELDETEC-Launcher/1.0");
        // This limit covers each whole request, including reading the response body.
        client.Timeout = TimeSpan.FromSeconds(60);

        // The Basic header is added only when both values are non-blank; if either is missing, the
        // request goes out anonymously.
        if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(passwordOrToken))
        {
            // The credentials are joined as "username:passwordOrToken", UTF-8 encoded, then
            // Base64'd, which is the standard Basic scheme encoding.
            var authBytes = System.Text.Encoding.UTF8.GetBytes($"{username}:{passwordOrToken}");
            var authValue = Convert.ToBase64String(authBytes);
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", authValue);
        }

        return client;
    }

    /// <summary>
    /// Both single-platform manifest types and both list/index types are offered, so the registry
    /// may answer with either shape; GetManifestInfoAsync handles both.
    /// </summary>
    private static readonly string[] ManifestAcceptTypes =
    [
        "application/vnd.docker.distribution.manifest.v2+json",
        "application/vnd.docker.distribution.manifest.list.v2+json",
        "application/vnd.oci.image.manifest.v1+json",
        "application/vnd.oci.image.index.v1+json"
    ];

    /// <summary>
    /// Normalizes common tag shapes: <c>v1.2.3-beta.3</c>, <c>1.2.3-beta.3</c>, etc.
    /// Ignores <c>latest</c>. Prerelease and build suffixes are dropped from the parsed <see cref="Version"/>.
    /// </summary>
    public static bool TryParseLooseImageVersion(string tag, out Version version)
    {
        // Every false return leaves version as 0.0.0.
        version = new Version(0, 0, 0);
        try
        {
            var t = tag.Trim();
            if (t.Equals("latest", StringComparison.OrdinalIgnoreCase))
                return false;

            // Only one leading 'v' or 'V' is removed.
            if (t.StartsWith('v') || t.StartsWith('V'))
                t = t.Substring(1);

            // Cutting at the dash first also drops any build suffix after it: "v1.2.3-beta.3+abc"
            // becomes "1.2.3".
            var dash = t.IndexOf('-');
            if (dash >= 0)
                t = t.Substring(0, dash);

            // This handles a build suffix with no prerelease, e.g. "1.2.3+build.5" becomes
            // "1.2.3".
            var plus = t.IndexOf('+');
            if (plus >= 0)
                t = t.Substring(0, plus);

            if (string.IsNullOrWhiteSpace(t))
                return false;

            // Version needs two to four numeric parts. Tags such as "7", "1.2.3.4.5" or "abc"
            // throw, and the catch turns that into false.
            version = new Version(t);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Gets manifest info including layer count and total size.
    /// </summary>
    public async Task<ImageManifestInfo> GetManifestInfoAsync(
        string registryUrl,
        string imageName,
        string tag,
        string? username = null,
        string? passwordOrToken = null,
        CancellationToken cancellationToken = default)
    {
        return await TracingUtility.TraceOperationAsync(
            "OciRegistryService.GetManifestInfo",
            async activity =>
            {
                activity?.SetTag("registry.url", registryUrl);
                activity?.SetTag("registry.image", imageName);
                activity?.SetTag("registry.tag", tag);

                var baseUrl = NormalizeRegistryBaseUrl(registryUrl);
                var name = imageName.Trim().Trim('/');
                // The tag is escaped for the path; the image name is inserted as trimmed.
                var url = $"{baseUrl}/v2/{name}/manifests/{Uri.EscapeDataString(tag)}";

                using var client = CreateRegistryHttpClient(username, passwordOrToken);
                // The four types go out as one comma-separated Accept value;
                // TryAddWithoutValidation skips header parsing of the combined string.
                client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", string.Join(", ", ManifestAcceptTypes));

                var response = await client.GetAsync(url, cancellationToken);
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync(cancellationToken);
                using var doc = JsonDocument.Parse(content);
                
                // Check if this is a manifest list or a direct manifest
                var root = doc.RootElement;
                // A response without Content-Type gives an empty string, so only the "manifests"
                // property check can then detect a list.
                var contentType = response.Content.Headers.ContentType?.MediaType ?? "";
                
                ImageManifestInfo result;
                
                // If it's a manifest list/index, resolve to the platform-specific manifest
                if (contentType.Contains("manifest.list") || contentType.Contains("index") || root.TryGetProperty("manifests", out _))
                {
                    // The normalised base URL and trimmed name are passed on, so the second
                    // request targets the same repository.
                    result = await ResolveManifestListAsync(
                        baseUrl, name, root, username, passwordOrToken, cancellationToken);
                }
                else
                {
                    result = ParseImageManifest(root);
                }

                // For a list, these counts come from the resolved platform manifest, not from the
                // index.
                activity?.SetTag("registry.layers_count", result.Layers.Count);
                activity?.SetTag("registry.total_size", result.TotalSize);

                return result;
            });
    }

    /// <summary>
    /// Resolves a manifest list (multi-arch index) to the linux/amd64 (or native arch) platform manifest.
    /// </summary>
    private static async Task<ImageManifestInfo> ResolveManifestListAsync(
        string baseUrl,
        string imageName,
        JsonElement root,
        string? username,
        string? passwordOrToken,
        CancellationToken cancellationToken)
    {
        // Get the manifests array from the manifest list
        if (!root.TryGetProperty("manifests", out var manifests))
        {
            throw new InvalidOperationException("Manifest list has no manifests array");
        }

        // Determine target architecture based on host
        var (targetOs, targetArch) = GetTargetPlatform();
        
        JsonElement? matchingManifest = null;
        
        foreach (var manifest in manifests.EnumerateArray())
        {
            if (manifest.TryGetProperty("platform", out var platform))
            {
                // In this first pass, entries without a "platform" object are skipped. A platform
                // missing "os" or "architecture" defaults to linux or amd64.
                var os = platform.TryGetProperty("os", out var osEl) ? osEl.GetString() : "linux";
                var arch = platform.TryGetProperty("architecture", out var archEl) ? archEl.GetString() : "amd64";
                
                // Match target platform
                if (string.Equals(os, targetOs, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(arch, targetArch, StringComparison.OrdinalIgnoreCase))
                {
                    matchingManifest = manifest;
                    break;
                }
            }
        }
        
        // Fallback to linux/amd64 or linux/arm64 if no match found
        if (!matchingManifest.HasValue)
        {
            // Fallback pass: the first linux entry with amd64 or arm64 wins, regardless of host.
            // Here an entry with no platform counts as linux/amd64. Example: on an arm64 host with
            // an index holding only linux/amd64, the first pass finds nothing and this pass picks
            // amd64.
            foreach (var manifest in manifests.EnumerateArray())
            {
                var os = manifest.TryGetProperty("platform", out var platform) && platform.TryGetProperty("os", out var osElement)
                    ? osElement.GetString()
                    : "linux";
                var arch = manifest.TryGetProperty("platform", out var archPlatform) && archPlatform.TryGetProperty("architecture", out var archElement)
                    ? archElement.GetString()
                    : "amd64";

                if (string.Equals(os, "linux", StringComparison.OrdinalIgnoreCase) &&
                    (string.Equals(arch, "amd64", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(arch, "arm64", StringComparison.OrdinalIgnoreCase)))
                {
                    matchingManifest = manifest;
                    break;
                }
            }
        }

        // This also throws when the chosen entry has no "digest".
        if (!matchingManifest.HasValue || !matchingManifest.Value.TryGetProperty("digest", out var digestElement))
        {
            throw new InvalidOperationException("No matching platform manifest found");
        }

        var digest = digestElement.GetString() ?? "";
        // The digest, e.g. "sha256:<hex>", is used unescaped as the manifest reference.
        var platformUrl = $"{baseUrl}/v2/{imageName}/manifests/{digest}";
        
        using var client = CreateRegistryHttpClient(username, passwordOrToken);
        client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", string.Join(", ", ManifestAcceptTypes));

        var response = await client.GetAsync(platformUrl, cancellationToken);
        response.EnsureSuccessStatusCode();

        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        using var doc = JsonDocument.Parse(content);
        
        return ParseImageManifest(doc.RootElement);
    }

    /// <summary>
    /// Gets the target OS and architecture based on the current platform.
    /// </summary>
    private static (string os, string arch) GetTargetPlatform()
    {
        // Any architecture other than Arm64, including X86 and Arm, maps to "amd64".
        var arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
            _ => "amd64"
        };
        
        return ("linux", arch);
    }

    private static ImageManifestInfo ParseImageManifest(JsonElement root)
    {
        var result = new ImageManifestInfo();
        
        // With no "layers" property, the newly constructed result is returned with no layers
        // added.
        if (root.TryGetProperty("layers", out var layers))
        {
            foreach (var layer in layers.EnumerateArray())
            {
                var digest = layer.TryGetProperty("digest", out var d) ? d.GetString() ?? "" : "";
                // A layer without "size" is recorded with size 0.
                var size = layer.TryGetProperty("size", out var s) ? s.GetInt64() : 0;
                
                // Layers without a digest are left out entirely, so their size is not counted
                // either.
                if (!string.IsNullOrEmpty(digest))
                {
                    result.Layers.Add((digest, size));
                    // Zero or negative sizes are still listed as layers but add nothing to
                    // TotalSize.
                    if (size > 0)
                    {
                        result.TotalSize += size;
                    }
                }
            }
        }

        return result;
    }
}
