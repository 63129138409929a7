namespace lanrovel.shared.PluginsMgr
{
    /// <summary>
    /// Encapsulation of the name of a file and its content.
    /// </summary>
    public class FileTextContent
    {
        /// <summary>
        /// Both arguments are stored as given, with no null or empty check.
        /// </summary>
        public FileTextContent(string fileName, string content)
        {
            FileName = fileName;
            Content = content;
        }

        /// <summary>
        /// Name of the file without path.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Content is the file's text held as one string.
        /// </summary>
        public string Content { get; set; }
    }
}
