// One short example of the designer library (WelroTo), called as the desktop designer app calls it:
// sign in to the `local` users manager, open the catalogs client, a library data manager and a
// catalog service over it, then on a project create a folder, add dice to it and list the
// project's folders and dice.
using DORROVAN.Shared.Data;
using DORROVAN.Shared.Logging;
using lanrovel.client.Network;
using lanrovel.examples.DesignerLibrary;
using lanrovel.shared.ClientServer.Common;
using Microsoft.Extensions.Logging.Abstractions;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: designer-library USERNAME PASSWORD PROJECT_UID");
    return 2;
}
var (username, password, project) = (args[0], args[1], args[2]);
// The library logs to standard output unless its host takes the log: its errors go to standard error.
DLogger.LogHandler = (_, message, level, _, _, _) => { if (level == LogLevel.Error) Console.Error.WriteLine($"{level}: {message}"); };

var server = ServerConfigMode.FromMode("local");
using var login = new AuthenticationManager(UmConfig.FromUrls(server.UsersMgrUrl, server.UsersMgrUrl), NullLoggerFactory.Instance);
using (var authenticator = login.GetAuthenticator(username))
    if (!await authenticator.PasswordAuthenticate(username, password))
    {
        Console.Error.WriteLine($"sign-in as {username} refused");
        return 1;
    }
Console.WriteLine($"Signed in to {server.UsersMgrUrl} as {login.Username()}");

using var catalogs = await HostLibraryManager.OpenCatalogsAsync(server.CatalogsMgrUrl, login);
var host = new HostLibraryManager(catalogs, login, server.CatalogsMgrUrl);
// The cache folder is kept between runs, as the designer's is.
using var library = new LibraryDataManager(host, new InlineDispatcher(), Path.Combine(Path.GetTempPath(), "designer-library-cache"));
await library.InitializeAsync();
var catalog = new CatalogService(library, host);

var folder = await catalog.CreateFolderAsync(project, "gameproject", "Dice");
if (folder == null) { Console.Error.WriteLine($"could not create a folder in project {project}"); return 1; }
Console.WriteLine($"Created folder {folder}");
List<string> dice = [];
foreach (var sides in new[] { 6, 20 })
{
    var die = await catalog.CreateDiceAsync(project, $"D{sides}", sides);
    if (die == null) { Console.Error.WriteLine($"could not add a D{sides} to project {project}"); return 1; }
    Console.WriteLine($"Added D{sides}: {die}");
    dice.Add(die);
}
if (!await catalog.MoveAssetToFolderAsync(project, "gameproject", dice, folder)) { Console.Error.WriteLine("could not move the dice into the folder"); return 1; }

var manifest = await catalog.GetFolderManifestAsync(project, "gameproject");
Console.WriteLine($"Project {project}: {manifest.folders.Count} folder(s)");
foreach (var f in manifest.folders)
    Console.WriteLine($"  folder {f.Name} ({f.FolderUid})");
foreach (var a in manifest.folderAssets.Where(a => EnvelopePaths.GetEnvelopeType(a.assetPath) == EnvelopeType.Dice))
    Console.WriteLine($"  dice {a.displayName} in {manifest.folders.FirstOrDefault(f => f.FolderUid == a.folderUid)?.Name ?? "(root)"}: {a.assetPath}");
return 0;
