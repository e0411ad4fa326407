namespace GARDELIX.Tokens
{
    /// <summary>
    /// Receives the token monitor's notifications about tokens being plugged in and pulled out.
    /// </summary>
    public interface ITokenEvent
    {
        void TokenInserted(PhysicalToken token);
        void TokenRemoved(PhysicalToken token);
    }

    public enum EventType
    {
        EVENT_STOP,
        EVENT_DEVICE,
    }
}
