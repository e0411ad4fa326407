/*
 * Carries one typed value between threads: setting Result stores the value and, when a lock object
 * was supplied, pulses that object to wake one thread waiting on it. Stop returns one shared
 * EVENT_STOP instance, created on first access.
 */
using System;
using System.Threading;

namespace GARDELIX.Tokens
{
    public class Event
    {
        private EventType type;
        private static Event stopEvent;

        private Object locker;
        private Object result;

        public Event(EventType type)
        {
            this.type = type;
        }
        public Event(EventType type, Object locker) : this(type)
        {
            this.locker = locker;
        }

        public Object Result
        {
            get
            {
                return this.result;
            }
            set
            {
                this.result = value;
                // Without a locker the value is only stored, and no waiting thread is signalled.
                if (locker != null)
                    lock (locker)
                        Monitor.Pulse(locker);
            }		
        }

        public EventType Kind
        {
            get
            {
                return this.type;
            }
        }

        public static Event Stop
        {
            get
            {
                if (stopEvent == null)
                    stopEvent = new Event(EventType.EVENT_STOP);
                return stopEvent;
            }
        }

    }
}
