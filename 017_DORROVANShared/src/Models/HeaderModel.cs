/*
 * Holds the header's button, visibility, breadcrumb and tooltip state as properties whose setters
 * store a new value and then raise a change event. Each setter returns early when the value is
 * unchanged, so an event fires only on a real change. Events are raised synchronously after the
 * field is written, so a handler that reads the property sees the new value.
 */
using System;

namespace DORROVAN.Shared.Models;

/// <summary>
/// Presentation state for the application header. <c>AppState</c> pushes
/// security/route changes into it and <c>Header.razor</c> subscribes by
/// binding — so nothing outside the component reaches into its private
/// fields (principle 3: models calculate, UI renders) and no magic texts
/// are re-typed at call sites (principle 17).
/// </summary>
public class HeaderModel
{
    private bool _canGoToGameBox;
    private bool _canGoToLibrary;
    private bool _canGoToDeckComposer;
    private bool _canLogout;
    private bool _hasProjectSelected;
    /// <summary>
    /// The header starts visible with both side buttons shown, so they display until a caller turns
    /// them off.
    /// </summary>
    private bool _isVisible = true;
    private string _breadcrumbsText = string.Empty;
    private string _userTooltip = "User Profile";
    private bool _showLibraryManagerButton = true;
    private bool _showAiChatButton = true;

    public bool CanGoToGameBox
    {
        get => _canGoToGameBox;
        // All five navigation flags raise the same argument-less event, so a handler cannot tell
        // which flag changed and must re-read the ones it needs.
        set { if (_canGoToGameBox == value) return; _canGoToGameBox = value; OnButtonStatesChanged?.Invoke(); }
    }

    public bool CanGoToLibrary
    {
        get => _canGoToLibrary;
        set { if (_canGoToLibrary == value) return; _canGoToLibrary = value; OnButtonStatesChanged?.Invoke(); }
    }

    public bool CanGoToDeckComposer
    {
        get => _canGoToDeckComposer;
        set { if (_canGoToDeckComposer == value) return; _canGoToDeckComposer = value; OnButtonStatesChanged?.Invoke(); }
    }

    public bool CanLogout
    {
        get => _canLogout;
        set { if (_canLogout == value) return; _canLogout = value; OnButtonStatesChanged?.Invoke(); }
    }

    public bool HasProjectSelected
    {
        get => _hasProjectSelected;
        set { if (_hasProjectSelected == value) return; _hasProjectSelected = value; OnButtonStatesChanged?.Invoke(); }
    }

    public bool IsVisible
    {
        get => _isVisible;
        set { if (_isVisible == value) return; _isVisible = value; OnVisibilityChanged?.Invoke(value); }
    }

    public string BreadcrumbsText
    {
        get => _breadcrumbsText;
        // The comparison is ordinal, so a change in letter case alone still counts as a change and
        // raises the event.
        set { if (string.Equals(_breadcrumbsText, value, StringComparison.Ordinal)) return; _breadcrumbsText = value; OnBreadcrumbsChanged?.Invoke(value); }
    }

    public string UserTooltip
    {
        get => _userTooltip;
        set { if (string.Equals(_userTooltip, value, StringComparison.Ordinal)) return; _userTooltip = value; OnUserTooltipChanged?.Invoke(value); }
    }

    public bool ShowLibraryManagerButton
    {
        get => _showLibraryManagerButton;
        set { if (_showLibraryManagerButton == value) return; _showLibraryManagerButton = value; OnSideButtonVisibilityChanged?.Invoke(); }
    }

    public bool ShowAiChatButton
    {
        get => _showAiChatButton;
        set { if (_showAiChatButton == value) return; _showAiChatButton = value; OnSideButtonVisibilityChanged?.Invoke(); }
    }

    public event Action? OnButtonStatesChanged;
    /// <summary>
    /// Visibility, breadcrumbs and tooltip handlers receive the new value directly, while the
    /// button and side-button events carry no argument.
    /// </summary>
    public event Action<bool>? OnVisibilityChanged;
    public event Action<string>? OnBreadcrumbsChanged;
    public event Action<string>? OnUserTooltipChanged;
    public event Action? OnSideButtonVisibilityChanged;
}
