/*
 * Keeps observable state for two screens: a library browser (projects, folder trees, folder
 * contents, multi-selection, loading, search and status) and a multi-step login form. Each library
 * property setter stores the new value and then raises its own event with no equality check, so
 * assigning the same value still notifies listeners. Changing a returned list in place raises
 * nothing. The login model exposes read-only values that change only through its Set methods. Most
 * of those methods ignore unchanged values, and several store a value without raising any event.
 * The multi-selection is kept in a hash set and an ordered list that are always changed together,
 * with SelectedItem following the most recently selected item.
 */
namespace DORROVAN.Shared.Models;

using DORROVAN.Shared.Data;
using DORROVAN.Shared.Services;
using DORROVAN.Shared.ViewModels;
using lanrovel.shared.CatalogsMgr.Models;

// ============================================================
// LibraryManagerModel
// ============================================================

public class LibraryManagerModel
{
    // --- Model events ---
    public event Action? OnProjectsChanged;
    public event Action? OnSelectedProjectChanged;
    public event Action? OnFolderTreeChanged;
    public event Action? OnSelectedFolderChanged;
    public event Action? OnFolderContentsChanged;
    public event Action? OnSelectedItemChanged;
    public event Action? OnLoadingChanged;
    public event Action? OnSearchChanged;
    public event Action? OnStatusChanged;
    /// <summary>
    /// The argument is the UID of the project whose folder list was just replaced.
    /// </summary>
    public event Action<string>? OnProjectFoldersChanged; // projectUid

    // --- Data ---
    private List<GameProject> _projects = new();
    public List<GameProject> Projects
    {
        get => _projects;
        set { _projects = value; OnProjectsChanged?.Invoke(); }
    }

    private GameProject? _selectedProject;
    public GameProject? SelectedProject
    {
        get => _selectedProject;
        set { _selectedProject = value; OnSelectedProjectChanged?.Invoke(); }
    }

    private List<LibraryFolder> _rootFolders = new();
    public List<LibraryFolder> RootFolders
    {
        get => _rootFolders;
        set { _rootFolders = value; OnFolderTreeChanged?.Invoke(); }
    }

    /// <summary>
    /// Folder lists keyed by project UID. Filled through <see cref="SetProjectFolders"/>.
    /// </summary>
    public Dictionary<string, List<LibraryFolder>> AllProjectFolders { get; } = new();

    /// <summary>
    /// Stores the folder list for a project and raises <see cref="OnProjectFoldersChanged"/>.
    /// </summary>
    public void SetProjectFolders(string projectUid, List<LibraryFolder> folders)
    {
        // The indexer adds a new entry or overwrites the existing list for that UID, so a later
        // call for the same project replaces the earlier folders.
        AllProjectFolders[projectUid] = folders;
        OnProjectFoldersChanged?.Invoke(projectUid);
    }

    private LibraryFolder? _selectedFolder;
    public LibraryFolder? SelectedFolder
    {
        get => _selectedFolder;
        set { _selectedFolder = value; OnSelectedFolderChanged?.Invoke(); }
    }

    private List<ILibraryItem> _folderContents = new();
    public List<ILibraryItem> FolderContents
    {
        get => _folderContents;
        set { _folderContents = value; OnFolderContentsChanged?.Invoke(); }
    }

    private ILibraryItem? _selectedItem;
    public ILibraryItem? SelectedItem
    {
        get => _selectedItem;
        set { _selectedItem = value; OnSelectedItemChanged?.Invoke(); }
    }

    /// <summary>
    /// The hash set gives fast membership checks by Id and rejects repeated Ids, while the list
    /// keeps the order in which items were selected; every selection method updates both.
    /// </summary>
    private readonly HashSet<string> _selectedItemIds = new();
    private readonly List<ILibraryItem> _selectedItems = new();

    /// <summary>Ordered set of every item currently in the multi-selection.</summary>
    public IReadOnlyList<ILibraryItem> SelectedItems => _selectedItems;
    /// <summary>Set of IDs that are currently selected (drives highlight rendering).</summary>
    public IReadOnlyCollection<string> SelectedItemIds => _selectedItemIds;
    /// <summary>Last "anchor" item used for shift-click ranges; updated on every single/ctrl click.</summary>
    public ILibraryItem? SelectionAnchor { get; set; }

