/*
 * Checks the recurrence rule parser and the two schedule-extending agents against a live test
 * database. Rule builds rule text that starts a given number of days back at 20:00, and Parsed
 * expands it over a window of coming days. Expected values are built from DateTime.Today, so they
 * move with the day the tests run. The agent tests clear their tables and insert masters that
 * began ten days back. They then run the agent more than once with ExtendRecurrenceDays set to 3
 * and check row counts, the moved master starts and the agent status line.
 */
using System;
using System.Linq;
using D2_Service;
using RecurringRuleParser;
using Xunit;

namespace DMan.Tests
{
    public class RecurrenceTests
    {
        /// <summary>
        /// Runs before every test, because xUnit builds a new instance of the class for each test
        /// method.
        /// </summary>
        public RecurrenceTests()
        {
            TestEnvironment.Init();
        }

        /// <summary>
        /// Formats the value as it stands, with a literal T and Z and no time-zone conversion, so a
        /// 20:00 local time is written as a T200000Z stamp.
        /// </summary>
        private static string Utc(DateTime time) => time.ToString("yyyyMMdd'T'HHmmss'Z'");

        /// <summary>A rule in the text form the schedules keep: DTSTART, DTEND, RRULE and an optional EXDATE line.</summary>
        private static string Rule(int startDaysAgo, string rrule, string exdate = null)
        {
            // The start is 20:00 on the day startDaysAgo before today, and the end is one hour
            // later; Rule(3, ...) starts three days back at 20:00. Each line ends in CRLF, and the
            // EXDATE line is left out entirely when exdate is null.
            DateTime start = DateTime.Today.AddDays(-startDaysAgo).AddHours(20);
            return $"DTSTART:{Utc(start)}\r\nDTEND:{Utc(start.AddHours(1))}\r\nRRULE:{rrule}\r\n" + (exdate == null ? "" : $"EXDATE:{exdate}\r\n");
        }

        /// <summary>
        /// Fails the calling test through Assert.True when Parse returns false. It passes 7 as the
        /// second Parse argument, which the first test shows is how many days back the start is
        /// kept.
        /// </summary>
        private static DateTime[] Parsed(string rule, int daysAhead = 14)
        {
            var item = new RecurringItem(rule);
            Assert.True(item.Parse(daysAhead, 7));
            return item.Rule.Occurrences.ToArray();
        }

        [Fact]
        public void ParseMovesTheWindowToTheComingDaysAndKeepsAnUnchangedRulesText()
        {
            // A daily rule begun 30 days back is parsed with a 14-day window. The start is pulled
            // forward to 7 days back, yet the occurrence list holds only today through today+14 at
            // 20:00, the 15 values of Range(0, 15).
            var item = new RecurringItem(Rule(30, "FREQ=DAILY;INTERVAL=1"));
            Assert.True(item.Parse(14, 7));
            Assert.Equal(RecurringType.Infinite, item.RecurringType);
            Assert.Equal(RecurringFrequency.Daily, item.Frequency);
            Assert.Equal(DateTime.Today.AddDays(-7).AddHours(20), item.StartTime);
            Assert.Equal(Enumerable.Range(0, 15).Select(d => DateTime.Today.AddDays(d).AddHours(20)), item.Rule.Occurrences);

            // Parsing the rewritten rule text again leaves it unchanged, so a second parse of a
            // saved rule does not shift it any further.
            var again = new RecurringItem(item.RuleString);
            Assert.True(again.Parse(14, 7));
            Assert.Equal(item.RuleString, again.RuleString);
        }

