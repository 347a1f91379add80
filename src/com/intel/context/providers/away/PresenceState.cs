namespace com.intel.context.providers.away
{
    /// <summary>
    /// Evaluators answer TRUE or FALSE, which are the same values as Present and Away.
    /// </summary>
    public enum PresenceState
    {
        Away = 0,
        Present = 1,
        Activity,
        NearPresent,
        FALSE = Away,
        TRUE = Present
    }
}
