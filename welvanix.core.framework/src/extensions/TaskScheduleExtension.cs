/*
 * Computes the next start time of a task schedule. CalculateNextScheduledTime repeatedly passes a
 * base time to the helper for the schedule's frequency, then feeds each result back in as the new
 * base, until a result is not earlier than now. The daily, weekly, monthly and yearly helpers
 * build candidates at the time of day of StartUtcTime, with UTC kind. DateTime.MaxValue means no
 * further occurrence; a frequency the switch does not handle yields it and ends the loop at once.
 */
using System;
using System.Linq;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.tasks;

namespace welvanix.core.framework.extensions
{
    /// <summary>
    ///    Provides extensions to the TaskScheduleData class.
    /// </summary>
    public static class TaskScheduleExtension
    {
        /// <summary>
        ///    Calculates the next time at which an occurrence of this schedule starts.
        /// </summary>
        /// <param name="taskSchedule">
        ///    The <see cref="TaskScheduleData"/> to calculate.
        /// </param>
        /// <param name="lastScheduledTime">
        ///     A time from which the next occurrence is searched for.
        /// </param>
        /// <param name="now">
        ///     The current time.
        /// </param>
        /// <returns>
        ///    The time of the next occurrence of this schedule.
        /// </returns>
        public static DateTime CalculateNextScheduledTime(this TaskScheduleData taskSchedule, DateTime lastScheduledTime, DateTime now)
        {
            // Starting at MinValue guarantees at least one pass through the loop.
            var result = DateTime.MinValue;

            // MinValue means there was no previous run, so the search starts from now and yields
            // the first occurrence after it.
            if (lastScheduledTime.Equals(DateTime.MinValue))
                lastScheduledTime = now;

            // With EveryMinute, RepeatEvery 15, a last run at 10:00 and now 10:40, the loop yields
            // 10:15, 10:30 and 10:45, and returns 10:45.
            while (result < now)
            {
                switch (taskSchedule.ScheduleFrequency)
                {
                    case TaskScheduleFrequencies.EveryMinute:
                        // A RepeatEvery below 1 is treated as 1, so the time always advances.
                        result = lastScheduledTime.AddMinutes(Math.Max(taskSchedule.RepeatEvery, 1));
                        break;

                    case TaskScheduleFrequencies.Hourly:
                        result = lastScheduledTime.AddHours(Math.Max(taskSchedule.RepeatEvery, 1));
                        break;

                    case TaskScheduleFrequencies.Daily:
                        result = getDailyResult(taskSchedule, lastScheduledTime);
                        break;

                    case TaskScheduleFrequencies.Weekly:
                        result = getWeeklyResult(taskSchedule, lastScheduledTime);
                        break;

                    case TaskScheduleFrequencies.Monthly:
                        result = getMonthlyResult(taskSchedule, lastScheduledTime);
                        break;

                    case TaskScheduleFrequencies.Yearly:
                        result = getYearlyResult(taskSchedule, lastScheduledTime);
                        break;

                    case TaskScheduleFrequencies.Continuously:
                        // Returning now satisfies the loop condition immediately.
                        result = now;
                        break;

                    default:
                        result = DateTime.MaxValue;
                        break;
                }

                // Each result becomes the base for the next pass, so occurrences are stepped
                // through until one reaches now.
                lastScheduledTime = result;
            }

            return result;
        }

        private static DateTime getDailyResult(TaskScheduleData taskSchedule, DateTime lastScheduledTime)
        {
            // The candidate is the base's calendar day at the configured start time of day.
            var result = new DateTime(lastScheduledTime.Year, lastScheduledTime.Month, lastScheduledTime.Day,
                taskSchedule.StartUtcTime.Hour, taskSchedule.StartUtcTime.Minute, taskSchedule.StartUtcTime.Second,
                taskSchedule.StartUtcTime.Millisecond, DateTimeKind.Utc);
            if (taskSchedule.RepeatEvery > 0)
            {
                // Shifts the candidate by the whole-day distance from the base to StartUtcTime,
                // modulo RepeatEvery. With a start on day 1 at 10:00, a base of day 4 at 10:00 and
                // RepeatEvery 3, the distance is -3 days and -3 % 3 is 0. The candidate day 4 at
                // 10:00 is not after the base, so 3 days are added, giving day 7 at 10:00.
                result = result
                    .AddDays(Convert.ToInt32(Math.Floor(taskSchedule.StartUtcTime.Subtract(lastScheduledTime).TotalDays)) %
                             taskSchedule.RepeatEvery);
                if (result <= lastScheduledTime)
                    result = result.AddDays(taskSchedule.RepeatEvery);
            }
            else if (result <= lastScheduledTime)
                result = result.AddDays(1);

            return result;
        }

