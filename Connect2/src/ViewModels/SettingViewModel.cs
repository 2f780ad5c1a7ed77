/*
 * Backs the settings page with values read from and written to the shared Configuration, plus an
 * editable list of trusted devices. Each save-path setter writes through and calls
 * Configuration.Save at once, while the Name setter only changes the value in memory and the Save
 * command persists it. TrustDevices is a UI copy of ITrustDeviceCollection that stays empty until
 * Load fills it, and Remove deletes from both.
 */
using Connect2.Models;
using Connect2.Resources.Strings;
using Connect2.Util;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
namespace Connect2.ViewModels
{
	public class SettingViewModel : ViewModelBase
	{
		public ObservableCollection<TrustDevice> TrustDevices { get; } = new ObservableCollection<TrustDevice>();

		private Configuration configuration;

		private RelayCommand save;

		private RelayCommand load;

		private RelayCommand<TrustDevice> remove;

		private ITrustDeviceCollection trustDevicesCollection;

		public string Name
		{
			get
			{
				return this.configuration.Name;
			}
			set
			{
				this.configuration.Name = value;
			}
		}

		public string SavePath
		{
			get
			{
				return this.configuration.DefaultDir;
			}
			set
			{
				this.configuration.DefaultDir = value;
				this.configuration.Save();
			}
		}

		public string SavePicturesPath
		{
			get
			{
				return this.configuration.DefaultPicturesPath;
			}
			set
			{
				this.configuration.DefaultPicturesPath = value;
				this.configuration.Save();
			}
		}

		public string SaveMuscisPath
		{
			get
			{
				return this.configuration.DefaultMusicPath;
			}
			set
			{
				this.configuration.DefaultMusicPath = value;
				this.configuration.Save();
			}
		}

		public string SaveVideoPath
		{
			get
			{
				return this.configuration.DefaultVideosPath;
			}
			set
			{
				this.configuration.DefaultVideosPath = value;
				this.configuration.Save();
			}
		}

		public string SavePhoneFilesPath
		{
			get
			{
				return this.configuration.DefaultPhoneFilesPath;
			}
			set
			{
				this.configuration.DefaultPhoneFilesPath = value;
				this.configuration.Save();
			}
		}

		public RelayCommand Save
		{
			get
			{
				return this.save ?? (this.save = new RelayCommand(delegate()
				{
					this.configuration.Save();
				}));
			}
		}

		public RelayCommand<TrustDevice> Remove
		{
			get
			{
				return this.remove ?? (this.remove = new RelayCommand<TrustDevice>(delegate(TrustDevice device)
				{
					// The UI copy changes first, then the backing collection; if the second call
					// throws, the two disagree until the next Load.
					this.TrustDevices.Remove(device);
					this.trustDevicesCollection.Remove(device);
				}));
			}
		}

		public string HeaderVersion
		{
			get
			{
				// Settings.HeaderTitle is a format string filled with the app name and the
				// four-part version of the executing assembly.
				return string.Format(Settings.HeaderTitle, Common.AppName, Assembly.GetExecutingAssembly().GetName().Version.ToString());
			}
		}

		public RelayCommand Load
		{
			get
			{
				return this.load ?? (this.load = new RelayCommand(delegate()
				{
					this.TrustDevices.Clear();
					// ToList takes a snapshot of the source before the loop, and the Clear above
					// makes repeated loads replace the list rather than append to it.
					foreach (TrustDevice item in this.trustDevicesCollection.TrustDevices.ToList<TrustDevice>())
					{
						this.TrustDevices.Add(item);
					}
				}));
			}
		}

		public SettingViewModel(Configuration configuration, ITrustDeviceCollection trustDevices)
		{
			this.configuration = configuration;
			this.trustDevicesCollection = trustDevices;
		}
	}
}
