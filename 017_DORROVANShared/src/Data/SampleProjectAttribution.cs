namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Why a project was taken for the catalogued sample (see <see cref="InstructionVersions.AttributeProject"/>).
    /// </summary>
    public enum SampleProjectAttribution
    {
        /// <summary>Not the sample.</summary>
        None,

        /// <summary>Exact match on the starter's project name.</summary>
        StarterName,

        /// <summary>An imported <c>/create</c> stamp of the starter.</summary>
        Stamp,

        /// <summary>Name fallback, when the reset plan recognises the project.</summary>
        NameAndPlayfields
    }
}
