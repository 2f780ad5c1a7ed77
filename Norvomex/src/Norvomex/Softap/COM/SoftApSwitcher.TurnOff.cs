/*
 * Stops the soft access point while holding the lock that guards switching. It waits briefly for
 * the publisher's status event, detaches the handler and drops the publisher. The status becomes
 * Idle, or Failed if any step throws, and the active SSID is cleared in every case.
 */
namespace Norvomex.Softap.COM
{
    using System;

    public partial class SoftApSwitcher
    {
        /// <returns></returns>
        public SoftApStatus TurnOff()
        {
            lock (_switchLock)
            {
                try
                {
                    // If the wait times out, the code goes on regardless, since the WaitOne result
                    // is not checked.
                    if (_WfdAdPublisher != null)
                    {
                        _WfdAdPublisher.Stop();

                        // Wait for soft-ap status to change with 1 sec timeout
                        signal.WaitOne(1000);
                        // Detaching before dropping the reference keeps late events from the
                        // stopped publisher from reaching this object.
                        _WfdAdPublisher.StatusChanged -= _OnSoftApStatusChanged;
                        _WfdAdPublisher = null;
                    }

                    _Status = SoftApStatus.Idle;
                }
                catch (Exception)
                {
                    _Status = SoftApStatus.Failed;
                }
                finally
                {
                    _ActiveSsid = null;
                }

                return _Status;
            }
        }
    }
}
