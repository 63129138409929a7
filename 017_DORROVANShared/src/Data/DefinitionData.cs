namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// A definition loaded from a catalog item: the parsed definition, its envelope, the
    /// envelope's path and the path of the definition asset.
    /// </summary>
    public class DefinitionData<T> where T : class
    {
        public EnvelopeUtility.GenericEnvelope Envelope { get; set; }
        public T Definition { get; set; }
        public string EnvelopePath { get; set; } = string.Empty;
        public string DefinitionPath { get; set; } = string.Empty;
    }
}
