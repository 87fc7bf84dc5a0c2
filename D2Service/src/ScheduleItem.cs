/*
 * Abstract base for one concrete schedule row: it holds optional Start and End, lets subclasses
 * copy them from another row or from a master's times, and requires Clone and Write.
 */
using BLSoft;
using MySql.Data.MySqlClient;
using System;

namespace D2_Service
{
    abstract class ScheduleItem
    {
        internal abstract ScheduleItem Clone();

        internal abstract void Write(MySqlConnection connection);

        public DateTime? Start { get; set; }

        public DateTime? End { get; set; }

        protected ScheduleItem()
        {
        }

        protected ScheduleItem(ScheduleItem obj)
        {
            if (obj != null)
            {
                Start = obj.Start;
                End = obj.End;
            }
        }

        /// <summary>
        /// The master's StartTime and EndTime become the template's Start and End, which the
        /// extenders use only for the duration.
        /// </summary>
        protected ScheduleItem(ScheduleMasterItem objMaster)
        {
            if (objMaster != null)
            {
                Start = objMaster.StartTime;
                End = objMaster.EndTime;
            }
        }

    }
}
