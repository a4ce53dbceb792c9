using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnEnrollment
{
    /// <summary>
    /// The device's tenant ID, and whether it differs from the one seen before.
    /// </summary>
    public class TenantIdChangeStatusEvent : EventArgs
    {
        public TenantIdChangeStatusEvent(string tenantId, bool status)
        {
            TenanatId = tenantId;
            Status = status;
        }

        public string TenanatId { get; }

        public bool Status { get; }
    }
}
