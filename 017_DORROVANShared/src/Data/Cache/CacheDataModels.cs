/*
 * Data models for a file cache: per-entry records with time-to-live expiry and access counting
 * that drives a hot, warm or cold tier suggestion, running hit, miss and usage counters, and a
 * serializable container holding records by string key with metadata for checking whether a stored
 * cache matches the current user, server and cache number. Timestamps set here are Unix seconds in
 * UTC, so every derived duration has one-second resolution.
 */
using System;

namespace DORROVAN.Shared.Data.Cache {
	/// <summary>
	/// Represents a cached record with TTL support and metadata
	/// </summary>
	[Serializable]
	public class CacheRecord {
		public LibraryRequestKey RequestKey { get; set; }
		public string FilePath { get; set; }
		public long CreatedAt { get; set; }
		public long LastAccessed { get; set; }
		public int AccessCount { get; set; }
		public long SizeBytes { get; set; }
		public long ExpiresAt { get; set; }

		// Legacy compatibility fields
		public string MD5Key { get; set; }
		public string OriginalAddress { get; set; }
		public string DataType { get; set; }

		// Additional metadata
		public string CatalogUid { get; set; }
		public string AssetPath { get; set; }
		public int ManifestVersion { get; set; }
		public int AssetVersion { get; set; }

		public int CacheCodeVersion { get; set; }
		public string Notes { get; set; }

		/// <summary>
		/// Creation and last access get the same second, and creation counts as the first access.
		/// ExpiresAt stays 0 here, so IsValid is false until it is set.
		/// </summary>
		public CacheRecord() {
			CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			LastAccessed = CreatedAt;
			AccessCount = 1;
		}

		public CacheRecord(LibraryRequestKey requestKey, string filePath, long sizeBytes, TimeSpan ttl)
			: this() {
			RequestKey = requestKey;
			FilePath = filePath;
			SizeBytes = sizeBytes;
			// Expiry comes from a separate clock read than CreatedAt, so the two can differ by a
			// second; a two-hour ttl gives ExpiresAt of about CreatedAt plus 7200.
			ExpiresAt = DateTimeOffset.UtcNow.Add(ttl).ToUnixTimeSeconds();
			
			// Set legacy fields for compatibility
			MD5Key = requestKey.MD5;
			OriginalAddress = requestKey.MD5; // Legacy field
			DataType = requestKey.Type.ToString();
			CatalogUid = requestKey.CatalogUid;
			AssetPath = requestKey.AssetPath;
		}

		/// <summary>
		/// Strict comparison: the record stops being valid in the very second it reaches ExpiresAt.
		/// </summary>
		public bool IsValid => DateTimeOffset.UtcNow.ToUnixTimeSeconds() < ExpiresAt;

		public TimeSpan Age => TimeSpan.FromSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - CreatedAt);

