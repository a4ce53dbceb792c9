/*
 * Pairs a recovery action with an integer delay; both can be changed after construction.
 */
namespace ServiceExtensions
{
    public class FailureAction
    {
        public FailureAction(RecoverAction type, int delay)
        {
            Type = type;
            Delay = delay;
        }

        public RecoverAction Type { get; set; }

        public int Delay { get; set; }
    }
}
