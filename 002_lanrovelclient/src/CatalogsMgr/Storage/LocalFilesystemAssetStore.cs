/*
 * Stores, reads and deletes asset files under one root directory on local disk, turning each
 * operation's storePath into a file path under that root. Each asset operation validates its
 * arguments through ValidateParameters, directly or through the overload it calls. That check
 * rejects blank strings and "..", then resolves the path with GetStoreFolderPath, which refuses
 * any result outside the root; the operation then resolves the path again for its own use.
 * Failures surface as ApiException with HTTP-style status codes, and deletions prune directories
 * left empty, stopping at the root.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using lanrovel.shared.ClientServer.Common;

namespace lanrovel.client.CatalogsMgr.Storage;

/// <summary>
/// Local filesystem implementation of IAssetStore.
/// Stores assets in a local folder structure under the configured root folder.
/// </summary>
public class LocalFilesystemAssetStore : IAssetStore, IDisposable
{
    /// <summary>
    /// Absolute form of the configured folder, fixed at construction; every stored path must
    /// resolve to a location strictly beneath it.
    /// </summary>
    private readonly string _rootFolder;
    private readonly ILogger _logger;
    /// <summary>
    /// One client per store instance, used only by PutUriAsync and released in Dispose.
    /// </summary>
    private readonly HttpClient _httpClient;
    private bool _disposed = false;

    /// <summary>
    /// Initializes a new instance of the LocalFilesystemAssetStore class.
    /// </summary>
    /// <param name="logger">Logger instance for logging operations</param>
    /// <param name="rootFolder">Root storage folder path</param>
    /// <exception cref="ArgumentException">Root folder is null or empty</exception>
    public LocalFilesystemAssetStore(ILogger logger, string rootFolder)
    {
        _logger = logger;
        
        // Whitespace-only input counts as missing too, so a value like "   " never reaches
        // Path.GetFullPath.
        if (string.IsNullOrWhiteSpace(rootFolder))
        {
            throw new ArgumentException("Root folder cannot be null or empty", nameof(rootFolder));
        }

        // A relative rootFolder is resolved against the process's current directory at this
        // moment, so later working-directory changes do not move the store.
        _rootFolder = Path.GetFullPath(rootFolder);
        _httpClient = new HttpClient();
        
        // Ensure root folder exists
        try
        {
            // CreateDirectory does nothing if the folder already exists, so reopening an existing
            // store is fine; any failure here aborts construction with status 500.
            Directory.CreateDirectory(_rootFolder);
        }
        catch (Exception ex)
        {
            throw new ApiException(500, $"Failed to create or access root folder '{_rootFolder}': {ex.Message}");
        }

        _logger.LogInformation("Using LocalFilesystemAssetStore. Root Folder: {RootFolder}", _rootFolder);
    }

    public async Task PutAsync(FileInfo file, string storePath, string assetToken)
    {
        _logger.LogDebug("PutAsync: {StorePath}/{AssetToken}", storePath, assetToken);
        // Validation runs before the null check on file, so an invalid path is reported with 400
        // even when file is also null.
        ValidateParameters(storePath, assetToken);

        if (file == null)
        {
            throw new ApiException(400, "File cannot be null");
        }

        if (!file.Exists)
        {
            throw new ApiException(404, $"Source file '{file.FullName}' not found");
        }

        string destinationPath = GetStoreFolderPath(storePath);
        
        try
        {
            _logger.LogDebug("Copying {SourceFile} to {DestinationPath}", file.FullName, destinationPath);
            
            // Ensure destination directory exists
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            
            // Copy file
            using var sourceStream = file.OpenRead();
            // FileMode.Create truncates an existing file, so putting to the same storePath twice
            // replaces the earlier content.
            using var destinationStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write);
            await sourceStream.CopyToAsync(destinationStream);
        }
        catch (UnauthorizedAccessException)
        {
            throw new ApiException(403, "Access denied to destination path");
        }
        catch (DirectoryNotFoundException)
        {
            // This handler must precede the IOException handlers because
            // DirectoryNotFoundException derives from IOException; UnauthorizedAccessException
            // does not, so its position is independent.
            throw new ApiException(404, "Destination directory path not found");
        }
        catch (IOException ex) when (IsInsufficientDiskSpace(ex))
        {
            throw new ApiException(507, "Insufficient storage space");
        }
        catch (IOException ex)
        {
            throw new ApiException(500, $"I/O error during file operation: {ex.Message}");
        }
        catch (Exception ex)
        {
            throw new ApiException(500, $"Unexpected error during file storage: {ex.Message}");
        }
    }

    /// <summary>
    /// Same flow as the FileInfo overload, but writes the given bytes directly; an empty array
    /// yields an existing zero-length file rather than an error.
    /// </summary>
    public async Task PutAsync(byte[] fileData, string storePath, string assetToken)
    {
        _logger.LogDebug("PutAsync: {StorePath}/{AssetToken}", storePath, assetToken);
        ValidateParameters(storePath, assetToken);

        if (fileData == null)
        {
            throw new ApiException(400, "File data cannot be null");
        }

        string destinationPath = GetStoreFolderPath(storePath);
        
        try
        {
            // Ensure destination directory exists
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            
            // Write bytes to file
            await File.WriteAllBytesAsync(destinationPath, fileData);
        }
        catch (UnauthorizedAccessException)
        {
            throw new ApiException(403, $"Access denied to destination path: {destinationPath}");
        }
        catch (DirectoryNotFoundException)
        {
            throw new ApiException(404, $"Destination directory path not found: {destinationPath}");
        }
        catch (IOException ex) when (IsInsufficientDiskSpace(ex))
        {
            throw new ApiException(507, "Insufficient storage space");
        }
        catch (IOException ex)
        {
            throw new ApiException(500, $"I/O error during file operation: {ex.Message}");
        }
        catch (Exception ex)
        {
            throw new ApiException(500, $"Unexpected error during file storage: {ex.Message}");
        }
    }

    /// <summary>
    /// Downloads the whole response body into memory before touching the disk, so a failed download
    /// leaves any existing file at the destination untouched.
    /// </summary>
    public async Task PutUriAsync(Uri uri, string storePath, string assetToken)
    {
        _logger.LogDebug("PutUriAsync: {StorePath}/{AssetToken}", storePath, assetToken);
        ValidateParameters(storePath, assetToken);

        if (uri == null)
        {
            throw new ApiException(400, "Uri cannot be null");
        }

        string destinationPath = GetStoreFolderPath(storePath);
        
        try
        {
            // Download from URL
            using var response = await _httpClient.GetAsync(uri);
            
            // Only 404 keeps its own status; every other non-success HTTP status, such as 403 or
            // 503, is reported as 500 with the original code in the message.
            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    throw new ApiException(404, $"URL not found: {uri}");
                }
                throw new ApiException(500, $"Failed to download from URL: {response.StatusCode}");
            }

            byte[] content = await response.Content.ReadAsByteArrayAsync();
            
            // Ensure destination directory exists
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            
            // Write downloaded content to file
            await File.WriteAllBytesAsync(destinationPath, content);
        }
        catch (ApiException)
        {
            // Rethrows the 404/500 exceptions raised above unchanged; without this handler the
            // final catch-all would wrap them into a generic 500.
            throw;
        }
        catch (HttpRequestException ex)
        {
            throw new ApiException(500, $"Network error downloading from URL: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            // HttpClient signals a timeout with TaskCanceledException, which is why it maps to a
            // timeout message here.
            throw new ApiException(500, "Request timeout downloading from URL");
        }
        catch (UnauthorizedAccessException)
        {
            throw new ApiException(403, "Access denied to destination path");
        }
        catch (IOException ex) when (IsInsufficientDiskSpace(ex))
        {
            throw new ApiException(507, "Insufficient storage space");
        }
        catch (IOException ex)
        {
            throw new ApiException(500, $"I/O error during file operation: {ex.Message}");
        }
        catch (Exception ex)
        {
            throw new ApiException(500, $"Unexpected error during URL download: {ex.Message}");
        }
    }

    public async Task DeleteAsync(string storePath, string assetToken)
    {
        _logger.LogDebug("DeleteAsync: {StorePath}/{AssetToken}", storePath, assetToken);
        ValidateParameters(storePath, assetToken);

        string filePath = GetStoreFolderPath(storePath);
        
        // A missing file returns normally, so repeated deletes of the same asset all succeed.
        if (!File.Exists(filePath))
        {
            // Idempotent - deleting non-existent file succeeds
            return;
        }

        try
        {
            // Removes the file, then trims any directories it leaves empty.
            await Task.Run(() => File.Delete(filePath));
            
            // Clean up empty directories
            CleanupEmptyDirectories(Path.GetDirectoryName(filePath));
        }
        catch (UnauthorizedAccessException)
        {
            throw new ApiException(403, "Access denied to delete file");
        }
        catch (IOException ex)
        {
            throw new ApiException(500, $"I/O error during file deletion: {ex.Message}");
        }
        catch (Exception ex)
        {
            throw new ApiException(500, $"Unexpected error during file deletion: {ex.Message}");
        }
    }

    /// <summary>
    /// Walks upward from directoryPath, deleting each directory that has no entries and stopping at
    /// the first non-empty one, a missing one, or the root. Example: deleting root/a/b/x.png with b
    /// otherwise empty removes b, then a if empty, then stops at root. Every exception is swallowed
    /// so a completed delete is never reported as failed.
    /// </summary>
    private void CleanupEmptyDirectories(string? directoryPath)
    {
        if (string.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath))
            return;

        // Don't delete the root folder
        if (Path.GetFullPath(directoryPath).Equals(Path.GetFullPath(_rootFolder), StringComparison.OrdinalIgnoreCase))
            return;

        try
        {
            // Only delete if directory is empty
            if (!Directory.EnumerateFileSystemEntries(directoryPath).Any())
            {
                // The parent is captured before deletion so the recursion can continue upward
                // after this directory is gone.
                var parentDir = Path.GetDirectoryName(directoryPath);
                Directory.Delete(directoryPath);
                
                // Recursively clean up parent directories
                CleanupEmptyDirectories(parentDir);
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Best effort - don't fail the operation
        }
        catch (IOException)
        {
            // Best effort - don't fail the operation
        }
        catch (Exception)
        {
            // Best effort - don't fail the operation
        }
    }

    /// <summary>
    /// Reads the entire file into memory; a missing file becomes 404 before any read is attempted.
    /// </summary>
    public async Task<byte[]> GetAsBytesAsync(string storePath, string assetToken)
    {
        _logger.LogDebug("GetAsBytesAsync: {StorePath}/{AssetToken}", storePath, assetToken);
        ValidateParameters(storePath, assetToken);

        string filePath = GetStoreFolderPath(storePath);

        if (!File.Exists(filePath))
        {
            throw new ApiException(404, $"File not found: {storePath}/{assetToken}");
        }

        try
        {
            return await File.ReadAllBytesAsync(filePath);
        }
        catch (UnauthorizedAccessException)
        {
            throw new ApiException(403, "Access denied to read file");
        }
        catch (IOException ex)
        {
            throw new ApiException(500, $"I/O error during file read: {ex.Message}");
        }
        catch (Exception ex)
        {
            throw new ApiException(500, $"Unexpected error during file read: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns a FileInfo for the stored file itself, not a copy, so callers that modify or delete
    /// it change the store's contents.
    /// </summary>
    public async Task<FileInfo> GetAsFileAsync(string storePath, string assetToken)
    {
        _logger.LogDebug("GetAsFileAsync: {StorePath}/{AssetToken}", storePath, assetToken);
        ValidateParameters(storePath, assetToken);

        string filePath = GetStoreFolderPath(storePath);

        if (!File.Exists(filePath))
        {
            throw new ApiException(404, $"File not found: {storePath}/{assetToken}");
        }

        try
        {
            // Return the actual file from the store folder
            return await Task.FromResult(new FileInfo(filePath));
        }
        catch (Exception ex)
        {
            throw new ApiException(500, $"Unexpected error accessing file: {ex.Message}");
        }
    }

    /// <summary>
    /// This overload does no validation of its own and relies on the two-argument overload for it;
    /// storePath and assetToken therefore pass through ValidateParameters there.
    /// </summary>
    public async Task<FileInfo> GetAsFileAsync(string storePath, string assetToken, FileInfo destinationFile)
    {
        _logger.LogDebug("GetAsFileAsync: {StorePath}/{AssetToken}", storePath, assetToken);

        // Get the actual file first
        FileInfo storedFile = await GetAsFileAsync(storePath, assetToken);

        // Same path - nothing to copy
        if (storedFile.FullName == destinationFile.FullName)
        {
            // The comparison is ordinal and case-sensitive, so paths differing only in letter case
            // are treated as different and the copy proceeds.
            return storedFile;
        }

        // The synchronous copy overwrites an existing destination; exceptions from CopyTo
        // propagate as-is rather than as ApiException.
        storedFile.CopyTo(destinationFile.FullName, overwrite: true);

        return destinationFile;
    }

    public async Task<UrlAccess> GetAsUrlAccessAsync(string storePath, string assetToken)
    {
        _logger.LogDebug("GetAsUrlAccessAsync: {StorePath}/{AssetToken}", storePath, assetToken);
        ValidateParameters(storePath, assetToken);

        string filePath = GetStoreFolderPath(storePath);

        if (!File.Exists(filePath))
        {
            throw new ApiException(404, $"File not found: {storePath}/{assetToken}");
        }

        // For filesystem, return direct file path (no token needed for local filesystem)
        string url = new Uri(filePath).ToString();

        return await Task.FromResult(new UrlAccess
        {
            Url = url,
            AssetToken = ""  // No tokenization for filesystem
        });
    }

    /// <summary>
    /// Checks run in this order because the ".." test calls Contains, which needs non-null strings.
    /// The test is a plain substring match, so a name like "v1..2.png" is rejected as well.
    /// </summary>
    private void ValidateParameters(string? storePath, string assetToken)
    {
        if (string.IsNullOrWhiteSpace(storePath))
        {
            throw new ApiException(400, "Store path cannot be null or empty");
        }

        if (string.IsNullOrWhiteSpace(assetToken))
        {
            throw new ApiException(400, "Asset token cannot be null or empty");
        }

        // Validate no path traversal attempts
        if (storePath.Contains("..") || assetToken.Contains(".."))
        {
            throw new ApiException(400, "Path traversal not allowed");
        }

        // Validate path lengths (Windows limit is 260)
        if (GetStoreFolderPath(storePath).Length > 260)
        {
            // The length limit applies to the fully resolved path, so a long root folder leaves
            // less room for storePath.
            throw new ApiException(414, "File path too long");
        }
    }

    /// <summary>
    /// Leading slashes are stripped so Path.Combine treats storePath as relative; a rooted path
    /// that survives (such as a drive path on Windows) replaces the root and is then caught by the
    /// prefix check. Example: root /data/store with "/catalog/x.png" resolves to
    /// /data/store/catalog/x.png, which passes.
    /// </summary>
    private string GetStoreFolderPath(string storePath)
    {
        // Remove leading slash if present
        string cleanStorePath = storePath.TrimStart('/');
        
        // Combine root folder with store path
        string fullPath = Path.GetFullPath(Path.Combine(_rootFolder, cleanStorePath));

        // The resolved path must stay inside the root folder
        string rootWithSeparator = Path.EndsInDirectorySeparator(_rootFolder)
            ? _rootFolder
            : _rootFolder + Path.DirectorySeparatorChar;
        // Windows paths are case-insensitive, other platforms compare exactly.
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // The root plus a separator is used as the prefix so a sibling such as /data/storeX cannot
        // pass as being inside /data/store, and so the root itself is not accepted as a file path.
        if (!fullPath.StartsWith(rootWithSeparator, comparison))
        {
            throw new ApiException(400, "Path traversal not allowed");
        }

        return fullPath;
    }

    /// <summary>
    /// Besides the HResult match, any IOException whose message contains the lowercase words "disk"
    /// or "space" is also classified as a full disk and mapped to 507.
    /// </summary>
    private static bool IsInsufficientDiskSpace(IOException ex)
    {
        // HResult for ERROR_DISK_FULL on Windows is -2147024784
        return ex.HResult == -2147024784 || 
               ex.Message.Contains("disk") || 
               ex.Message.Contains("space");
    }

    /// <summary>
    /// Standard dispose pattern; finalization is suppressed because the class has no finalizer work
    /// beyond the managed client.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The _disposed flag makes repeated Dispose calls do nothing after the first.
        if (!_disposed && disposing)
        {
            _httpClient?.Dispose();
            _disposed = true;
        }
    }
}
