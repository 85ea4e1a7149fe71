/*
 * Time span a shift plan covers: week, month or year.
 */
using FireDB.Models;
using FireDB.Services;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.ShiftPlanning;

namespace FireDB.ViewModels;

public enum ShiftPlanningPeriodMode
{
    Week,
    Month,
    Year
}
