using System;
using System.Reflection;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.OnChange
{
    /// <summary>
    /// The wiring of one sender's SendNotification event to the receiver: the event, the object it is raised
    /// on, the handler to add or remove, and whether it is added now.
    /// </summary>
    public class OnChangeEventHandlerModel
    {
        public object Target { get; set; }

        public Delegate Handler { get; set; }

        public EventInfo EventInfo { get; set; }

        public IOnChangeNotificationSender Sender { get; set; }

        public bool EventRegistered { get; set; }
    }
}
