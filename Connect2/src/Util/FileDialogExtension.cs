/*
 * Shows a native dialog from Connect2.Ffsd.dll in which files and folders can be picked together,
 * then reads the chosen paths back one at a time from the same DLL and turns each existing one
 * into a FileItem or DirectoryItem. The results sit in a list that OpenFileDialog clears on entry
 * and Items exposes, so Items reflects only the most recent call, and a cancelled, refused or
 * failed call leaves it empty. Exceptions inside OpenFileDialog are swallowed and reported only as
 * a false result.
 */
using Connect2.Models.Core;
using Connect2.Properties;
using Connect2.Resources.Strings;
using Microsoft.VisualBasic.FileIO;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
namespace Connect2.Util
{
	public class FileDialogExtension
	{
		[DllImport("Connect2.Ffsd.dll", CharSet = CharSet.Auto, EntryPoint = "ShowFileFolderDialog")]
		public static extern int ShowFileFolderDialog(string sInitDir, string sItem, string sSelect, string sErrorInfo);

		[DllImport("Connect2.Ffsd.dll", CharSet = CharSet.Auto, EntryPoint = "GetNextSelected")]
		public static extern bool GetNextSelected([MarshalAs(UnmanagedType.LPWStr)] StringBuilder buf, int iBufSize);

		[DllImport("Connect2.Ffsd.dll", CharSet = CharSet.Auto, EntryPoint = "GetFirstSelected")]
		public static extern bool GetFirstSelected([MarshalAs(UnmanagedType.LPWStr)] StringBuilder buf, int iBufSize);

		private Configuration configuration;

		private IList<ItemInfoBase> _Items;

		public FileDialogExtension(Configuration configuration)
		{
			this.configuration = configuration;
			this._Items = new List<ItemInfoBase>();
		}

		public bool OpenFileDialog()
		{
			try
			{
				bool picked = false;
				this._Items.Clear();
				string sInitDir = this.configuration.DefaultDir;
				string sErrorInfo = "This location cannot be selected to send.\nPlease try another location.";
				int dialogResult = FileDialogExtension.ShowFileFolderDialog(sInitDir, FileTransferPage.FileDialogItems, FileTransferPage.FileDialogCopy, sErrorInfo);
				// A result of 1 means paths were chosen; -1 shows the same text that was passed as
				// the dialog's error info; any other value returns false with Items empty.
				if (dialogResult == 1)
				{
					StringBuilder stringBuilder = new StringBuilder(256);
					bool hasPath = FileDialogExtension.GetFirstSelected(stringBuilder, 256);
					// GetFirstSelected fills the 256-character buffer and returns true while a
					// path is available; GetNextSelected reuses the same buffer for each following
					// path until it returns false.
					while (hasPath)
					{
						FileItem fileItem = new FileItem(new FileInfo(stringBuilder.ToString()), null);
						if (fileItem.Exists)
						{
							// Each pick is detached from any parent and root, with an empty
							// relative path, and its Length is taken from the size actually on
							// disk.
							fileItem.Length = fileItem.ActualLength;
							fileItem.Parent = null;
							fileItem.Root = null;
							fileItem.RelativePath = string.Empty;
							this._Items.Add(fileItem);
						}
						else
						{
							// A path that is neither an existing file nor an existing directory is
							// skipped without notice.
							DirectoryItem directoryItem = new DirectoryItem(stringBuilder.ToString());
							if (directoryItem.Exists)
							{
								directoryItem.Length = directoryItem.ActualLength;
								directoryItem.Parent = null;
								directoryItem.Root = null;
								directoryItem.RelativePath = string.Empty;
								this._Items.Add(directoryItem);
							}
						}
						hasPath = FileDialogExtension.GetNextSelected(stringBuilder, 256);
					}
					picked = true;
				}
				else if (dialogResult == -1)
				{
					string messageBoxText = "This location cannot be selected to send.\nPlease try another location.";
					string caption = "Connect 2";
					MessageBox.Show(messageBoxText, caption);
				}
				return picked;
			}
			catch
			{
			}
			return false;
		}

		public IEnumerable<ItemInfoBase> Items
		{
			get
			{
				return this._Items;
			}
		}
	}
}
