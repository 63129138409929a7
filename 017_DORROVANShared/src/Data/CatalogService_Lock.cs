namespace DORROVAN.Shared.Data;

using System.Text.Json;
using System.Text.Json.Nodes;

using DORROVAN.Shared.Services;

public partial class CatalogService
{
    internal enum IndexChange
    {
        Write,
        AlreadyDone,
        Refused
    }

    private enum MigrationResult
    {
        NotNeeded,
        Succeeded,
        Failed
    }

    public static class CatalogTypes
    {
        public const string GameProject = "projects";
        public const string ImageCollection = "imagecollections";
    }
}

public sealed record MarkdownDocSnapshot(string Markdown, int Version);

public class Play2dWidgetRecord
{
    [Newtonsoft.Json.JsonProperty("uid")]
    public string Uid = string.Empty;

    [Newtonsoft.Json.JsonProperty("name")]
    public string Name = string.Empty;

    // The widget's publishing recipe (display_spec + fonts + atlases + pack_timing) as JSON — the
    // @play2d runtime reconstructs a live widget from it, so a play2d asset embeds one per widget.
    [Newtonsoft.Json.JsonProperty("spec_json")]
    public string SpecJson = string.Empty;

    // The widget's canvas / hierarchy / states — the single source the @play2d runtime's authored
    // mode runs and the Edit surface's single editing surface adopts from the folder — so the two
    // never diverge. Empty for a widget whose stored canvas yields nothing.
    [Newtonsoft.Json.JsonProperty("edit_recipe_json")]
    public string? EditRecipeJson;
}

public class DuplicationProgress
{
    public int CurrentAsset { get; set; }
    public int TotalAssets { get; set; }
    public long BytesTransferred { get; set; }
    public long TotalBytes { get; set; }
    public int TotalAssetFilesCopied { get; set; }
    public double? EstimatedTimeRemaining { get; set; }
    public string? CurrentAssetName { get; set; }
    public string? CurrentAssetType { get; set; }
    public double ElapsedSeconds { get; set; }

    /// <summary>
    /// When set, replaces the asset-count based <see cref="ProgressPercentage"/>; a
    /// <see cref="RangeMappedDuplicationProgress"/> stores its rescaled value here.
    /// </summary>
    public float? ProgressPercentageOverride { get; set; }

    internal DuplicationProgress Copy() => (DuplicationProgress)MemberwiseClone();

    public float ProgressPercentage
    {
        get
        {
            float? overridden = ProgressPercentageOverride;
            // An override wins even when TotalAssets is zero, so a rescaled value survives an
            // empty asset list.
            if (overridden is { } fixedPercent)
            {
                return fixedPercent;
            }

            // Falls back to the asset count; zero total gives 0 rather than dividing by zero.
            // Example: 3 of 12 assets gives 25.
            return TotalAssets > 0 ? ((float)CurrentAsset / TotalAssets) * 100f : 0;
        }
    }

    public string FormattedBytesTransferred
    {
        get
        {
            // Without a known total only the transferred amount is shown, so a zero TotalBytes
            // never prints "/ 0 B".
            if (TotalBytes > 0)
            {
                return $"{FormatBytes(BytesTransferred)} / {FormatBytes(TotalBytes)}";
            }
            return FormatBytes(BytesTransferred);
        }
    }

    public List<string>? CompletionSummary { get; set; }

    /// <summary>
    /// Binary units with one decimal. Example: 1536 gives "1.5 KB", 1023 gives "1023 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }
        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024.0:F1} KB";
        }
        // The int literal 1024*1024*1024 still fits in int, so this comparison does not overflow.
        if (bytes < 1024 * 1024 * 1024)
        {
            return $"{bytes / (1024.0 * 1024.0):F1} MB";
        }
        return $"{bytes / (1024.0 * 1024.0 * 1024.0):F1} GB";
    }
}

/// <summary>
/// Rescales a 0–100 progress into the sub-range from..to before passing it on, so several steps can
/// share one overall bar. Wrappers can nest, each narrowing the range further.
/// </summary>
public sealed class RangeMappedDuplicationProgress : IProgress<DuplicationProgress>
{
    private readonly IProgress<DuplicationProgress> _inner;
    private readonly float _from;
    private readonly float _to;

    public RangeMappedDuplicationProgress(IProgress<DuplicationProgress> inner, float from, float to)
    {
        _inner = inner;
        _from = from;
        _to = to;
    }

    public void Report(DuplicationProgress value)
    {
        // Clamping keeps an out-of-range count from pushing the mapped value outside from..to.
        float pct = Math.Clamp(value.ProgressPercentage, 0f, 100f);
        // Report a copy holding the value rescaled into this wrapper's range, so an enclosing
        // wrapper rescales this result rather than the raw asset count, and the caller's object
        // keeps no override from this report.
        var mapped = value.Copy();
        mapped.ProgressPercentageOverride = _from + (pct / 100f) * (_to - _from);
        _inner.Report(mapped);
    }
}

/// <summary>
/// Calls the handler synchronously on the reporting thread, unlike Progress&lt;T&gt;, which posts
/// to a captured synchronization context.
/// </summary>
public sealed class InlineProgress<T> : IProgress<T>
{
    private readonly Action<T> _handler;

    public InlineProgress(Action<T> handler)
    {
        _handler = handler;
    }

    public void Report(T value)
    {
        _handler(value);
    }
}

public class DeletionProgress
{
    public int CurrentAsset { get; set; }
    public int TotalAssets { get; set; }
    public string? CurrentAssetName { get; set; }

    public float ProgressPercentage => TotalAssets > 0 ? ((float)CurrentAsset / TotalAssets) * 100f : 0;
}

public class ImportProgress
{
    public int CurrentAsset { get; set; }
    public int TotalAssets { get; set; }
    public long BytesTransferred { get; set; }
    public long TotalBytes { get; set; }
    public double? EstimatedTimeRemaining { get; set; }
    public string? CurrentAssetName { get; set; }

    public float ProgressPercentage => TotalAssets > 0 ? ((float)CurrentAsset / TotalAssets) * 100f : 0;
    public string FormattedBytesTransferred => FormatBytes(BytesTransferred);
    public string FormattedTotalBytes => FormatBytes(TotalBytes);

    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024.0):F1} MB";
        return $"{bytes / (1024.0 * 1024.0 * 1024.0):F1} GB";
    }
}

public class EnvelopeCopyResult
{
    public string NewEnvelopePath { get; set; } = string.Empty;
    public long BytesCopied { get; set; }
    public int AssetFilesCopied { get; set; }
}

public class DependencyAnalysisResult
{
    public List<DependencyItem> Level1Items { get; set; } = new();
    public List<DependencyItem> Level2Items { get; set; } = new();
    public List<DependencyItem> Level3Items { get; set; } = new();

    /// <summary>
    /// The three level lists are summed as they stand; an item present in more than one level
    /// counts once per level.
    /// </summary>
    public int TotalCount => Level1Items.Count + Level2Items.Count + Level3Items.Count;

    public class DependencyItem
    {
        public string EnvelopePath { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Filetype { get; set; } = string.Empty;
    }
}
