/*
 * Holds a week's span as an immutable pair of first and last days.
 */
using System;
using System.Reactive.Subjects;

namespace Bradano.RenreRix.App.ViewModels.Home.Meetings
{
    /// <summary>
    /// Being a record, two ranges are equal when both days match.
    /// </summary>
    record WeekRange(DateTime FirstDay, DateTime LastDay);
}
