namespace DORROVAN.Shared.Data;

/// <summary>The role a project image plays, recognised by its name.</summary>
public enum ProjectImageRole
{
    WelcomeScreen,
    TitleImage,
    InviteHeader,
    GameOverHeader
}