    /// <summary>
    /// A null id returns false instead of being looked up.
    /// </summary>
    public bool IsSelected(string itemId) => itemId != null && _selectedItemIds.Contains(itemId);

    /// <summary>Replace the current selection with a single item. Pass null to clear.</summary>
    public void SetSingleSelection(ILibraryItem? item)
    {
        // Both collections are cleared first, so the selection ends up holding either exactly this
        // item or nothing.
        _selectedItemIds.Clear();
        _selectedItems.Clear();
        if (item != null)
        {
            _selectedItemIds.Add(item.Id);
            _selectedItems.Add(item);
        }
        // The anchor becomes the clicked item, so a later shift-click range is measured from here;
        // assigning SelectedItem next raises OnSelectedItemChanged once.
        SelectionAnchor = item;
        SelectedItem = item;
    }

    /// <summary>Toggle an item's membership in the multi-selection (ctrl-click).</summary>
    public void ToggleSelection(ILibraryItem? item)
    {
        if (item == null) return;
        if (_selectedItemIds.Contains(item.Id))
        {
            _selectedItemIds.Remove(item.Id);
            // Removal matches by Id, not by reference, so a different instance with the same Id is
            // removed as well.
            _selectedItems.RemoveAll(i => i.Id == item.Id);
            // After a removal, focus falls back to the most recently added item still selected:
            // with [A,B,C] selected, ctrl-clicking C leaves SelectedItem as B, and removing the
            // last one leaves null.
            SelectedItem = _selectedItems.Count > 0 ? _selectedItems[^1] : null;
        }
        else
        {
            _selectedItemIds.Add(item.Id);
            _selectedItems.Add(item);
            SelectedItem = item;
        }
        // The anchor moves to the toggled item even when that item was just deselected.
        SelectionAnchor = item;
        // The SelectedItem setter above has already raised this event, so listeners are notified
        // twice for each toggle.
        OnSelectedItemChanged?.Invoke();
    }

    /// <summary>Replace the selection with the supplied ordered list (used for shift-click ranges).</summary>
    public void SetRangeSelection(List<ILibraryItem> rangeItems)
    {
        _selectedItemIds.Clear();
        _selectedItems.Clear();
        foreach (var item in rangeItems)
        {
            // HashSet.Add returns false for an Id already added, so a repeated item keeps only its
            // first position: [A,B,A] becomes [A,B] with SelectedItem B.
            if (_selectedItemIds.Add(item.Id))
                _selectedItems.Add(item);
        }
        // SelectionAnchor is left as it was, so further shift-clicks keep extending from the same
        // starting item.
        SelectedItem = _selectedItems.Count > 0 ? _selectedItems[^1] : null;
        OnSelectedItemChanged?.Invoke();
    }

    /// <summary>Clear the entire multi-selection.</summary>
    public void ClearSelection()
    {
        _selectedItemIds.Clear();
        _selectedItems.Clear();
        SelectionAnchor = null;
        SelectedItem = null;
    }

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        // IsLoading and LoadingMessage raise the same event, so a listener re-reads both values on
        // either change.
        set { _isLoading = value; OnLoadingChanged?.Invoke(); }
    }

    private string _loadingMessage = "";
    public string LoadingMessage
    {
        get => _loadingMessage;
        set { _loadingMessage = value; OnLoadingChanged?.Invoke(); }
    }

    private string _searchQuery = "";
    public string SearchQuery
    {
        get => _searchQuery;
        set { _searchQuery = value; OnSearchChanged?.Invoke(); }
    }

    private string _statusMessage = "";
    public string StatusMessage
    {
        get => _statusMessage;
        set { _statusMessage = value; OnStatusChanged?.Invoke(); }
    }
}


// ============================================================
// Login Model
// ============================================================

public class LoginModel
{
    // --- Model events ---
    public event Action<string>? OnUsernameChanged;
    public event Action<string>? OnPasswordChanged;
    public event Action<bool>? OnRememberMeChanged;
    public event Action<int>? OnServerModeChanged;
    public event Action<bool>? OnIsLoggingInChanged;
    public event Action<string, bool>? OnStatusChanged;
    public event Action<LoginStep>? OnStepChanged;

