namespace DORROVAN.Shared.ViewModels
{
    /// <summary>
    /// One sign-in provider button; the three fields go together for each provider.
    /// </summary>
    public class AuthMethodVM
    {
        public string MethodId { get; set; } = "";   // "google" | "github"
        public string Label    { get; set; } = "";   // "Continue with Google"
        public string CssClass { get; set; } = "";   // "google-btn" | "github-btn"
    }

    /// <summary>
    /// Sign-in screen state; the inputs hold text typed so far and are reset by the host.
    /// </summary>
    public class LoginScreenVM
    {
        // Input values (driven by C# properties, rendered to inputs)
        public string Username { get; set; } = "";
        /// <summary>
        /// Empty by default, so no provider buttons are shown until the host lists them.
        /// </summary>
        public AuthMethodVM[] AvailableMethods { get; set; } = System.Array.Empty<AuthMethodVM>();

        /// <summary>
        /// Holds the typed password in plain text in this model while the screen is open.
        /// </summary>
        public string Password { get; set; } = "";
        /// <summary>
        /// Defaults to checked.
        /// </summary>
        public bool RememberMe { get; set; } = true;
        public string OtpCode { get; set; } = "";
        public string EmailForRecovery { get; set; } = "";

        // Visibility & state flags
        public LoginStep Step { get; set; }
        /// <summary>
        /// Navigation and enable flags that the host sets for the current Step.
        /// </summary>
        public bool ShowBackButton { get; set; }
        public bool InputsEnabled { get; set; } = true;
        public bool PrimaryEnabled { get; set; } = true;

        // Button text
        public string PrimaryButtonLabel { get; set; } = "";

        // Links & status
        public string ForgotOrLabel { get; set; } = "";
        /// <summary>
        /// Defaults to not loading; ForgotGoogleLoading shows a busy state on the Google recovery
        /// button.
        /// </summary>
        public string ForgotGoogleButtonLabel { get; set; } = "";
        public bool ForgotGoogleLoading { get; set; } = false;

        /// <summary>
        /// Empty means no status line is shown.
        /// </summary>
        public string StatusMessage { get; set; } = "";
        public string StatusCssClass { get; set; } = ""; // "status-success", "status-error", or empty

        // Server (staging/prod) selector
        public int ServerModeIndex { get; set; } = 0;

        // Loading overlay
        public bool ShowLoading { get; set; } = false;
    }
}