        [Fact]
        public void ParseExpandsWeeklyMonthlyAndExceptionRules()
        {
            // BYDAY=MO,WE keeps every occurrence on a Monday or a Wednesday, and the next line
            // expects four of them inside the 14-day window.
            Assert.All(Parsed(Rule(3, "FREQ=WEEKLY;INTERVAL=1;BYDAY=MO,WE")), d => Assert.Contains(d.DayOfWeek, new[] { DayOfWeek.Monday, DayOfWeek.Wednesday }));
            Assert.Equal(4, Parsed(Rule(3, "FREQ=WEEKLY;INTERVAL=1;BYDAY=MO,WE")).Length);
            // A 62-day window always reaches at least two 15ths of a month, so Assert.All has
            // occurrences to check rather than passing on an empty set.
            Assert.All(Parsed(Rule(3, "FREQ=MONTHLY;INTERVAL=1;BYMONTHDAY=15"), 62), d => Assert.Equal(15, d.Day));
            DateTime tomorrow = DateTime.Today.AddDays(1).AddHours(20);
            // Daily from today at 20:00 with tomorrow's 20:00 excluded: a 3-day window covers days
            // 0 to 3. Dropping day 1 leaves days 0, 2 and 3, and the excluded time is reported
            // separately in ScheduleExceptions.
            var withException = new RecurringItem(Rule(0, "FREQ=DAILY;INTERVAL=1", Utc(tomorrow)));
            Assert.True(withException.Parse(3, 7));
            Assert.Equal(new[] { 0, 2, 3 }.Select(d => DateTime.Today.AddDays(d).AddHours(20)), withException.Rule.Occurrences);
            Assert.Equal(new[] { tomorrow }, withException.ScheduleExceptions);
        }

        [Fact]
        public void ParseHonoursCountAndUntil()
        {
            // COUNT=5 from 100 days back spent all five occurrences long before today, so nothing
            // falls in the window.
            Assert.Empty(Parsed(Rule(100, "FREQ=DAILY;COUNT=5;INTERVAL=1")));
            // COUNT=10 from 3 days back gives days -3 to 6; only days 0 to 6 lie in the window,
            // hence 7.
            Assert.Equal(7, Parsed(Rule(3, "FREQ=DAILY;COUNT=10;INTERVAL=1")).Length);
            // RecurringType is read here without calling Parse, so the constructor alone
            // classifies a COUNT rule.
            Assert.Equal(RecurringType.Count, new RecurringItem(Rule(3, "FREQ=DAILY;COUNT=10;INTERVAL=1")).RecurringType);
            // An UNTIL 50 days back ended before the window opens, so nothing is listed.
            Assert.Empty(Parsed(Rule(100, $"FREQ=DAILY;UNTIL={Utc(DateTime.Today.AddDays(-50))};INTERVAL=1")));
            // UNTIL at 21:00 three days ahead still admits day 3 at 20:00, giving days 0 to 3,
            // four occurrences.
            Assert.Equal(4, Parsed(Rule(10, $"FREQ=DAILY;UNTIL={Utc(DateTime.Today.AddDays(3).AddHours(21))};INTERVAL=1")).Length);
            // COUNT=45 from 10 days ago, cut by UNTIL at day 30: moving the start to 7 days ago spends
            // only the 3 occurrences before it, so days 0 to 30 all stay.
            Assert.Equal(31, Parsed(Rule(10, $"FREQ=DAILY;COUNT=45;UNTIL={Utc(DateTime.Today.AddDays(30).AddHours(21))};INTERVAL=1"), 60).Length);
        }

        [Fact]
        public void ParseRejectsARuleItCannotRead()
        {
            // Parse reports an unreadable start time or an unknown FREQ by returning false; a
            // throw would fail these asserts.
            Assert.False(new RecurringItem("DTSTART:yesterday\r\nRRULE:FREQ=SOMETIMES\r\n").Parse(14, 7));
            // INTERVAL with no value is rejected the same way.
            Assert.False(new RecurringItem(Rule(1, "FREQ=DAILY;INTERVAL")).Parse(14, 7));
        }