    /// <summary>
    /// Every value is exposed read-only; changing one goes through its Set method so that the
    /// matching event can fire.
    /// </summary>
    private string _username = "";
    public string Username => _username;

    private string _password = "";
    public string Password => _password;

    /// <summary>
    /// Remember-me is on until it is turned off.
    /// </summary>
    private bool _rememberMe = true;
    public bool RememberMe => _rememberMe;

    private int _serverModeIndex;
    public int ServerModeIndex => _serverModeIndex;

    private bool _isLoggingIn;
    public bool IsLoggingIn => _isLoggingIn;

    private string _statusMessage = "";
    public string StatusMessage => _statusMessage;

    private bool _statusIsError;
    public bool StatusIsError => _statusIsError;

    private LoginStep _step;
    public LoginStep Step => _step;

    private DORROVAN.Shared.Services.LoginMethodInfo[] _availableMethods = Array.Empty<DORROVAN.Shared.Services.LoginMethodInfo>();
    public DORROVAN.Shared.Services.LoginMethodInfo[] AvailableMethods => _availableMethods;

    private string _otpCode = "";
    public string OtpCode => _otpCode;

    private string _pendingEmail = "";
    public string PendingEmail => _pendingEmail;

    private string _emailForRecovery = "";
    public string EmailForRecovery => _emailForRecovery;

    // Forgot password Google state
    private bool _forgotGoogleLoading = false;
    public bool ForgotGoogleLoading => _forgotGoogleLoading;

    // --- Mutators ---

    public void SetUsername(string value)
    {
        // An unchanged value returns early, so typing that produces the same text does not notify
        // listeners.
        if (_username == value) return;
        _username = value;
        OnUsernameChanged?.Invoke(value);
    }

    public void SetPassword(string value)
    {
        if (_password == value) return;
        _password = value;
        OnPasswordChanged?.Invoke(value);
    }

    public void SetRememberMe(bool value)
    {
        if (_rememberMe == value) return;
        _rememberMe = value;
        OnRememberMeChanged?.Invoke(value);
    }

    public void SetServerModeIndex(int index)
    {
        if (_serverModeIndex == index) return;
        _serverModeIndex = index;
        OnServerModeChanged?.Invoke(index);
    }

    public void SetIsLoggingIn(bool value)
    {
        if (_isLoggingIn == value) return;
        _isLoggingIn = value;
        OnIsLoggingInChanged?.Invoke(value);
    }

    public void SetStatus(string message, bool isError)
    {
        // A null message is stored as empty, and the event fires even when message and flag are
        // unchanged.
        _statusMessage = message ?? "";
        _statusIsError = isError;
        OnStatusChanged?.Invoke(_statusMessage, isError);
    }

    public void SetStep(LoginStep step)
    {
        // There is no equality check, so setting the current step again still raises
        // OnStepChanged.
        _step = step;
        OnStepChanged?.Invoke(step);
    }

    public void SetAvailableMethods(DORROVAN.Shared.Services.LoginMethodInfo[] methods)
    {
        // This setter and the four below it raise no event, so the UI has to read these values
        // itself after changing them.
        _availableMethods = methods;
    }

    public void SetOtpCode(string code)
    {
        _otpCode = code;
    }

    public void SetPendingEmail(string email)
    {
        _pendingEmail = email;
    }

    public void SetEmailForRecovery(string email)
    {
        _emailForRecovery = email;
    }

    public void SetForgotGoogleLoading(bool value)
    {
        _forgotGoogleLoading = value;
    }
}

// ============================================================
// Shared UI Helper Types
// ============================================================

/// <summary>Lightweight data holder for a workspace template entry in the properties panel.</summary>
public class TemplateItemData
{
    public string TemplateId { get; }
    public string EnvelopePath { get; }
    public string Name { get; }
    /// <summary>
    /// Only the selection flag is mutable; the identifying fields are fixed at construction.
    /// </summary>
    public bool IsSelected { get; set; }

    public TemplateItemData(string templateId, string envelopePath, string name)
    {
        TemplateId = templateId;
        EnvelopePath = envelopePath;
        Name = name;
    }
}
