/*
 * Extends a recurring master entry whose schedule item is a BrandoNextsSchedule built from that
 * master, in place of the base item.
 */
using RecurringRuleParser;
using BLSoft;

namespace D2_Service
{
    internal class BrandoNextsExtender : BrandoRecurringExtender
    {
        internal BrandoNextsExtender(D2Subscription subscriptionIn, RecurringItem item, BrandoMasterSchedule masterSchedule)
            : base(subscriptionIn, item, masterSchedule)
        {
            // With a null master, the item is left as the base constructor set it.
            if (masterSchedule != null)
            {
                this.BrandoScheduleItem = new BrandoNextsSchedule(masterSchedule);
            }
        }
    }
}
