namespace ObvaVo.AITools.App.Services;

/// <summary>
/// Specific reasons an activation attempt was rejected by the Conduit EULA service.
/// Null on AuthService when the plugin is activated or no failure has occurred yet.
/// </summary>
public enum ActivationFailureReason
{
    /// <summary>
    /// Unknown is value 0, the default. A null reason on AuthService means no failure; Unknown is
    /// never used for that.
    /// </summary>
    Unknown,
    NoLicensesAvailable,
    SubscriptionExpired,
    MaintenanceExpired
}
