using System.Text;
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Services;
using lanrovel.examples.DesignerLibrary;
using lanrovel.shared.CatalogsMgr.Models;
using lanrovel.Tests;
using Newtonsoft.Json.Linq;

[Collection("stand-ins")]
public class CatalogServiceTests(StandInsFixture stubs)
{
    /// <summary>A catalog service on a fresh library data manager (its own empty cache) over the catalogs client.</summary>
    private async Task<(CatalogService Service, IDisposable Owner)> OpenAsync()
    {
        var catalogs = await CatalogTestHost.OpenCatalogsAsync(stubs.Designer);
        var ldm = await CatalogTestHost.OpenLibraryAsync(catalogs, stubs.Designer);
        // The library data manager is the owner the caller disposes.
        return (new CatalogService(ldm, new HostLibraryManager(catalogs, stubs.Designer, CatalogTestHost.CatalogsUrl)), ldm);
    }

    [Fact]
    public async Task CreateFolder_SavesTheFolderManifest_ATakenNameGetsTheNextFreeSuffix()
    {
        var project = CatalogTestHost.NewProject("Folders");

        // Writes through one service; the read-back below uses a second one.
        var (writer, owner) = await OpenAsync();
        using (owner)
        {
            // A new project starts with an empty folder manifest.
            Assert.True(await writer.SaveFolderManifestAsync(project, new LibraryFolderManifest(), "gameproject"));
            var first = await writer.CreateFolderAsync(project, "gameproject", "Cards");
            // Differs from "Cards" only in case and still counts as taken: it becomes "cards (1)",
            // keeping its own casing.
            var second = await writer.CreateFolderAsync(project, "gameproject", "cards");
            Assert.NotNull(first);
            Assert.NotNull(second);
            Assert.NotEqual(first, second);
        }

        // A second service with an empty cache reads the manifest back from the server.
        var (reader, readerOwner) = await OpenAsync();
        using (readerOwner)
        {
            // This service's cache is empty, so the manifest comes from the server.
            var manifest = await reader.GetFolderManifestAsync(project, "gameproject");
            Assert.NotNull(manifest);
            Assert.Equal(["Cards", "cards (1)"], manifest.folders.Select(f => f.name).ToArray());
        }
    }

    [Fact]
    public async Task MoveFolder_IntoItself_IsRefused_AndTheFolderKeepsItsParent()
    {
        var project = CatalogTestHost.NewProject("Folder move");
        var (catalog, owner) = await OpenAsync();
        using (owner)
        {
            Assert.True(await catalog.SaveFolderManifestAsync(project, new LibraryFolderManifest(), "gameproject"));
            var folder = await catalog.CreateFolderAsync(project, "gameproject", "Cards");
            Assert.NotNull(folder);
            Assert.False(await catalog.MoveFolderToFolderAsync(project, "gameproject", folder, folder));
            var manifest = await catalog.GetFolderManifestAsync(project, "gameproject");
            // The refused move leaves the folder's parent as it was, not pointing at itself.
            Assert.NotEqual(folder, manifest.folders.Single(f => f.FolderUid == folder).ParentFolderUid);
        }
    }

    [Fact]
    public async Task ResolveAssetDisplayNames_ALocalImageIdGetsItsEnvelopesName_APrefixedIdIsSkipped()
    {
        var project = CatalogTestHost.NewProject("Names");
        var imageId = Guid.NewGuid().ToString("N");
        var imagePath = EnvelopePaths.ComposeImageEnvelopePath(imageId);
        // Image envelope for the file "felt.png"; its display name resolves without the extension.
        CatalogTestHost.Write(project, imagePath, EnvelopeUtility.Serialize(
            EnvelopeUtility.CreateImageEnvelope(imageId, "felt.png", $"images/{imageId}.png", 3, stubs.Designer.UserUid(), project), true));
        var (catalog, owner) = await OpenAsync();
        using (owner)
        {
            // The same envelope twice: as a project-local path and prefixed with the project uid;
            // only the local path gets a name.
            var names = await catalog.ResolveAssetDisplayNamesAsync(project, [imagePath, project + "/" + imagePath]);
            Assert.Equal(new KeyValuePair<string, string>(imagePath, "felt"), Assert.Single(names));
        }
    }

