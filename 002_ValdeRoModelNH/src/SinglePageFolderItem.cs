using System.Collections.Generic;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// One folder of a page bundle's index (bundleinfo.binf): its name relative to the parent folder,
    /// its files and its subfolders. The root folder's name is empty.
    /// </summary>
    public class SinglePageFolderItem
    {
        public string Name { get; set; }
        public List<SinglePageFileItem> FileItems { get; set; }
        public List<SinglePageFolderItem> FolderItems { get; set; }
    }

    /// <summary>
    /// One file of a page bundle: where its bytes start in bundle.bdat and how many there are.
    /// </summary>
    public class SinglePageFileItem
    {
        public string Name { get; set; }
        public long Position { get; set; }
        public long Length { get; set; }
    }
}