        private static DateTime getWeeklyResult(TaskScheduleData taskSchedule, DateTime lastScheduledTime)
        {
            // Zero ticks marks the first pass, which builds the same-day candidate instead of
            // stepping a day.
            var result = new DateTime(0);
            var foundDayOfWeek = false;
            // Selected weekdays are de-duplicated and sorted by DayOfWeek number, Sunday being 0.
            // An empty selection gives MaxValue.
            var weekDaysSelected = (taskSchedule.WeeklyFrequency?.DaysOfWeek ?? new int[0]).ToList().Distinct().ToList();
            weekDaysSelected.Sort();

            if (weekDaysSelected.Count > 0)
            {
                // Each pass steps forward to the next selected weekday until the candidate lies
                // after the base. foundDayOfWeek records that the candidate moved off the base's
                // own day.
                while (result <= lastScheduledTime)
                {
                    if (result.Ticks == 0)
                    {
                        result = new DateTime(lastScheduledTime.Year, lastScheduledTime.Month, lastScheduledTime.Day,
                            taskSchedule.StartUtcTime.Hour, taskSchedule.StartUtcTime.Minute,
                            taskSchedule.StartUtcTime.Second, taskSchedule.StartUtcTime.Millisecond, DateTimeKind.Utc);
                    }
                    else
                    {
                        result = result.AddDays(1);
                        foundDayOfWeek = true;
                    }

                    while (!weekDaysSelected.Contains((int)result.DayOfWeek))
                    {
                        result = result.AddDays(1);
                        foundDayOfWeek = true;
                    }
                }

                // Landing on the lowest selected weekday after moving marks a new week, so
                // RepeatEvery-1 extra weeks are skipped. With days {1,3}, RepeatEvery 2 and a base
                // on Wednesday at the start time, the walk reaches Monday and 7 days are added. A
                // RepeatEvery of 0 gives MaxValue.
                if (foundDayOfWeek &&
                    weekDaysSelected.IndexOf((int)result.DayOfWeek) == 0)
                    result = taskSchedule.RepeatEvery == 0
                        ? DateTime.MaxValue
                        : result.AddDays(7 * (taskSchedule.RepeatEvery - 1));

                return result;
            }
            else return DateTime.MaxValue;
        }

