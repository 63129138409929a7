/*
 * Contract for a disposable asset store keyed by store paths. It can upload from a file, from
 * bytes or from a remote URI, delete, and read an asset back as bytes, as a file, or as a URL
 * paired with a token.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace lanrovel.client.CatalogsMgr.Storage
{
    public interface IAssetStore : IDisposable
    {
        public Task PutAsync(FileInfo file, string storePath, string assetToken);
        public Task PutAsync(byte[] fileData, string storePath, string assetToken);
        public Task PutUriAsync(Uri uri, string storePath, string assetToken);
        public Task DeleteAsync(string storePath, string assetToken);
        public Task<byte[]> GetAsBytesAsync(string storePath, string assetToken);
        public Task<FileInfo> GetAsFileAsync(string storePath, string assetToken);
        public Task<FileInfo> GetAsFileAsync(string storeFolder, string filename, FileInfo destinationFile);
        public Task<UrlAccess> GetAsUrlAccessAsync(string storePath, string assetToken);
    }
}
