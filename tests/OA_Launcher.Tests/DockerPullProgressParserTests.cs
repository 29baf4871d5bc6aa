/*
 * Checks that DockerPullProgressParser turns docker pull output into a percentage plus downloaded
 * and total bytes, based on the manifest's layer sizes.
 */
using OA_Launcher.Services;

namespace OA_Launcher.Tests;

public class DockerPullProgressParserTests
{
    // Ordinary pull output: the notice and status lines around the layers take no layer's slot.
    [Fact]
    public void OnlyLayerLinesCountTowardsProgress()
    {
        var parser = new DockerPullProgressParser(new ImageManifestInfo
        {
            Layers = [("sha256:aaa", 30), ("sha256:bbb", 70)],
            TotalSize = 100
        });
        parser.ParseLine("Using default tag: latest");
        parser.ParseLine("latest: Pulling from apps/service-appstore");
        // The ids in these lines do not match the manifest digests, yet completions add 30 and
        // then 70 bytes: 30 of 100, then 100 of 100.
        Assert.Equal((30, 30L, 100L), parser.ParseLine("4aad92c9da6a: Pull complete"));
        Assert.Equal((100, 100L, 100L), parser.ParseLine("0c2e3f1d7b88: Pull complete"));
        Assert.Equal((100, 100L, 100L), parser.ParseLine("Digest: sha256:1f2e3d4c5b6a"));
    }
}
