namespace DalraDex.Search.Scheduling;

/// <summary>
/// Cron configuration for periodic maintenance. Binds from "FileSearch:Scheduling".
/// </summary>
public sealed class FileSearchSchedulingOptions
{
    /// <summary>Configuration section for live maintenance schedules.</summary>
    public const string SectionName = "FileSearch:Scheduling";

    /// <summary>
    /// 5-field cron for the periodic full index pass. Empty disables the trigger.
    /// </summary>
    public string? ReindexExpression { get; set; }

    /// <summary>
    /// 5-field cron for the periodic statistics log. Empty disables the trigger.
    /// </summary>
    public string? StatisticsExpression { get; set; }
}
