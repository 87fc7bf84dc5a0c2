/*
 * Builds a recurring extender for program entries. When a master schedule is given,
 * BrandoScheduleItem becomes a BrandoProgramSchedule built from it; with a null master, the item
 * stays as the base constructor left it.
 */
using RecurringRuleParser;
using D2_Service;

namespace BrandoModule2
{
    /// <summary>
    /// Recurring extender whose generated items are program schedule entries.
    /// </summary>
    internal class BrandoProgramExtender : BrandoRecurringExtender
    {
        internal BrandoProgramExtender(D2Subscription subscriptionIn, RecurringItem item, BrandoMasterSchedule masterSchedule)
            : base(subscriptionIn, item, masterSchedule)
        {
            if (masterSchedule != null)
            {
                this.BrandoScheduleItem = new BrandoProgramSchedule(masterSchedule);
            }
        }
    }
}
