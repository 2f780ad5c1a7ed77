/*
 * Issues a session id for logged events, keeping the id, its creation time and the time of the
 * last event in the user settings manager. GetSessionId reuses the stored id while it stays within
 * two limits read from the subscription manager: an inactivity window and a total session length.
 * Once either limit is passed, it starts a new session through CreateNewSession. Each call that
 * reuses the id moves the last-event time to now.
 */
namespace Evritra.QualityStats.Services.SessionManagement
{
    using System;
 
    using SubscriptionCache;
    using Settings;
    using Evritra.Tools.Logging;
    
    internal sealed class ApplicationSession
    {
        private readonly ISubscriptionManager _subscriptionManager;

        private readonly IUserSettingsManager _userSettingsManager;

        public ApplicationSession(ISubscriptionManager subscriptionManager, IUserSettingsManager userSettingsManager)
        {
            if (subscriptionManager == null || userSettingsManager == null)
            {
                throw new ArgumentNullException("Required Argurments Null for ApplicationSession");
            }

            _subscriptionManager = subscriptionManager;
            _userSettingsManager = userSettingsManager;
        }
        
        public void ResetSession()
        {
            CreateNewSession();
        }
        
        public string GetSessionId()
        {
            var sessionId = string.Empty;
            if (_userSettingsManager != null)
            {
                sessionId = _userSettingsManager.SessionID;

                // Reusing the id refreshes only the inactivity clock; SessionCreated is left
                // alone, so the total-length cap still ends a busy session.
                if (SessionTimeExpired() == false)
                {
                    DateTime now = DateTime.Now;
                    _userSettingsManager.LastEventLogged = now.ToString();
                }
                else
                {
                    sessionId = CreateNewSession();
                    _userSettingsManager.SessionID = sessionId;
                }
            }

            return sessionId;
        }
        
        /// <summary>
        /// Example: a last event at 10:00 with 30 minutes between posts gives an inactivity limit
        /// of 10:30; a session created at 09:00 with 1440 minutes runs until 09:00 the next day; a
        /// call at 10:31 is expired.
        /// </summary>
        private bool SessionTimeExpired()
        {
            // Starts as true so that a stored time which cannot be parsed counts as expired and
            // leads to a new session.
            bool expired = true;

            try
            {
                DateTime now = DateTime.Now;
                int maxMinitsBetweenPosts = _subscriptionManager.GetMaxMinutesBetweenPosts();
                int maxMinutsForSession = _subscriptionManager.GetMaxMinutesForSession();

                DateTime inactivityLimit = DateTime.Parse(_userSettingsManager.LastEventLogged).AddMinutes(maxMinitsBetweenPosts);
                DateTime sessionLengthLimit = DateTime.Parse(_userSettingsManager.SessionCreated).AddMinutes(maxMinutsForSession);

                expired = (now > inactivityLimit) || (now > sessionLengthLimit);
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception Occured in {0}: {1}", "SessionTimeExpired", e.Message);
            }

            return expired;
        }

        private string CreateNewSession()
        {
            var guidSessionId = Guid.NewGuid().ToString("N");
            var dateTime = DateTime.Now;

            _userSettingsManager.SessionID = guidSessionId;
            // Both times use the same DateTime.ToString() format that SessionTimeExpired reads
            // back with DateTime.Parse; that default format drops fractional seconds.
            _userSettingsManager.SessionCreated = dateTime.ToString();
            _userSettingsManager.LastEventLogged = dateTime.ToString();

            return guidSessionId;
        }
    }
}
