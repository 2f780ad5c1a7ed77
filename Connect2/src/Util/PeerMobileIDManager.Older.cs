/*
 * Keeps the list of trusted devices as JSON in the PeerMobileID setting and ties each entry to a
 * key in SecureManager. The list is loaded lazily on first access and replaced with an empty list
 * if the JSON is missing or unreadable. Adding a new ID saves the list and turns the current
 * temporary secret into that device's permanent key. Removing an entry saves the list and deletes
 * the stored key.
 */
using Connect2.Models;
using Connect2.Security;
using System.Collections.Generic;
using System.Linq;

namespace Connect2.Util
{
    public class PeerMobileIDManager : ITrustDeviceCollection
    {

        public PeerMobileIDManager(SecureManager secureManager)
        {
            this.secureManager = secureManager;
        }

        IList<TrustDevice> trustDevices;
        SecureManager secureManager;

        public IEnumerable<TrustDevice> TrustDevices
        {
            get
            {
                if (trustDevices == null)
                {
                    trustDevices = Convertor.FromJson<IList<TrustDevice>>(Properties.Settings.Default.PeerMobileID);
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
            // Going through TrustDevices loads the list before trustDevices is used. An ID already
            // present is ignored, and the temp secret is left untouched.
            if (!TrustDevices.Any(d => d.ID.Equals(device.ID)))
            {
                trustDevices.Add(device);
                Save();
                //save key to store
                secureManager.MakeTempKeyPermanent(device.ID);
            }
        }

        public void Remove(string id)
        {
            // An unknown id yields null, which the overload below ignores.
            TrustDevice device = TrustDevices.FirstOrDefault(d => d.ID.Equals(id));
            Remove(device);
        }

        public void Remove(TrustDevice device)
        {
            if (device == null)
            {
                return;
            }
            trustDevices.Remove(device);
            Save();

            //delete key in store  
            secureManager.DeleteKey(device.ID);
        }

        private void Save()
        {
            Properties.Settings.Default.PeerMobileID = Convertor.ToJson(trustDevices);
            Properties.Settings.Default.Save();
        }
    }
}
