namespace SelreTra.Automation;

/// <summary>In the order of the Jobs window's schedule list.</summary>
public enum ScheduleKind { Manual, EveryMinutes, Hourly, Daily, Weekly }

public sealed class JobSchedule
{
    public ScheduleKind Kind { get; set; } = ScheduleKind.Manual;

    /// <summary>Minutes for EveryMinutes, hours for Hourly.</summary>
    public int Interval { get; set; } = 60;

    /// <summary>24-hour HH:mm, as the Task Scheduler expects it.</summary>
    public string Time { get; set; } = "02:00";

    public List<DayOfWeek> Days { get; set; } = [DayOfWeek.Monday];

    /// <summary>
    /// Days are listed Monday first by their first three letters, for example "Every Mon, Fri at
    /// 02:00". ((int)d + 6) % 7 maps Monday to 0 and Sunday to 6.
    /// </summary>
    public string Describe() => Kind switch
    {
        ScheduleKind.EveryMinutes => $"Every {Interval} minute{(Interval == 1 ? "" : "s")}",
        ScheduleKind.Hourly => $"Every {(Interval == 1 ? "hour" : Interval + " hours")}",
        ScheduleKind.Daily => "Every day at " + Time,
        ScheduleKind.Weekly => "Every " + string.Join(", ",
            Days.OrderBy(d => ((int)d + 6) % 7).Select(d => d.ToString()[..3])) + " at " + Time,
        _ => "Not scheduled",
    };
}