		public TimeSpan TimeSinceLastAccess => TimeSpan.FromSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - LastAccessed);

		/// <summary>
		/// Nothing clamps this, so it turns negative once the record has expired.
		/// </summary>
		public TimeSpan TimeUntilExpiration => TimeSpan.FromSeconds(ExpiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds());

		/// <summary>
		/// This must be called on each hit, since GetRecommendedLayer reads both values it updates.
		/// </summary>
		public void UpdateAccess() {
			LastAccessed = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			AccessCount++;
		}

		/// <summary>
		/// Thresholds are powers of 1024; 1536 bytes gives "1.5 KB", 1048576 gives "1.0 MB".
		/// </summary>
		public string GetFormattedSize() {
			if (SizeBytes < 1024) return $"{SizeBytes} B";
			if (SizeBytes < 1024 * 1024) return $"{SizeBytes / 1024.0:F1} KB";
			if (SizeBytes < 1024 * 1024 * 1024) return $"{SizeBytes / (1024.0 * 1024.0):F1} MB";
			return $"{SizeBytes / (1024.0 * 1024.0 * 1024.0):F1} GB";
		}

		/// <summary>
		/// Hot is tested first. A fresh record with AccessCount 1 is Cold; two UpdateAccess calls
		/// within the hour bring it to 3 and Hot; AccessCount 2 with the last access 30 hours ago
		/// gives Warm.
		/// </summary>
		public CacheLayer GetRecommendedLayer() {
			var hoursSinceAccess = TimeSinceLastAccess.TotalHours;
			if (hoursSinceAccess <= 1 && AccessCount >= 3) return CacheLayer.Hot;
			if (hoursSinceAccess <= 48 && AccessCount >= 2) return CacheLayer.Warm;
			return CacheLayer.Cold;
		}

		/// <summary>
		/// The slice needs MD5 to have at least eight characters when it is not null.
		/// </summary>
		public override string ToString() => $"CacheRecord[{RequestKey.MD5?[..8]}...] {RequestKey} ({GetFormattedSize()}, {AccessCount} accesses)";
	}

	/// <summary>
	/// Statistics about cache performance and usage
	/// </summary>
	[Serializable]
	public class CacheStatistics {
		// Access statistics
		public long TotalHits { get; set; }
		public long TotalMisses { get; set; }
		public long MemoryHits { get; set; }
		public long DiskHits { get; set; }
		/// <summary>
		/// Each ratio returns 0 rather than dividing by zero; 3 hits and 1 miss give 0.75. The
		/// memory and disk ratios are shares of hits, not of all lookups.
		/// </summary>
		public double HitRatio => TotalHits + TotalMisses > 0 ? (double)TotalHits / (TotalHits + TotalMisses) : 0;
		public double MemoryHitRatio => TotalHits > 0 ? (double)MemoryHits / TotalHits : 0;
		public double DiskHitRatio => TotalHits > 0 ? (double)DiskHits / TotalHits : 0;

		public long HotCacheMemoryUsage { get; set; }
		public long WarmCacheMemoryUsage { get; set; }
		public long ColdCacheMemoryUsage { get; set; }
		public long TotalMemoryUsage => HotCacheMemoryUsage + WarmCacheMemoryUsage + ColdCacheMemoryUsage;

		// Performance metrics
		public long TotalDiskUsage { get; set; }
		public int TotalDiskEntries { get; set; }
		public int PendingRequests { get; set; }
		public int ActiveRequests { get; set; }
		public int WatchedItems { get; set; }

		// Queue processing metrics
		public double AverageResponseTimeMs { get; set; }
		public long TotalRequestsProcessed { get; set; }

		/// <summary>
		/// Each hit counts toward exactly one of memory or disk, so MemoryHits plus DiskHits tracks
		/// TotalHits when only this method changes them.
		/// </summary>
		public void RecordHit(bool fromMemory) {
			TotalHits++;
			if (fromMemory) MemoryHits++;
			else DiskHits++;
		}

		public void RecordMiss() {
			TotalMisses++;
		}

		public string GetFormattedMemoryUsage() => FormatBytes(TotalMemoryUsage);
		public string GetFormattedDiskUsage() => FormatBytes(TotalDiskUsage);

		/// <summary>
		/// Same binary thresholds and one-decimal output as CacheRecord.GetFormattedSize.
		/// </summary>
		private string FormatBytes(long bytes) {
			if (bytes < 1024) return $"{bytes} B";
			if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
			if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024.0):F1} MB";
			return $"{bytes / (1024.0 * 1024.0 * 1024.0):F1} GB";
		}
	}

	/// <summary>
	/// Container for individual cache record files with embedded metadata
	/// </summary>
	[Serializable]
	public class CacheRecordsContainer {
		/// <summary>
		/// Metadata information specific to the cache records
		/// </summary>
		public CacheMetadata Metadata { get; set; } = new CacheMetadata();

		/// <summary>
		/// Cache records by key
		/// </summary>
		public System.Collections.Generic.Dictionary<string, CacheRecord> Records { get; set; } = new System.Collections.Generic.Dictionary<string, CacheRecord>();

		/// <summary>
		/// Check if this cache was created for the current user and server context
		/// </summary>
		public bool IsContextValid(string currentUser, string currentServer, int currentCacheNumber) {
			// Comparison is ordinal and case-sensitive. Because UpdateMetadata stores null as an
			// empty string, a later check passing null for that context fails, since null and
			// empty are not equal here.
			return string.Equals(Metadata.UserContext, currentUser, StringComparison.Ordinal) &&
				   string.Equals(Metadata.ServerContext, currentServer, StringComparison.Ordinal) &&
				   Metadata.CacheNumber == currentCacheNumber;
		}

		/// <summary>
		/// Update metadata with current context information
		/// </summary>
		public void UpdateMetadata(string currentUser, string currentServer, int currentCacheNumber) {
			Metadata.UserContext = currentUser ?? string.Empty;
			Metadata.ServerContext = currentServer ?? string.Empty;
			Metadata.CacheNumber = currentCacheNumber;
			Metadata.LastUpdated = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		}
	}

	/// <summary>
	/// Metadata information for cache context validation
	/// </summary>
	[Serializable]
	public class CacheMetadata {
		public string UserContext { get; set; } = string.Empty;
		public string ServerContext { get; set; } = string.Empty;
		/// <summary>
		/// A fresh container expects cache number 1 until UpdateMetadata changes it.
		/// </summary>
		public int CacheNumber { get; set; } = 1;
		public long LastUpdated { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

		public override string ToString() {
			var lu = DateTimeOffset.FromUnixTimeSeconds(LastUpdated);
			// FromUnixTimeSeconds yields a zero offset, so the printed time is UTC.
			return $"User: '{UserContext}', Server: '{ServerContext}', CacheNumber: {CacheNumber}, Updated: {lu:yyyy-MM-dd HH:mm:ss}";
		}
	}
}
