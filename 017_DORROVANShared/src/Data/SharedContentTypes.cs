/*
 * Plain data holders with public fields and no behavior. They describe a shared widget's
 * definition and origin, and the certificate, per-file write log, manifest snapshot and
 * diagnostics gathered while duplicating content between catalogs.
 */
namespace DORROVAN.Shared.Data;
using System;
using System.Collections.Generic;
using lanrovel.client.CatalogsMgr;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;

public class SharedWidgetEntry
{
public WidgetDefinitionData Definition = new();
public WidgetSource Source;
/// <summary>
/// Declared non-nullable but starts unassigned through null!, so readers cannot rely on it being
/// set.
/// </summary>
public string ThumbnailPath = null!;

public string CatalogUid = string.Empty;

/// <summary>The asset envelope the widget's files travelled in.</summary>
public string EnvelopePath = string.Empty;

public string DisplayName = string.Empty;
}

public class DuplicationCertificate
{
public int TotalRetryIterations;
public int TotalFilesExpected;
/// <summary>
/// Counts files confirmed in the target, to compare against TotalFilesExpected.
/// </summary>
public int TotalFilesConfirmed;

public List<string> Summary = new();
public string SourceCatalogUid = string.Empty;
public string TargetCatalogUid = string.Empty;
public string SourceProjectName = string.Empty;
public string TargetProjectName = string.Empty;
public string StartedAtUtc = string.Empty;
public string CompletedAtUtc = string.Empty;
public List<string> ResubmittedFiles = new();
public List<string> MissingFiles = new();
public List<string> UncopyableEnvelopes = new();
public List<WriteLogEntry> WriteLog = new();
public List<AssetSnapshot> FinalManifestSnapshot = new();
/// <summary>
/// Maps old GUIDs to the new ones made during the copy.
/// </summary>
public Dictionary<string, string> GuidTranslations = new();
}

public class WriteLogEntry
{
public string AssetPath = string.Empty;
public int ByteSize;
public int Iteration;
public bool Success;
public string TimestampUtc = string.Empty;
public string? ErrorMessage;
}

public class AssetSnapshot
{
public string AssetPath = string.Empty;
public int Version;
public long LastModified;
}

public class DuplicationDiagnostics
{
public CatalogService.SharedCopyCounters Counters = new();
/// <summary>
/// A ConcurrentDictionary lets several threads add translations at once, unlike the certificate's
/// plain Dictionary.
/// </summary>
public ConcurrentDictionary<string, string> GuidTranslations = new();
public List<string> UnclassifiedEnvelopePaths = new();
}
