using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Common
{
    /// <summary>
    /// The File menu's list of recent files, newest first, kept in the RecentFiles setting so the
    /// next start can reopen the last file. Choosing one raises MenuClick.
    /// </summary>
    public class RecentFileList : MenuItem
    {
        /// <summary>
        /// The paths joined by '|', which no Windows path holds.
        /// </summary>
        static readonly Setting sRecentFiles = new Setting("RecentFiles", string.Empty);

        public class MenuClickEventArgs : EventArgs
        {
            public MenuClickEventArgs(string filepath)
            {
                Filepath = filepath;
            }

            public string Filepath { get; private set; }
        }

        public event EventHandler<MenuClickEventArgs> MenuClick;

        public RecentFileList()
        {
            Header = "_Recent Files";
            UpdateItems();
        }

        public List<string> RecentFiles
        {
            get { return new List<string>(sRecentFiles.String.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries)); }
        }

        public void InsertFile(string filepath)
        {
            List<string> files = Without(filepath);
            files.Insert(0, filepath);
            Save(files);
        }

        public void RemoveFile(string filepath)
        {
            Save(Without(filepath));
        }

        List<string> Without(string filepath)
        {
            List<string> files = RecentFiles;
            files.RemoveAll(f => string.Equals(f, filepath, StringComparison.OrdinalIgnoreCase));
            return files;
        }

        void Save(List<string> files)
        {
            sRecentFiles.Set(string.Join("|", files));
            UpdateItems();
        }

        void UpdateItems()
        {
            Items.Clear();
            foreach (string file in RecentFiles)
            {
                // A doubled underscore shows as one, rather than marking an access key.
                MenuItem item = new MenuItem() { Header = file.Replace("_", "__") };
                item.Click += (s, e) =>
                {
                    if (MenuClick != null)
                        MenuClick(this, new MenuClickEventArgs(file));
                };
                Items.Add(item);
            }
        }
    }
}
