namespace SuperbugV2.Enum
{
    /// <summary>
    /// Rule types of the RCCP Rules table.
    /// </summary>
    public enum RuleType
    {
        DataScalingRule = 1253
    }
}
