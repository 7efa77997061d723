using System;
using System.Collections.Generic;
using System.Threading;

namespace CommonClassLib
{
    public delegate void OnEventFire(int eventID);

    public class EventDetail
    {
        public int eventID;
        // Time of day at which the event fires.
        public TimeSpan timeSpan;
        public OnEventFire eventHandler;
    }

    /// <summary>
    /// Fires each registered event once when the clock reaches its time of day. After ready(), a
    /// background thread checks the clock every second; the exit event fires at its time and ends
    /// the run.
    /// </summary>
    public class EventTriggerV2
    {
        private List<EventDetail> events = new List<EventDetail>();
        private EventDetail exitEvent;

        public void registerEvent(EventDetail ed)
        {
            lock (events)
            {
                events.Add(ed);
            }
        }

        public void registerExitEvent(EventDetail ed)
        {
            exitEvent = ed;
        }

        public void ready()
        {
            Thread thread = new Thread(run);
            thread.IsBackground = true;
            thread.Start();
        }

        private void run()
        {
            TimeSpan last = DateTime.Now.TimeOfDay;
            while (true)
            {
                Thread.Sleep(1000);
                TimeSpan now = DateTime.Now.TimeOfDay;
                List<EventDetail> due;
                lock (events)
                {
                    due = events.FindAll(ed => reached(ed.timeSpan, last, now));
                }
                foreach (EventDetail ed in due)
                {
                    fire(ed);
                }
                if (exitEvent != null && reached(exitEvent.timeSpan, last, now))
                {
                    fire(exitEvent);
                    return;
                }
                last = now;
            }
        }

        // True when the time of day ts lies in (last, now], across midnight too.
        private static bool reached(TimeSpan ts, TimeSpan last, TimeSpan now)
        {
            long day = TimeSpan.TicksPerDay;
            TimeSpan t = new TimeSpan((ts.Ticks % day + day) % day);
            return last <= now ? (t > last && t <= now) : (t > last || t <= now);
        }

        private static void fire(EventDetail ed)
        {
            try
            {
                ed.eventHandler(ed.eventID);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
    }
}
