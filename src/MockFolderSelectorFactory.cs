/*
 * A test double that acts as its own folder selector for any folder type and parent, returning
 * whatever SelectedFolderPath holds for both the default path and the picked path.
 */
using System.Windows.Forms;

namespace TelraLin.OutlookPlugin
{
    class MockFolderSelectorFactory : IFolderSelectorFactory, IFolderSelector
    {
        public IFolderSelector CreateFolderSelector(FolderType folderType, Control parent)
        {
            return this;
        }


        public OutlookFolderId SelectedFolderPath { get; set; }

        /// <summary>
        /// Validation gives this flag for every path; it starts out true.
        /// </summary>
        public bool SelectedPathIsValid { get; set; } = true;

        public OutlookFolderId DefaultFolderPath()
        {
            return SelectedFolderPath;
        }

        public OutlookFolderId PickFolderPath()
        {
            return SelectedFolderPath;
        }

        public bool ValidateFolderPath(OutlookFolderId path)
        {
            return SelectedPathIsValid;
        }

        public void Initialize()
        {
        }
    }
}
