/*
 * Exposes the Name and default save folder of the shared Configuration to the settings view and
 * writes straight through to it. DefaultDir is also the picker's start folder and the base for
 * received files. Changes are only written out when the Save command calls Configuration.Save, and
 * no change notification is raised for either property.
 */
using Connect2.Util;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace Connect2.ViewModels
{
    public class SettingViewModel : ViewModelBase
    {
        private Configuration configuration;
        private RelayCommand save;
        public SettingViewModel(Configuration configuration)
        {
            this.configuration = configuration;
        }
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
                return configuration.DefaultDir;
            }
            set
            {
                this.configuration.DefaultDir = value;
            }
        }
        public RelayCommand Save
        {
            get
            {
                // Created on first read and cached, so every binding gets the same command
                // instance.
                return save ?? (save = new RelayCommand(() => {
                    this.configuration.Save();
                }));
            }
        }
    }
}
