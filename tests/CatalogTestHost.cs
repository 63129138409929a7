using DORROVAN.Shared.Data;
using lanrovel.client.CatalogsMgr;
using lanrovel.client.Network;
using lanrovel.examples.DesignerLibrary;
using lanrovel.shared.ClientServer.Common;
using lanrovel.stubs;

namespace lanrovel.Tests;

/// <summary>What the catalog tests share: temp folders, files of the stand-in's catalog entries, the
/// catalogs client and a library data manager over it.</summary>
internal static class CatalogTestHost
{
    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lanrovel-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch (IOException) { } };
        return dir;
    }

    /// <summary>A new project of designer's in the stand-in's projects folder; its uid.</summary>
    public static string NewProject(string name)
    {
        var uid = "t-" + Guid.NewGuid().ToString("N");
        Write(uid, ProjectStore.MetadataFile, $$"""{"name":"{{name}}","owner":"designer"}""");
        return uid;
    }

    /// <summary>Puts a file in a catalog entry's folder by hand, as the stand-in's keeper would.</summary>
    public static void Write(string uid, string path, string text)
    {
        var file = Path.Combine(StandInsFixture.Projects, uid, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    public static string? Read(string uid, string path)
    {
        var file = Path.Combine(StandInsFixture.Projects, uid, path);
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    public static readonly string CatalogsUrl = ServerConfigMode.FromMode("local").CatalogsMgrUrl;

    /// <summary>The catalogs client of the `local` servers, opened as the designer-library example opens it.</summary>
    public static Task<ICatalogsMgrApi> OpenCatalogsAsync(ILogin login) => HostLibraryManager.OpenCatalogsAsync(CatalogsUrl, login);

    /// <summary>A library data manager with its own empty cache over the catalogs client, with the example's host.</summary>
    public static async Task<LibraryDataManager> OpenLibraryAsync(ICatalogsMgrApi catalogs, ILogin login)
    {
        var ldm = new LibraryDataManager(new HostLibraryManager(catalogs, login, CatalogsUrl), new InlineDispatcher(), TempDir());
        await ldm.InitializeAsync();
        return ldm;
    }
}
