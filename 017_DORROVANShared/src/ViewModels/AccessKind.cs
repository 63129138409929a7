/*
 * Lists eight project access levels, covering private, public and shared cases, most split into
 * read-only and editable forms.
 */
namespace DORROVAN.Shared.ViewModels
{
    /// <summary>Sharing / access level of a project.</summary>
    public enum AccessKind
    {
        Private,
        PublicReadOnly,
        PublicCollaborative,
        SharedWithPeopleReadOnly,
        SharedWithPeopleCanEdit,
        PublicAndShared,
        SharedWithYouReadOnly,
        SharedWithYouCanEdit
    }
}