        private static DateTime getMonthlyResult(TaskScheduleData taskSchedule, DateTime lastScheduledTime)
        {
            var result = DateTime.MinValue;
            if (taskSchedule.MonthlyFrequency != null)
            {
                if (taskSchedule.MonthlyFrequency.DayOfMonthMode == TaskScheduleDayOfMonthModes.DayOfMonth)
                {
                    // A start time still after the base is itself the next occurrence.
                    if (taskSchedule.StartUtcTime > lastScheduledTime)
                        result = taskSchedule.StartUtcTime;
                    else
                    {
                        // From the first of the base's month, advances at least one month, then
                        // adds DayOfMonth-1 days clamped to that month's length. For DayOfMonth 31
                        // and a base on 31 January, this gives 28 February in a non-leap year.
                        var startDate = new DateTime(lastScheduledTime.Year, lastScheduledTime.Month,
                            1, taskSchedule.StartUtcTime.Hour,
                            taskSchedule.StartUtcTime.Minute, taskSchedule.StartUtcTime.Second,
                            taskSchedule.StartUtcTime.Millisecond, DateTimeKind.Utc);
                        result = startDate.AddMonths(Math.Max(taskSchedule.RepeatEvery, 1));
                        result = result.AddDays(Math.Min(taskSchedule.MonthlyFrequency.DayOfMonth,
                            DateTime.DaysInMonth(result.Year, result.Month)) - 1);
                    }
                }
                else
                {
                    // Weekday-of-month mode starts from the first of the base's month at the start
                    // time. When that is already after the base, it is returned as it is.
                    result = new DateTime(lastScheduledTime.Year, lastScheduledTime.Month, 1, taskSchedule.StartUtcTime.Hour,
                        taskSchedule.StartUtcTime.Minute, taskSchedule.StartUtcTime.Second, taskSchedule.StartUtcTime.Millisecond,
                        DateTimeKind.Utc);
                    if (result <= lastScheduledTime)
                    {
                        // Adds RepeatEvery months, unclamped here. It then walks day by day,
                        // counting down WeekOfMonth at each matching weekday: WeekOfMonth 2 with
                        // DayOfWeek 2 stops at the month's second Tuesday.
                        result = result.AddMonths(taskSchedule.RepeatEvery);
                        var startMonth = result.Month;
                        var i = taskSchedule.MonthlyFrequency.WeekOfMonth;
                        while (i > 1 || (int)result.DayOfWeek != taskSchedule.MonthlyFrequency.DayOfWeek)
                        {
                            if ((int)result.DayOfWeek == taskSchedule.MonthlyFrequency.DayOfWeek)
                                i--;

                            result = result.AddDays(1);
                        }

                        // If the walk ran into the next month, the requested week does not exist
                        // and MinValue is returned.
                        if (startMonth != result.Month)
                            result = DateTime.MinValue;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Same scheme as the monthly helper, advancing by RepeatEvery years. Days are counted from
        /// the first of the base's month.
        /// </summary>
        private static DateTime getYearlyResult(TaskScheduleData taskSchedule, DateTime lastScheduledTime)
        {
            var result = DateTime.MinValue;
            if (taskSchedule.YearlyFrequency != null)
            {
                if (taskSchedule.YearlyFrequency.DayOfMonthMode == TaskScheduleDayOfMonthModes.DayOfMonth)
                {
                    if (taskSchedule.StartUtcTime > lastScheduledTime)
                        result = taskSchedule.StartUtcTime;
                    else
                    {
                        var startDate = new DateTime(lastScheduledTime.Year, lastScheduledTime.Month,
                            1, taskSchedule.StartUtcTime.Hour,
                            taskSchedule.StartUtcTime.Minute, taskSchedule.StartUtcTime.Second,
                            taskSchedule.StartUtcTime.Millisecond, DateTimeKind.Utc);
                        result = startDate.AddYears(taskSchedule.RepeatEvery);
                        result = result.AddDays(Math.Min(taskSchedule.YearlyFrequency.DayOfMonth,
                            DateTime.DaysInMonth(result.Year, result.Month)) - 1);
                    }
                }
                else
                {
                    result = new DateTime(lastScheduledTime.Year, lastScheduledTime.Month, 1, taskSchedule.StartUtcTime.Hour,
                        taskSchedule.StartUtcTime.Minute, taskSchedule.StartUtcTime.Second, taskSchedule.StartUtcTime.Millisecond,
                        DateTimeKind.Utc);
                    if (result <= lastScheduledTime)
                    {
                        result = result.AddYears(taskSchedule.RepeatEvery);
                        var startMonth = result.Month;
                        var i = taskSchedule.YearlyFrequency.WeekOfMonth;
                        while (i > 1 || (int)result.DayOfWeek != taskSchedule.YearlyFrequency.DayOfWeek)
                        {
                            if ((int)result.DayOfWeek == taskSchedule.YearlyFrequency.DayOfWeek)
                                i--;

                            result = result.AddDays(1);
                        }

                        // As in the monthly case, MinValue signals that the requested weekday
                        // occurrence falls outside the month.
                        if (startMonth != result.Month)
                            result = DateTime.MinValue;
                    }
                }
            }

            return result;
        }
    }
}
