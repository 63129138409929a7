namespace DORROVAN.Shared.Data.Scripting;

/// <summary>
/// Semantic kind of one editor-bridge instruction, read from a projection's "category" field
/// (see <see cref="InstructionJsonMapper"/>). Display pacing is separate: <see cref="InstructionPacing"/>.
/// </summary>
public enum InstructionCategory
{
    /// <summary>Unknown or unspecified.</summary>
    None,

    /// <summary>Screen, project or panel navigation.</summary>
    Navigation,

    /// <summary>A UI gesture: click, drag, text input.</summary>
    Input,

    /// <summary>A change to project content.</summary>
    Edit,

    /// <summary>A read-only query.</summary>
    Query,

    /// <summary>Waiting, pausing, expecting or asserting a state.</summary>
    Check,

    /// <summary>Branching: if / else.</summary>
    Control,

    /// <summary>Log, section and message lines.</summary>
    Annotation
}
