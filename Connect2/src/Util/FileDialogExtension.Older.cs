/*
 * Shows a native picker for files and folders from Connect2.Ffsd.dll, starting in the configured
 * default folder. It then reads the chosen paths one by one and turns each into a FileItem or a
 * DirectoryItem with a fresh id and no parent, root or relative path. OpenFileDialog clears the
 * list first, so Items holds only the latest selection. The method returns true when the picker's
 * result is 1 and false otherwise. A result of -1 also shows a message box, and any exception
 * makes the method return false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using Connect2.Models.Core;
using Connect2.Resources.Strings;
using CommonServiceLocator;

namespace Connect2.Util
{
    public class FileDialogExtension
    {
        private Configuration configuration;
        [DllImport("Connect2.Ffsd.dll", CharSet = CharSet.Auto)]
        public static extern int ShowFileFolderDialog(string sInitDir, string sItem, string sSelect, string sErrorInfo);
        [DllImport("Connect2.Ffsd.dll", CharSet = CharSet.Auto)]
        public static extern bool GetNextSelected([MarshalAs(UnmanagedType.LPWStr)]StringBuilder buf, int iBufSize);
        [DllImport("Connect2.Ffsd.dll", CharSet = CharSet.Auto)]
        public static extern bool GetFirstSelected([MarshalAs(UnmanagedType.LPWStr)]StringBuilder buf, int iBufSize);

        public FileDialogExtension(Configuration configuration)
        {
            this.configuration = configuration;
            this._Items = new List<ItemInfoBase>();
        }
        /// <summary>
        /// Created in the constructor and refilled by each OpenFileDialog call.
        /// </summary>
        private IList<ItemInfoBase> _Items;
        public bool OpenFileDialog()
        {
            bool flag = false;
            try
            {
                this._Items.Clear();
                string str = this.configuration.DefaultDir;
                string errorText = "This location cannot be selected to send.\nPlease try another location.";
                // Result codes: 1 reads the selection, -1 shows the message below, and any other
                // value returns false with the list left empty.
                int flag2 = ShowFileFolderDialog(str, FileTransferPage.FileDialogItems, FileTransferPage.FileDialogCopy, errorText);
                if (flag2 == 1)
                {
                    // The same buffer is reused for every path, and its capacity matches the 256
                    // passed as iBufSize on each call.
                    StringBuilder buf = new StringBuilder(256);
                    // GetFirstSelected starts the walk and GetNextSelected moves it on, until
                    // either call returns false.
                    for (bool flag3 = GetFirstSelected(buf, 256); flag3; flag3 = GetNextSelected(buf, 256))
                    {
                        FileItem item = new FileItem(buf.ToString(), null);
                        // A path that is not an existing file is tried as a directory, and a path
                        // that is neither is dropped.
                        if (item.Exists)
                        {
                            // The "N" format gives 32 hex digits with no hyphens.
                            item.FileId = Guid.NewGuid().ToString("N");
                            item.Length = item.ActualLength;
                            item.Parent = null;
                            item.Root = null;
                            item.RelativePath = string.Empty;
                            this._Items.Add(item);
                        }
                        else
                        {
                            DirectoryItem item2 = new DirectoryItem(buf.ToString());
                            if (item2.Exists)
                            {
                                item2.FileId = Guid.NewGuid().ToString("N");
                                item2.Length = item2.ActualLength;
                                item2.Parent = null;
                                item2.Root = null;
                                item2.RelativePath = string.Empty;
                                this._Items.Add(item2);
                            }
                        }
                    }
                    // Set even when no selected path exists on disk, so true may come with an
                    // empty Items.
                    flag = true;
                }
                else if ((flag2 == -1))
                {
                    string text2 = "This location cannot be selected to send.\nPlease try another location.";
                    string caption = "Connect 2";
                    MessageBox.Show(text2, caption);
                }
            }
            catch
            {
                // Items added before the exception stay in the list.
                flag = false;
            }
            return flag;
        }

        /// <summary>
        /// Returns the live list rather than a snapshot, so the next OpenFileDialog call clears
        /// what a caller is holding.
        /// </summary>
        public IEnumerable<ItemInfoBase> Items
        {
            get
            {
                return this._Items;
            }
        }
    }
}
