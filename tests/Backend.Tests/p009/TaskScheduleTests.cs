/*
 * Checks the monthly branches of CalculateNextScheduledTime, given the last run and the current
 * time. One schedule is keyed to day 31 of the month, and the other to the second Tuesday of the
 * month.
 */
using System;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using Xunit;

namespace Backend.Tests.p009
{
    public class TaskScheduleTests
    {
        [Fact]
        public void MonthlySchedulesKeepTheirDayAndFindTheWeekday()
        {
            // Starts on January 31, so the schedule asks for day 31 of every month.
            var lastOfMonth = new TaskScheduleData
            {
                StartUtcTime = new DateTime(2024, 1, 31, 10, 0, 0, DateTimeKind.Utc),
                ScheduleFrequency = TaskScheduleFrequencies.Monthly,
                MonthlyFrequency = new TaskMonthlyFrequencyData { DayOfMonthMode = TaskScheduleDayOfMonthModes.DayOfMonth, DayOfMonth = 31 }
            };
            var april30 = new DateTime(2024, 4, 30, 10, 0, 0, DateTimeKind.Utc);
            // The last run was April 30, since April has only 30 days. May has 31 days, so the
            // next run goes back to the 31st, at the start time's 10:00.
            Assert.Equal(new DateTime(2024, 5, 31, 10, 0, 0, DateTimeKind.Utc), lastOfMonth.CalculateNextScheduledTime(april30, april30.AddMinutes(1)));

            var secondTuesday = new TaskScheduleData
            {
                StartUtcTime = new DateTime(2024, 1, 9, 10, 0, 0, DateTimeKind.Utc),
                ScheduleFrequency = TaskScheduleFrequencies.Monthly,
                MonthlyFrequency = new TaskMonthlyFrequencyData { DayOfMonthMode = TaskScheduleDayOfMonthModes.DayOfWeek, DayOfWeek = TaskScheduleDayOfWeek.Tuesday, WeekOfMonth = 2 }
            };
            var january9 = new DateTime(2024, 1, 9, 10, 0, 0, DateTimeKind.Utc);
            // Second Tuesday: January 2024 begins on a Monday, so January 9 is its second Tuesday.
            // February begins on a Thursday, giving Tuesdays on the 6th and 13th, so the next run
            // is February 13.
            Assert.Equal(new DateTime(2024, 2, 13, 10, 0, 0, DateTimeKind.Utc), secondTuesday.CalculateNextScheduledTime(january9, january9.AddMinutes(1)));
        }
    }
}