        [Fact]
        public void ExtendRecurrenceAgentWritesTheComingScheduleRowsOnceAndSavesMovedRules()
        {
            // The schedule tables and their masters are emptied first, since the counts below
            // assume only the rows this test inserts.
            foreach (string table in new[] { "program_schedule", "program_schedule_master", "named_asset_schedule", "named_asset_schedule_master",
                                             "sponsor_spot_schedule", "sponsor_spot_schedule_master", "event_schedule", "event" })
                TestEnvironment.Exec($"DELETE FROM {table}");
            // Both rules produce one occurrence a day, because the weekly one lists all seven
            // BYDAY values.
            string daily = Rule(10, "FREQ=DAILY;INTERVAL=1"), weekly = Rule(10, "FREQ=WEEKLY;INTERVAL=1;BYDAY=SU,MO,TU,WE,TH,FR,SA");
            DateTime start = DateTime.Today.AddDays(-10).AddHours(20);
            // Each master starts 10 days back at 20:00 and lasts one hour. The event also gets an
            // on-air time five minutes after its start, which the asserts expect to carry into
            // event_schedule and to move with the event.
            TestEnvironment.Exec("INSERT INTO program_schedule_master (channelID, programID, start, end, isLive, recurrenceRule) VALUES (NULL, 2, @p0, @p1, 0, @p2)", start, start.AddHours(1), daily);
            TestEnvironment.Exec("INSERT INTO named_asset_schedule_master (channelID, namedAssetID, start, end, recurrenceRule) VALUES (NULL, 3, @p0, @p1, @p2)", start, start.AddHours(1), weekly);
            TestEnvironment.Exec("INSERT INTO sponsor_spot_schedule_master (spotID, sponsorID, start, end, recurrenceRule) VALUES (4, NULL, @p0, @p1, @p2)", start, start.AddHours(1), daily);
            TestEnvironment.Exec("INSERT INTO event (start, end, onAirStart, recurrenceRule) VALUES (@p0, @p1, @p2, @p3)", start, start.AddHours(1), start.AddMinutes(5), weekly);
            // ExtendRecurrenceDays=3 makes the expected rows days 0 to 3 at 20:00, four per table.
            var prefs = TestEnvironment.Preferences("SAS", "ScheduleExtending");
            prefs["ExtendRecurrenceDays"] = "3";

            // Two runs in a row must still leave four rows per table, so a second run writes no
            // duplicates for occurrences already present.
            for (int run = 0; run < 2; run++)
            {
                new ExtendRecurrenceAgent(TestEnvironment.Subscription(prefs)).RunEvent();
            }

            var expected = Enumerable.Range(0, 4).Select(d => DateTime.Today.AddDays(d).AddHours(20)).ToArray();
            foreach (string table in new[] { "program_schedule", "named_asset_schedule", "sponsor_spot_schedule", "event_schedule" })
            {
                Assert.Equal(4, TestEnvironment.Count($"SELECT COUNT(*) FROM {table}"));
                Assert.Equal(expected.First(), (DateTime)TestEnvironment.Scalar($"SELECT MIN(start) FROM {table}"));
                Assert.Equal(expected.Last().AddHours(1), (DateTime)TestEnvironment.Scalar($"SELECT MAX(end) FROM {table}"));
            }
            Assert.Equal(expected.First().AddMinutes(5), (DateTime)TestEnvironment.Scalar("SELECT MIN(onAirStart) FROM event_schedule"));
            // The program master's start, the event's DTSTART and its on-air time all move from 10
            // to 7 days back, and the on-air time keeps its 5-minute offset.
            Assert.Equal(DateTime.Today.AddDays(-7).AddHours(20), (DateTime)TestEnvironment.Scalar("SELECT start FROM program_schedule_master"));
            Assert.Contains($"DTSTART:{Utc(DateTime.Today.AddDays(-7).AddHours(20))}", (string)TestEnvironment.Scalar("SELECT recurrenceRule FROM event"));
            Assert.Equal(DateTime.Today.AddDays(-7).AddHours(20).AddMinutes(5), (DateTime)TestEnvironment.Scalar("SELECT onAirStart FROM event"));
            // Removing the newest day's row from three tables sets up the third run: those rows
            // must come back, with the event's on-air time restored.
            foreach (string table in new[] { "event_schedule", "named_asset_schedule", "sponsor_spot_schedule" })
                TestEnvironment.Exec($"DELETE FROM {table} WHERE start=@p0", expected.Last());
            // A MySQL multi-table UPDATE with no join condition sets end to NULL on every row of
            // both tables. The program table must still hold four rows afterwards, not gain copies
            // of rows whose end is now null.
            TestEnvironment.Exec("UPDATE program_schedule_master, program_schedule SET program_schedule_master.end=NULL, program_schedule.end=NULL");
            new ExtendRecurrenceAgent(TestEnvironment.Subscription(prefs)).RunEvent();
            Assert.Equal(expected.Last().AddMinutes(5), (DateTime)TestEnvironment.Scalar("SELECT MAX(onAirStart) FROM event_schedule"));
            Assert.Equal(new long[] { 4, 4, 4 }, new[] { "program_schedule", "named_asset_schedule", "sponsor_spot_schedule" }.Select(t => TestEnvironment.Count($"SELECT COUNT(*) FROM {t}")));
            Assert.Equal("G Extended Recurring Schedules", TestEnvironment.AgentStatus("Recurring Schedule Extender"));
        }

