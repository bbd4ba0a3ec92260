namespace PriraTor.Connectors.WebDav.Library.Models
{
    /// <summary>
    /// One WebDAV resource from a PROPFIND response.
    /// </summary>
    public class NodeInfo
    {
        /// <summary>
        /// This holds the node's path relative to the server root.
        /// </summary>
        public string RelativePath;

        /// <summary>
        /// This hold's the nodes full absolute path on the server.
        /// </summary>
        public string FullPath;
        
        /// <summary>
        /// Raw displayname text, which servers may send as empty.
        /// </summary>
        public string DisplayName;

        /// <summary>
        /// Flag to indicate whether the Node is a collection (folder) or not.
        /// </summary>
        public bool IsCollection;

        /// <summary>
        /// False unless the server sent an ishidden value of "1".
        /// </summary>
        public bool IsHidden;
    }
}