    [Fact]
    public async Task DuplicateProject_CopiesEnvelopesUnderNewIds_AndTheCopysReferencesPointAtTheCopies()
    {
        var project = CatalogTestHost.NewProject("Project One");
        var imageId = Guid.NewGuid().ToString("N");
        var playfieldId = Guid.NewGuid().ToString("N");
        var imagePath = EnvelopePaths.ComposeImageEnvelopePath(imageId);
        var playfieldPath = EnvelopePaths.ComposePlayfieldEnvelopePath(playfieldId);

        var (source, sourceOwner) = await OpenAsync();
        GameProject copy;
        using (sourceOwner)
        {
            var assets = source.GetAssetsApi();
            byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3];
            // The definition refers to the image by its id in TextureGuid; in the copy it must
            // name the copied image's new id.
            byte[] definition = Encoding.UTF8.GetBytes($$"""{"CardName":"Table","TextureGuid":"{{imageId}}"}""");
            await assets.SaveBinaryAssetAsync(project, $"images/{imageId}.png", png);
            await assets.SaveBinaryAssetAsync(project, imagePath, Encoding.UTF8.GetBytes(EnvelopeUtility.Serialize(
                EnvelopeUtility.CreateImageEnvelope(imageId, "felt.png", $"images/{imageId}.png", png.Length, stubs.Designer.UserUid(), project), true)));
            await assets.SaveBinaryAssetAsync(project, $"definitions/{playfieldId}.json", definition);
            await assets.SaveBinaryAssetAsync(project, playfieldPath, Encoding.UTF8.GetBytes(EnvelopeUtility.Serialize(
                EnvelopeUtility.CreatePlayfieldEnvelopeV2(playfieldId, "Table", $"definitions/{playfieldId}.json", definition.Length, stubs.Designer.UserUid(), project), true)));
            // The folder manifest lists both envelopes; the copy's manifest is read below to find
            // the new paths.
            var manifest = new LibraryFolderManifest();
            manifest.folderAssets.Add(new LibraryFolderAsset(project + "-root", "image", project, imagePath) { displayName = "felt" });
            manifest.folderAssets.Add(new LibraryFolderAsset(project + "-root", "playfield", project, playfieldPath) { displayName = "Table" });
            Assert.True(await source.SaveFolderManifestAsync(project, manifest, "gameproject"));

            // "Project One" is already the source's name, so the copy is named "Project One (1)".
            copy = await source.DuplicateGameProjectAsync(project, "Project One");
        }
        Assert.NotNull(copy);
        Assert.Equal("Project One (1)", copy.Name);

        var (reader, readerOwner) = await OpenAsync();
        using (readerOwner)
        {
            // A fresh service, so the copy's manifest and envelopes come from the server.
            var copied = (await reader.GetFolderManifestAsync(copy.Uid, "gameproject")).folderAssets.Select(a => a.assetPath).ToList();
            var newImagePath = Assert.Single(copied, p => EnvelopePaths.GetEnvelopeType(p) == EnvelopeType.Image);
            var newPlayfieldPath = Assert.Single(copied, p => EnvelopePaths.GetEnvelopeType(p) == EnvelopeType.Playfield);
            var newImageId = EnvelopePaths.ExtractEnvelopeId(newImagePath);
            Assert.NotEqual(imageId, newImageId);
            Assert.NotEqual(playfieldId, EnvelopePaths.ExtractEnvelopeId(newPlayfieldPath));

            var playfield = await reader.RequestEnvelopeAsync(copy.Uid, newPlayfieldPath);
            Assert.True(playfield.IsSuccess, playfield.Error);
            Assert.True(EnvelopeUtility.TryGetDefinition(playfield.Value, out var definitionAsset));
            // The definition file the copied playfield envelope points to, fetched as bytes.
            var definitionJson = JObject.Parse(Encoding.UTF8.GetString(
                await reader.GetLibraryDataManager().RequestBytesAndWaitAsync(copy.Uid, definitionAsset.storagePath)));
            Assert.Equal(newImageId, (string?)definitionJson["TextureGuid"]);
        }
    }
}