        [Fact]
        public void BRExtendRecurrenceWritesEachResourceTypesScheduleAndTags()
        {
            // Each resource type writes to its own schedule table, so all of them and their tag
            // tables are cleared first.
            foreach (string table in new[] { "master_schedule", "master_schedule_tag", "bug_schedule", "bug_schedule_tag", "bug_tag", "program_schedule",
                                             "next_schedule", "lower3rd_schedule", "bumper_schedule", "bumper_schedule_tag" })
                TestEnvironment.Exec($"DELETE FROM {table}");
            string daily = Rule(10, "FREQ=DAILY;INTERVAL=1");
            DateTime start = DateTime.Today.AddDays(-10).AddHours(20);
            // Six open-ended masters are inserted, one per listed resource type. Each has an id
            // equal to its type and no endTime, and all run daily from 10 days back at 20:00.
            foreach (int type in new[] { 1, 2, 3, 4, 7, 8 })
            {
                TestEnvironment.Exec("INSERT INTO master_schedule (id, resourceID, resourceTypeID, resourceChannel, recurrenceRule, startTime, endTime, isLive) VALUES (@p0, 6, @p0, 1, @p1, @p2, NULL, 0)",
                    type, daily, start);
            }
            // Tag 11 is a text tag keyed colour; master 1 carries red and master 7 carries blue.
            TestEnvironment.Exec("INSERT INTO bug_tag (ID, `key`, `type`) VALUES (11, 'colour', 'text')");
            TestEnvironment.Exec("INSERT INTO master_schedule_tag (scheduleID, tagID, `value`) VALUES (1, 11, 'red'), (7, 11, 'blue')");
            var prefs = TestEnvironment.Preferences("VEEPLAY", "ScheduleExtending");
            prefs["ExtendRecurrenceDays"] = "3";

            for (int run = 0; run < 2; run++)
            {
                new BRExtendRecurrence(TestEnvironment.Subscription(prefs)).RunEvent();
            }
            // The open-ended masters are extended again once their newest row is today's.
            foreach (string table in new[] { "bug_schedule", "program_schedule", "next_schedule", "bumper_schedule", "lower3rd_schedule" })
                TestEnvironment.Exec($"DELETE FROM {table} WHERE start >= CURDATE() + INTERVAL 1 DAY");
            // The third run starts from only today's row per master in the cleared tables.
            new BRExtendRecurrence(TestEnvironment.Subscription(prefs)).RunEvent();

            // After the third run each of these tables again holds days 0 to 3 from today, four
            // rows each.
            foreach (string table in new[] { "bug_schedule", "program_schedule", "next_schedule", "bumper_schedule" })
            {
                Assert.Equal(4, TestEnvironment.Count($"SELECT COUNT(*) FROM {table} WHERE start >= CURDATE()"));
            }
            // lower3rd_schedule gets two rows per day, one with endOfSegment 0 and one with 1, so
            // eight in all.
            Assert.Equal(4, TestEnvironment.Count("SELECT COUNT(*) FROM lower3rd_schedule WHERE endOfSegment=0"));
            Assert.Equal(4, TestEnvironment.Count("SELECT COUNT(*) FROM lower3rd_schedule WHERE endOfSegment=1"));
            // The red tag on master 1 is copied to all four of its bug_schedule rows under its
            // key, while the blue tag on master 7 leaves no bumper tag rows.
            Assert.Equal(4, TestEnvironment.Count("SELECT COUNT(*) FROM bug_schedule_tag t JOIN bug_schedule s ON s.id=t.scheduleID WHERE t.`key`='colour' AND t.`value`='red'"));
            Assert.Equal(0, TestEnvironment.Count("SELECT COUNT(*) FROM bumper_schedule_tag"));
            // As with the other agent, the master's startTime moves from 10 to 7 days back.
            Assert.Equal(DateTime.Today.AddDays(-7).AddHours(20), (DateTime)TestEnvironment.Scalar("SELECT startTime FROM master_schedule WHERE id=1"));
            Assert.StartsWith("G Extended Recurring Schedule at", TestEnvironment.AgentStatus("Recurring Schedule Extender"));
        }
    }
}
