using System.Collections.Generic;
using System.Linq;
using Connect2.Models;
using Connect2.Properties;
using Connect2.Security;

namespace Connect2.Util
{
    /// <summary>
    /// Trusted devices, saved as JSON in Settings.PeerMobileID; each device's key file is handled
    /// by SecureManager under the device ID.
    /// </summary>
    public class PeerMobileIDManager : ITrustDeviceCollection
    {
        private IList<TrustDevice> trustDevices;
        private SecureManager secureManager;
        public PeerMobileIDManager(SecureManager secureManager)
        {
            this.secureManager = secureManager;
        }

        public IEnumerable<TrustDevice> TrustDevices
        {
            get
            {
                if (trustDevices == null)
                {
                    trustDevices = Convertor.FromJson<IList<TrustDevice>>(Settings.Default.PeerMobileID);
                }
                
                if (trustDevices == null)
                {
                    trustDevices = new List<TrustDevice>();
                }

                return trustDevices;
            }
        }

        public void Add(TrustDevice device)
        {
            // For a new ID, the settings are saved first and then the temporary key is made
            // permanent; if that step throws, the device stays listed.
            if (!TrustDevices.Any(d => d.ID.Equals(device.ID)))
            {
                // doesn't exist
                trustDevices.Add(device);
                Save();

                // rename temp key file to final key path.
                // We can be very sure we are supposed to save the new key file because 
                // only when a device connect to us and we think the device is new
                // we call this function.
                secureManager.MakeTempKeyPermanent(device.ID);
            }
            else
            {
                //name different in nearby
                if (!trustDevices.FirstOrDefault(d => d.ID.Equals(device.ID)).Name.Equals(device.Name))
                {
                    trustDevices
                        .FirstOrDefault(d => d.ID.Equals(device.ID)).Name = device.Name;

                    Save();
                }
            }
        }

        public void Remove(string id)
        {
            var device = TrustDevices.FirstOrDefault(d => d.ID.Equals(id));
            this.Remove(device);
        }

        public void Remove(TrustDevice device)
        {
            // A null list means the devices were never loaded, so there is nothing to remove.
            if (device == null || trustDevices == null)
            {
                return;
            }

            trustDevices.Remove(device);

            Save();

            // The key is deleted only after the removal is saved.
            secureManager.DeleteKey(device.ID);
        }

        private void Save()
        {
            Settings.Default.PeerMobileID = Convertor.ToJson(trustDevices);
            Settings.Default.Save();
        }
    }
}
