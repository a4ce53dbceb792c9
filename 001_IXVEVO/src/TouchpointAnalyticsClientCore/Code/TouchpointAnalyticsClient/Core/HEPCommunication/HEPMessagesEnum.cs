/*
 * Message kinds for HEP communication: acknowledge, error, suspend and resume.
 */
namespace TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core.HEPCommunication
{
    public enum HEPMessagesEnum
    {
        ACK,
        Error,
        Suspend,
        Resume
    }
}
