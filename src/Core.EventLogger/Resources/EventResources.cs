namespace Core.EventLogger.Resources
{
    /// <summary>
    /// Names of the agent's event source and of the log it writes to.
    /// </summary>
    public static class EventResources
    {
        public const string AgentEventSource = "Telmevo Server Agent";
        public const string AgentEvent = "Telmevo Events";
    }
}
