/*
 * Swipe results for one worker, with a wrong-PIN variant that also records the door. Each ToString
 * builds on the base text, so a wrong PIN for worker N reads "PIN Failure Message : Worker Name =
 * N @ entrance door".
 */
namespace WorkCardDemo
{
    public abstract class WorkCardSwipeMessageBase
    {
        protected WorkCardSwipeMessageBase(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Serves as the key that routes messages to a per-worker state machine.
        /// </summary>
        public string Name { get; private set; }

        public override string ToString()
        {
            return string.Format("Message : Worker Name = {0}", Name);
        }
    }

    public class CorrectPinMessage : WorkCardSwipeMessageBase
    {
        public CorrectPinMessage(string name)
            : base(name)
        {
        }

        public override string ToString()
        {
            return string.Format("PIN Success {0}", base.ToString());
        }
    }

    public class WrongPinMessage : WorkCardSwipeMessageBase
    {
        public string Door { get; private set; }

        public WrongPinMessage(string name, string door)
            : base(name)
        {
            Door = door;
        }

        public override string ToString()
        {
            return string.Format("PIN Failure {0} @ {1}", base.ToString(), Door);
        }
    }
}
