namespace ExecutionTool.CopyOnPremises
{
    using System.Collections.Generic;
    using System.IO;
    using ExecutionTool.Common;
    using ExecutionTool.Profile;

    /// <summary>
    /// Provides a set of operations on file system.
    /// </summary>
    public interface IOnPremisesAdapter : IConnectivityTestable<OnPremisesLocation>
    {
        /// <summary>
        /// Get file size for a specific file.
        /// </summary>
        /// <param name="filePath">File path.</param>
        /// <returns>The size of the file.</returns>
        double GetFileSizeInBytes(string filePath);

        /// <summary>
        /// Get metadata of a specific file.
        /// </summary>
        /// <param name="filePath">File path.</param>
        /// <returns>The metadata in a dicatioanry format.</returns>
        Dictionary<string, string> GetMetadata(string filePath);

        /// <summary>
        /// List blobs in a specific folder.
        /// </summary>
        /// <param name="folderPath">Folder path (directory).</param>
        /// <returns>The blobs in the folder.</returns>
        IEnumerable<FileInfo> ListBlobs(string folderPath);

        /// <summary>
        /// Set metadata for a specific file.
        /// </summary>
        /// <param name="filePath">File path.</param>
        /// <param name="metadata">The metadata in a dictionary format to be set.</param>
        void SetMetadata(string filePath, Dictionary<string, string> metadata);
    }
}
