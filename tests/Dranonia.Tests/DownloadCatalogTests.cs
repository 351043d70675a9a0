/*
 * Tests DownloadCatalog.ReadPublished by building manifest JSON from two helpers that have valid
 * defaults, then changing one part per case. A good published manifest for the requested platform
 * yields a dictionary of artifacts keyed by id. Any single bad part makes the whole read throw
 * InvalidDataException rather than dropping the offending artifact.
 */
using Dranonia.Core.Downloads;

namespace Dranonia.Tests;

public sealed class DownloadCatalogTests
{
    /// <summary>
    /// 64 characters is the length of a hex SHA-256 digest, and this value is every artifact's
    /// default digest.
    /// </summary>
    private static readonly string Digest = new('a', 64);

    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON, and only {{...}} interpolates.
    /// </summary>
    private static string Manifest(string artifacts, string status = "published", string platform = "linux-x64") =>
        $$"""{"schemaVersion":1,"status":"{{status}}","platform":"{{platform}}","artifacts":[{{artifacts}}]}""";

    /// <summary>
    /// An empty digest argument selects the shared Digest, so a caller passes one only to override
    /// it.
    /// </summary>
    private static string Artifact(string id = "comfy", string digest = "", string source = "https://example.invalid/a.zip", long length = 10) =>
        $$"""{"id":"{{id}}","version":"1.0","length":{{length}},"sha256":"{{(digest.Length > 0 ? digest : Digest)}}","sources":["{{source}}"]}""";

    [Fact]
    public void PublishedManifestListsItsArtifacts()
    {
        // The second artifact's digest is uppercase, so hex case is accepted. The lookup by
        // "COMFY" below shows that keys compare without regard to case.
        var artifacts = DownloadCatalog.ReadPublished(Manifest(Artifact() + "," + Artifact("model", Digest.ToUpperInvariant())), "linux-x64");

        Assert.Equal(["comfy", "model"], artifacts.Keys.Order());
        Assert.Equal(("1.0", 10L, new Uri("https://example.invalid/a.zip")), (artifacts["COMFY"].Version, artifacts["comfy"].Length, artifacts["comfy"].Sources.Single()));
    }

    [Theory]
    [InlineData("draft", "linux-x64", "ok")]
    [InlineData("published", "Linux-x64", "ok")]
    [InlineData("published", "linux-x64", "short-digest")]
    [InlineData("published", "linux-x64", "http")]
    [InlineData("published", "linux-x64", "empty-length")]
    [InlineData("published", "linux-x64", "duplicate")]
    [InlineData("published", "linux-x64", "none")]
    public void AnyBadPartRejectsTheManifest(string status, string platform, string artifacts)
    {
        // Each case breaks exactly one rule: a draft status, a platform that differs from the
        // requested one only by case, a 3-character digest, a plain-HTTP source, zero length, ids
        // "tool" and "Tool" colliding, or no artifacts at all.
        var body = artifacts switch
        {
            "short-digest" => Artifact(digest: "abc"),
            "http" => Artifact(source: "http://example.invalid/a.zip"),
            "empty-length" => Artifact(length: 0),
            "duplicate" => Artifact("tool") + "," + Artifact("Tool"),
            "none" => "",
            _ => Artifact()
        };

        Assert.Throws<InvalidDataException>(() => DownloadCatalog.ReadPublished(Manifest(body, status, platform), "linux-x64"));
    }
}
