using System.Collections.Generic;

namespace UI.Core.Communication.Models.FileManagement
{
    /// <summary>The device's capture dump folder and the names of the files in it.</summary>
    public sealed class FileDumpStructure
    {
        public FileDumpStructure(string folderName)
        {
            FolderName = folderName;
        }

        public string FolderName { get; }

        /// <summary>
        /// Starts empty and is filled after construction; the list itself can be changed by any
        /// holder.
        /// </summary>
        public List<string> FileNames { get; } = new List<string>();
    }
}
