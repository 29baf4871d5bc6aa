using System;
using System.Collections.Generic;

namespace OA_Launcher.Services
{
    /// <summary>
    /// Manifest info for computing overall image pull progress.
    /// Layer names and sizes from the image manifest.
    /// </summary>
    public class ImageManifestInfo
    {
        public List<(string Name, long Size)> Layers { get; set; } = new();
        public long TotalSize { get; set; }
    }

    /// <summary>
    /// Computes overall pull progress (0-100) from docker pull output.
    /// Orders layer IDs by first appearance and tracks completion when lines contain "Download complete", "Pull complete", "Already exists" or "Extracting".
    /// </summary>
    public class DockerPullProgressParser
    {
        private readonly ImageManifestInfo _manifest;
        private readonly Dictionary<string, int> _layerIdToIndex = new();
        private readonly HashSet<int> _completedLayers = new();
        private int _nextLayerIndex;

        /// <summary>
        /// Creates a parser for the given image manifest. When manifest is null, progress is not computed (returns 0).
        /// </summary>
        /// <param name="manifest">Image manifest, or null to disable progress.</param>
        public DockerPullProgressParser(ImageManifestInfo? manifest)
        {
            _manifest = manifest ?? new ImageManifestInfo();
        }

        /// <summary>
        /// Parses a single output line from docker pull (e.g. "4aad92c9da6a: Download complete")
        /// and returns current progress 0-100, bytes downloaded so far, and total bytes from manifest.
        /// Config digest and lines without layer progress are ignored for layer tracking.
        /// </summary>
        public (int Percent, long BytesDownloaded, long TotalBytes) ParseLine(string? line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return GetCurrentProgress();

            var trimmed = line.Trim();
            var colonIndex = trimmed.IndexOf(':');
            if (colonIndex <= 0) return GetCurrentProgress();

            // Text before the first colon counts as a layer ID when it is docker's 12-digit short
            // hex ID; other lines ("Using default tag: latest", "latest: Pulling from …",
            // "Digest: …", "Status: …") take no slot. The first N distinct IDs claim the N
            // manifest layers in order of appearance, not by digest.
            var layerId = trimmed[..colonIndex].Trim();
            if (layerId.Length != 12 || !layerId.All(Uri.IsHexDigit)) return GetCurrentProgress();
            var statusPart = trimmed[(colonIndex + 1)..].Trim();

            if (!_layerIdToIndex.TryGetValue(layerId, out var index))
            {
                // Once every manifest slot is taken, new IDs are ignored.
                if (_nextLayerIndex >= _manifest.Layers.Count)
                    return GetCurrentProgress(); // config digest or unknown layer
                index = _nextLayerIndex++;
                _layerIdToIndex[layerId] = index;
            }

            // A layer counts as done from its first completion or "Extracting" line and stays
            // counted. "Downloading" lines add no partial bytes.
            if (statusPart.Contains("Download complete", StringComparison.OrdinalIgnoreCase) ||
                statusPart.Contains("Pull complete", StringComparison.OrdinalIgnoreCase) ||
                statusPart.Contains("Already exists", StringComparison.OrdinalIgnoreCase) ||
                statusPart.Contains("Extracting", StringComparison.OrdinalIgnoreCase))
            {
                _completedLayers.Add(index);
            }

            return GetCurrentProgress();
        }

        private (int Percent, long BytesDownloaded, long TotalBytes) GetCurrentProgress()
        {
            var total = _manifest.TotalSize;
            // A null manifest gives TotalSize 0, so progress stays at (0, 0, 0).
            if (total <= 0) return (0, 0L, 0L);

            long downloaded = 0;
            for (var i = 0; i < _manifest.Layers.Count; i++)
            {
                if (_completedLayers.Contains(i))
                    downloaded += _manifest.Layers[i].Size;
            }

            // Example: with layers of 30 and 70 bytes and a total of 100, completing the first
            // gives 30. Division truncates, and Min caps the result at 100 if the layer sizes
            // exceed TotalSize.
            var percent = (int)Math.Min(100, (downloaded * 100) / total);
            return (percent, downloaded, total);
        }

        /// <summary>Resets state for a new pull operation (reuse parser for same manifest).</summary>
        public void Reset()
        {
            // The manifest is kept. Only the layer mapping and completion state restart.
            _layerIdToIndex.Clear();
            _completedLayers.Clear();
            _nextLayerIndex = 0;
        }
    }
}
