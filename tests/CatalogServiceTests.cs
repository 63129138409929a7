using System.Text;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Services;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.Tests;
using Newtonsoft.Json.Linq;

public class CatalogServiceTests
{
    /// <summary>A catalog service on a fresh library data manager (its own empty cache) over the catalogs client.</summary>
    private static async Task<(CatalogService Service, IDisposable Owner)> OpenAsync(LoopbackCatalogs server)
    {
        var catalogs = CatalogTestHost.SignIn(server.Endpoint, server.StoreRoot);
        var ldm = await CatalogTestHost.OpenLibraryAsync(catalogs);
        return (new CatalogService(ldm, new HostLibraryManager(catalogs)), ldm);
    }

    [Fact]
    public async Task CreateFolder_SavesTheFolderManifest_ATakenNameGetsTheNextFreeSuffix()
    {
        using var server = new LoopbackCatalogs();

        var (writer, owner) = await OpenAsync(server);
        using (owner)
        {
            // A new project starts with an empty folder manifest.
            Assert.True(await writer.SaveFolderManifestAsync("proj1", new LibraryFolderManifest(), "gameproject"));
            var first = await writer.CreateFolderAsync("proj1", "gameproject", "Cards");
            var second = await writer.CreateFolderAsync("proj1", "gameproject", "cards");
            Assert.NotNull(first);
            Assert.NotNull(second);
            Assert.NotEqual(first, second);
        }

        // A second service with an empty cache reads the manifest back from the server.
        var (reader, readerOwner) = await OpenAsync(server);
        using (readerOwner)
        {
            var manifest = await reader.GetFolderManifestAsync("proj1", "gameproject");
            Assert.NotNull(manifest);
            Assert.Equal(["Cards", "cards (1)"], manifest.folders.Select(f => f.name).ToArray());
        }
    }

    [Fact]
    public async Task DuplicateProject_CopiesEnvelopesUnderNewIds_AndTheCopysReferencesPointAtTheCopies()
    {
        using var server = new LoopbackCatalogs();
        var imageId = Guid.NewGuid().ToString("N");
        var playfieldId = Guid.NewGuid().ToString("N");
        var imagePath = EnvelopePaths.ComposeImageEnvelopePath(imageId);
        var playfieldPath = EnvelopePaths.ComposePlayfieldEnvelopePath(playfieldId);

        var (source, sourceOwner) = await OpenAsync(server);
        GameProject copy;
        using (sourceOwner)
        {
            var assets = source.GetAssetsApi();
            byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3];
            byte[] definition = Encoding.UTF8.GetBytes($$"""{"CardName":"Table","TextureGuid":"{{imageId}}"}""");
            await assets.SaveBinaryAssetAsync("proj1", $"images/{imageId}.png", png);
            await assets.SaveBinaryAssetAsync("proj1", imagePath, Encoding.UTF8.GetBytes(EnvelopeUtility.Serialize(
                EnvelopeUtility.CreateImageEnvelope(imageId, "felt.png", $"images/{imageId}.png", png.Length, "user-1", "proj1"), true)));
            await assets.SaveBinaryAssetAsync("proj1", $"definitions/{playfieldId}.json", definition);
            await assets.SaveBinaryAssetAsync("proj1", playfieldPath, Encoding.UTF8.GetBytes(EnvelopeUtility.Serialize(
                EnvelopeUtility.CreatePlayfieldEnvelopeV2(playfieldId, "Table", $"definitions/{playfieldId}.json", definition.Length, "user-1", "proj1"), true)));
            var manifest = new LibraryFolderManifest();
            manifest.folderAssets.Add(new LibraryFolderAsset("proj1-root", "image", "proj1", imagePath) { displayName = "felt" });
            manifest.folderAssets.Add(new LibraryFolderAsset("proj1-root", "playfield", "proj1", playfieldPath) { displayName = "Table" });
            Assert.True(await source.SaveFolderManifestAsync("proj1", manifest, "gameproject"));

            copy = await source.DuplicateGameProjectAsync("proj1", "Project One");
        }
        Assert.NotNull(copy);
        Assert.Equal("Project One (1)", copy.Name);

        var (reader, readerOwner) = await OpenAsync(server);
        using (readerOwner)
        {
            var copied = (await reader.GetFolderManifestAsync(copy.Uid, "gameproject")).folderAssets.Select(a => a.assetPath).ToList();
            var newImagePath = Assert.Single(copied, p => EnvelopePaths.GetEnvelopeType(p) == EnvelopeType.Image);
            var newPlayfieldPath = Assert.Single(copied, p => EnvelopePaths.GetEnvelopeType(p) == EnvelopeType.Playfield);
            var newImageId = EnvelopePaths.ExtractEnvelopeId(newImagePath);
            Assert.NotEqual(imageId, newImageId);
            Assert.NotEqual(playfieldId, EnvelopePaths.ExtractEnvelopeId(newPlayfieldPath));

            var playfield = await reader.RequestEnvelopeAsync(copy.Uid, newPlayfieldPath);
            Assert.True(playfield.IsSuccess, playfield.Error);
            Assert.True(EnvelopeUtility.TryGetDefinition(playfield.Value, out var definitionAsset));
            var definitionJson = JObject.Parse(Encoding.UTF8.GetString(
                await reader.GetLibraryDataManager().RequestBytesAndWaitAsync(copy.Uid, definitionAsset.storagePath)));
            Assert.Equal(newImageId, (string?)definitionJson["TextureGuid"]);
        }
    }
}
