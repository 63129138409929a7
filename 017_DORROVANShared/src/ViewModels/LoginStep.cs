namespace DORROVAN.Shared.ViewModels
{
    /// <summary>Step of the login flow.</summary>
    public enum LoginStep
    {
        /// <summary>
        /// Steps are listed in the order the flow normally visits them.
        /// </summary>
        UsernameEntry,
        MethodSelection,
        PasswordEntry,
        OtpEntry,
        /// <summary>
        /// Waiting state while an external sign-in completes.
        /// </summary>
        GisPending,
        ForgotUsername
    }
}
