using System;

namespace CommonClassLib
{
    public delegate void OnEventFire(int eventID);

    public class EventDetail
    {
        public int eventID;
        public TimeSpan timeSpan;
        public OnEventFire eventHandler;
    }

    // Placeholder until the trade-date issue lands.
    public class EventTriggerV2
    {
        public void registerEvent(EventDetail ed)
        {
            throw new NotImplementedException();
        }

        public void registerExitEvent(EventDetail ed)
        {
            throw new NotImplementedException();
        }

        public void ready()
        {
            throw new NotImplementedException();
        }
    }
}
