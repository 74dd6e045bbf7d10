namespace DalraDex.Mcp.WorkingAgent;

using System.Text.Json;

/// <summary>
/// Words the schedule panel shows when a setting was not accepted.
///
/// Written as a sentence a reader acts on, rather than the library's own phrasing: the
/// library says what it refused; this says what the field is and what to type instead.
/// </summary>
public static class ScheduleMessages
{
    /// <summary>
    /// The example reads as minute 0 of hour 9 on every day, following the five-field order named
    /// just before it.
    /// </summary>
    public static string InvalidCron(string detail)
        => "Invalid cron expression: "
         + $"{detail}. Check the expression: five fields — minute hour day month weekday — "
         + "such as \"0 9 * * *\" for every day at 9:00.";
}
