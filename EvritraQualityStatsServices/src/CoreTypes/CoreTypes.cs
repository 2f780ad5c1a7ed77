namespace Evritra.QualityStats.CoreTypes
{
    /// <summary>
    /// Where the opt-in setting comes from. NotSet is 6, the value the native bridge reports when no
    /// collector is attached.
    /// </summary>
    public enum SettingReason
    {
        EnabledByPolicy = 0,
        DisabledByPolicy = 1,
        DisabledBySubscription = 2,
        EnabledByUserSetting = 3,
        DisabledByUserSetting = 4,
        NotSet = 6
    }

    /// <summary>
    /// The result of logging one event.
    /// </summary>
    public enum LogEventStatus
    {
        SuccessfullySent = 0,
        Cached = 1,
        NotSent = 2
    }

    public enum EventPriority
    {
        Normal = 0,
        Realtime = 1
    }
}
