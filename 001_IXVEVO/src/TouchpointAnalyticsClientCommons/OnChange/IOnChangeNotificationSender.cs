using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnChange
{
    /// <summary>
    /// Something that writes changed data of one data class into files and tells about them through its
    /// public event <see cref="SendNotification"/> (found by name and bound to the receiver by reflection).
    /// </summary>
    public interface IOnChangeNotificationSender
    {
        string Name { get; }

        /// <summary>
        /// The data class the sender's files hold; its [DataClassKey] attribute gives the key.
        /// </summary>
        Type DataClassType { get; }

        event OnChangeNotificationHandler SendNotification;
    }
}
