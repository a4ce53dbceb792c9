namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    /// <summary>
    /// The arguments one start of the service exe handed to the running service: the token it was given and
    /// the service's reply.
    /// </summary>
    public class InputAgrsModel
    {
        public string Token { get; set; }

        public string Reply { get; set; }
    }
}
