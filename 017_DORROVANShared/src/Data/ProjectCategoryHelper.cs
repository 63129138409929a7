using DORROVAN.Shared.Localization;
using lanrovel.shared.CatalogsMgr.Models;

namespace DORROVAN.Shared.Data;

public static class ProjectCategoryHelper
{
    public static bool IsMyProject(GameProject p, string currentUsername, string currentUserUid = "")
    {
        if (p == null) return false;
        // The uid comparison decides whenever both uids exist, even when the usernames would
        // match; the case-insensitive username test is only a fallback.
        if (!string.IsNullOrEmpty(currentUserUid) && !string.IsNullOrEmpty(p.CreatedByUid))
            return string.Equals(p.CreatedByUid, currentUserUid, StringComparison.Ordinal);
        return !string.IsNullOrEmpty(currentUsername)
            && string.Equals(p.CreatedByUsername, currentUsername, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the project should open read-only: not the viewer's own, and
    /// not explicitly shared with write access. ComputeCanInvite delegates
    /// here, so this cannot disagree with invite authority.
    /// </summary>
    public static bool ComputeProjectReadOnly(GameProject project, string currentUsername, string currentUserUid)
    {
        if (project == null) return true;
        if (IsMyProject(project, currentUsername, currentUserUid)) return false;
        // A missing ACL counts as no access, so a project that is not the viewer's own opens
        // read-only.
        var level = project.AccessControl?.GetAccessLevel(currentUserUid) ?? "none";
        // Only write and admin levels lift read-only; "ro" still leaves the project read-only.
        return level is not "rw" and not "adm";
    }

    /// <summary>
    /// Whether the project is shared with everyone.
    /// </summary>
    public static bool IsPublicProject(GameProject project)
    {
        if (project == null) return false;
        // An empty viewer uid limits the check to the all-users level, so a grant to one viewer
        // never makes a project public.
        return ClassifySharedBucket(project.AccessControl, "") == SharedBucket.Public;
    }

    public static bool ComputeCanInvite(GameProject project, string currentUsername, string currentUserUid,
        bool isGuest, bool isObserver)
    {
        if (isGuest || isObserver) return false;
        if (project == null) return false;
        // Anyone who may write may invite; a read-only viewer may still invite to a public
        // project.
        if (!ComputeProjectReadOnly(project, currentUsername, currentUserUid)) return true;
        return IsPublicProject(project);
    }

    public static bool HasReadAccess(GameProject project, string currentUsername, string currentUserUid)
    {
        if (project == null) return false;
        if (IsMyProject(project, currentUsername, currentUserUid)) return true;
        // Shared either publicly or to this viewer counts as readable.
        return ClassifySharedBucket(project.AccessControl, currentUserUid) != SharedBucket.Other;
    }

    /// <summary>
    /// May this viewer play the project's playfield? With at most one seat,
    /// read access is enough; otherwise play mirrors invite authority.
    /// </summary>
    public static bool CanPlayPlayfield(GameProject project, string currentUsername, string currentUserUid, int? seats)
    {
        // Both null seats and more than one seat take the invite rule; only a known count of zero
        // or one needs read access alone.
        if (seats is <= 1) return HasReadAccess(project, currentUsername, currentUserUid);
        return ComputeCanInvite(project, currentUsername, currentUserUid, isGuest: false, isObserver: false);
    }

    /// <summary>
    /// The project a command asked for. A uid is the project's stable
    /// identity, so uid wins, and the name is consulted only when the uid
    /// finds nothing: an exact name first, then a name prefix.
    /// </summary>
    public static GameProject ResolveProject(IEnumerable<GameProject> visible, string uid, string name)
    {
        if (visible == null) return null;
        // The sequence is materialised once so the uid and the two name passes do not enumerate it
        // up to three times.
        var list = visible as IList<GameProject> ?? visible.ToList();
        if (!string.IsNullOrEmpty(uid))
        {
            var byUid = list.FirstOrDefault(p =>
                string.Equals(p?.Uid, uid, StringComparison.Ordinal));
            if (byUid != null) return byUid;
        }
        if (string.IsNullOrEmpty(name)) return null;
        return list.FirstOrDefault(p =>
                string.Equals(p?.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? list.FirstOrDefault(p =>
                (p?.Name ?? "").StartsWith(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The outcome of resolving a name against the viewer's own projects.
    /// A name the viewer holds two projects under identifies neither, so the
    /// name binds only when exactly one own project carries it.
    /// </summary>
    /// <param name="Project">The unambiguous own project, when there is one.</param>
    /// <param name="Error">Why the name was refused outright, when it was.</param>
    public readonly record struct OwnProjectLookup(GameProject Project, string Error);

    /// <summary>
    /// Resolves a name among the viewer's own projects only. A name is
    /// refused when two or more own projects carry it, naming the
    /// conflicting uids.
    /// </summary>
    public static OwnProjectLookup FindOwnProjectByName(IEnumerable<GameProject> all, string name,
        string currentUsername, string currentUserUid)
    {
        if (all == null || string.IsNullOrEmpty(name))
            return new OwnProjectLookup(null, null);
        var own = all.Where(p => p != null
            && IsMyProject(p, currentUsername, currentUserUid)
            && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
        if (own.Count == 0) return new OwnProjectLookup(null, null);
        if (own.Count == 1) return new OwnProjectLookup(own[0], null);
        // Listing every conflicting uid lets the user pick one by uid, which this lookup never
        // refuses.
        var uids = string.Join(", ", own.Select(h => h.Uid));
        return new OwnProjectLookup(null,
            $"Error: {own.Count} of your projects are named '{name}' ({uids}). The name does not identify one project — " +
            "rename one of them (rename_project) so the names differ, then retry.");
    }

    /// <summary>
    /// The one place a command's project reference becomes a project: by
    /// uid when one is given, otherwise by name among the viewer's own
    /// projects.
    /// </summary>
    public static OwnProjectLookup FindOwnProject(IEnumerable<GameProject> all, string uid, string name,
        string currentUsername, string currentUserUid)
    {
        if (all == null) return new OwnProjectLookup(null, null);
        // A uid never refuses — the refusal is on ambiguous names alone — and
        // a uid that matches nothing falls through to plain non-resolution.
        if (!string.IsNullOrEmpty(uid))
            return new OwnProjectLookup(
                all.FirstOrDefault(p => p != null && string.Equals(p.Uid, uid, StringComparison.Ordinal)), null);
        return FindOwnProjectByName(all, name, currentUsername, currentUserUid);
    }

    /// <summary>
    /// The project a name identifies within an already-visible list, but
    /// ONLY when exactly one project in it carries that spelling — two
    /// matches are null, so the caller refuses rather than guesses. Never a
    /// prefix match.
    /// </summary>
    public static GameProject FindUnambiguousProjectByName(IEnumerable<GameProject> visible, string name)
    {
        if (visible == null || string.IsNullOrEmpty(name)) return null;
        GameProject match = null;
        foreach (var p in visible)
        {
            if (p == null || !string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            // A second spelling match ends the search with null at once; later entries cannot
            // restore a match.
            if (match != null) return null;
            match = p;
        }
        return match;
    }

    /// <summary>
    /// Which project uid, if any, a command that carries a name refers to.
    /// With no requested name the loaded uid is returned; otherwise the
    /// loaded uid binds only when the loaded project carries that spelling.
    /// </summary>
    /// <param name="loadedUid">The uid of the project currently mounted.</param>
    /// <param name="loadedName">Its spelling.</param>
    /// <param name="requestedName">The spelling the command names.</param>
    /// <returns>The loaded project's uid, or null when this spelling is not it.</returns>
    public static string MountedProjectUidFor(string loadedUid, string loadedName, string requestedName) =>
        MountedProjectUidFor(loadedUid, loadedName, requestedName, null, null);

    /// <summary>
    /// As the three-argument form, but the current project's uid wins when
    /// the requested name is its spelling.
    /// </summary>
    public static string MountedProjectUidFor(string loadedUid, string loadedName, string requestedName,
        string currentUid, string currentName)
    {
        // The current project is checked before the loaded one, so when both carry the requested
        // name the current uid wins.
        if (!string.IsNullOrEmpty(currentUid) && !string.IsNullOrEmpty(requestedName)
            && string.Equals(currentName, requestedName, StringComparison.OrdinalIgnoreCase))
            return currentUid;
        if (string.IsNullOrEmpty(loadedUid)) return null;
        // No requested name means the command means the mounted project itself.
        if (string.IsNullOrEmpty(requestedName)) return loadedUid;
        if (!string.Equals(loadedName, requestedName, StringComparison.OrdinalIgnoreCase)) return null;
        return loadedUid;
    }

    /// <summary>
    /// Decides which identity a mounted project carries after an arrival: a
    /// server grant's stamped uid wins; otherwise the resolved project's uid,
    /// then the stamped uid, then empty.
    /// </summary>
    public static string MountProjectUid(bool grantArrival, string stampedUid, GameProject resolved)
    {
        if (grantArrival && !string.IsNullOrEmpty(stampedUid)) return stampedUid;
        // Without a grant the resolved uid is preferred; an empty stamped uid passes through as
        // empty, and only null falls back to "".
        return resolved?.Uid ?? stampedUid ?? "";
    }

    /// <summary>
    /// Label the provenance of a project in the picker.
    /// </summary>
    public static string OwnershipLabel(GameProject project, string currentUsername, string currentUserUid)
    {
        if (IsMyProject(project, currentUsername, currentUserUid)) return "own";
        // The label follows the same buckets as the read check, so "shared_other" marks a project
        // this viewer has no ACL access to.
        return ClassifySharedBucket(project.AccessControl, currentUserUid) switch
        {
            SharedBucket.Public => "shared_public",
            SharedBucket.SharedWithMe => "shared_with_me",
            _ => "shared_other",
        };
    }

    public static bool IsDorrovanGenericSet(GameProject p)
    {
        var name = p.Name ?? "";
        var owner = p.CreatedByUsername ?? "";
        // Any one substring match in the name or owner puts a project in the generic sets;
        // matching is case-insensitive and partial, so an owner such as "sysadmin" also matches.
        return name.Contains("DORROVAN", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Generic", StringComparison.OrdinalIgnoreCase)
            || owner.Contains("admin", StringComparison.OrdinalIgnoreCase)
            || owner.Contains("system", StringComparison.OrdinalIgnoreCase)
            || owner.Contains("dorrovan", StringComparison.OrdinalIgnoreCase)
            || owner.Contains("application", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Classify an ACL into its discovery bucket for one viewer.</summary>
    public static SharedBucket ClassifySharedBucket(CatalogAccessControl ac, string viewerUid)
    {
        if (ac == null) return SharedBucket.Other;
        // The all-users level is tested first, so a public project is Public even when the viewer
        // holds their own grant.
        if (IsEffectiveLevel(ac.AllUsers)) return SharedBucket.Public;
        if (IsEffectiveLevel(ac.GetAccessLevel(viewerUid))) return SharedBucket.SharedWithMe;
        return SharedBucket.Other;
    }

    /// <summary>
    /// Unknown or "none" levels are not effective and fall to Other.
    /// </summary>
    private static bool IsEffectiveLevel(string level) => level is "ro" or "rw" or "adm";

    /// <summary>
    /// The picker's three sections: the viewer's own projects, other
    /// projects, and generic sets.
    /// </summary>
    public static IEnumerable<(string name, string category, IEnumerable<GameProject> items)> GetCategories(
        IEnumerable<GameProject> projects, string currentUsername, string currentUserUid = "")
    {
            if (projects == null) yield break;

            var projectList = projects.ToList();

            // The three lists split the input without overlap: own first, then generic sets and
            // the rest among projects that are not own.
            var myProjects = projectList.Where(p => IsMyProject(p, currentUsername, currentUserUid)).ToList();
            var dorrovanProjects = projectList.Where(p => !IsMyProject(p, currentUsername, currentUserUid) && IsDorrovanGenericSet(p)).ToList();
            var publicProjects = projectList.Where(p => !IsMyProject(p, currentUsername, currentUserUid) && !IsDorrovanGenericSet(p)).ToList();

            // Sections are always yielded in this order, even when empty.
            yield return (Localizer.Get("lm_category_my_prototypes"), "my-games", myProjects);
            yield return (Localizer.Get("lm_category_public_games"), "public-games", publicProjects);
            yield return (Localizer.Get("lm_category_dorrovan_generic"), "dorrovan-generic-sets", dorrovanProjects);
    }
}
