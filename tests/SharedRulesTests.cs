using System;
using System.IO;
using System.Threading;
using BRIRONO.DormeRo.Client.Platform.Addins.Configuration;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.Shared.UtilityLib;
using BRIRONO.Shared.UtilityLib.Scheduling;
using Xunit;

namespace DormeRo.Tests
{
    public class SharedRulesTests
    {
        public SharedRulesTests()
        {
            SharedDataFolder.Ensure();
        }

        [Fact]
        public void Schedule_NextOccurrence_FollowsModeIntervalAndEndDate()
        {
            var daily = new Schedule { Mode = ScheduleModes.Daily, Interval = 2, StartTime = new TimeSpan(8, 30, 0), ActiveStartDate = new DateTime(2026, 1, 1) };
            Assert.True(daily.GetNextOccurrence(new DateTime(2026, 1, 1, 9, 0, 0), out ScheduleOccurrence next));
            Assert.Equal(new DateTime(2026, 1, 3, 8, 30, 0), next.Start);

            // The third Friday of the month (January 2026: the 16th).
            var monthly = new Schedule { Mode = ScheduleModes.MonthlyDynamicDay, DayOfMonth = 3, ActiveStartDate = new DateTime(2026, 1, 1) };
            monthly.Days[DayOfWeek.Friday] = true;
            Assert.True(monthly.GetNextOccurrence(new DateTime(2026, 1, 1), out next));
            Assert.Equal(new DateTime(2026, 1, 16), next.Start);

            daily.ActiveEndDate = new DateTime(2026, 1, 2);
            Assert.False(daily.GetNextOccurrence(new DateTime(2026, 1, 1, 9, 0, 0), out next));
        }

        [Fact]
        public void Schedule_CheckDateTime_TellsWhetherARunIsGoingOn()
        {
            var weekly = new Schedule { Mode = ScheduleModes.Weekly, StartTime = new TimeSpan(22, 0, 0), Duration = TimeSpan.FromHours(4), ActiveStartDate = new DateTime(2026, 1, 1) };
            weekly.Days[DayOfWeek.Monday] = true;

            // Monday 5 January 2026, 22:00, runs into Tuesday 02:00.
            Assert.True(weekly.CheckDateTime(new DateTime(2026, 1, 6, 1, 0, 0), out ScheduleOccurrence running));
            Assert.Equal(new DateTime(2026, 1, 5, 22, 0, 0), running.Start);
            Assert.False(weekly.CheckDateTime(new DateTime(2026, 1, 6, 3, 0, 0), out running));
        }

        [Fact]
        public void BrowsingAcl_AllowsListedDomains_BlocksOthersAndBadUrls()
        {
            var acl = new KioBrowsingUrlACL();
            Assert.Equal(KioBrowsingACLBase.AclActions.Allow, acl.GetActions("http://anything.example/"));

            var entry = new KioUrlACLBase<KioBrowsingACLBase.AclActions>.DomainEntry { domain = "kiosk.example", defaultActions = KioBrowsingACLBase.AclActions.Allow };
            acl.domainList.Add(entry);
            acl.Init();

            Assert.Equal(KioBrowsingACLBase.AclActions.Allow, acl.GetActions("https://kiosk.example/menu"));
            Assert.Equal(KioBrowsingACLBase.AclActions.Block, acl.GetActions("https://other.example/"));
            Assert.Equal(KioBrowsingACLBase.AclActions.Allow, acl.GetActions("https://www.kiosk.example/"));
            Assert.Equal(KioBrowsingACLBase.AclActions.Block, acl.GetActions("https://mykiosk.example/"));
            Assert.Equal(KioBrowsingACLBase.AclActions.Block, acl.GetActions("not a url"));
        }

        [Fact]
        public void SlidingThrottle_AllowsAFullWindowThenHoldsBack()
        {
            var throttle = new Log.SlidingThrottle(3, 60, LogType.Err);
            Assert.True(throttle.TrySet(LogType.Err));
            Assert.True(throttle.TrySet(LogType.Err));
            Assert.True(throttle.TrySet(LogType.Err));
            Assert.False(throttle.TrySet(LogType.Err));
            Assert.True(throttle.TrySet(LogType.Info));

            throttle.Reset();
            Assert.True(throttle.TrySet(LogType.Err));
        }

        [Fact]
        public void AddinSettingsFile_SavedAndReadBack()
        {
            string path = Path.Combine(ProgramRunner.NewTempDir(), "addin.settings");
            using (var file = SettingsCollectionFile.LoadFromDisk(path))
            {
                file.Add("greeting", new SettingValue { Value = "hello" });
                file.Add("count", new SettingValue { Value = 3 });
                Assert.True(file.SaveToDisk());
            }

            using (var again = SettingsCollectionFile.LoadFromDisk(path))
            {
                Assert.Equal("hello", again["greeting"].Value);
                Assert.Equal(3, Convert.ToInt32(again["count"].Value));
            }
        }

        /// <summary>
        /// With a WinForms control as the sync object the action runs on the control's thread, and
        /// a due time already past runs at once.
        /// </summary>
        [Fact]
        public void ActionScheduler_RunsOnTheSyncObjectsThread_AndAPastDueTimeAtOnce()
        {
            System.Windows.Forms.Control control = null;
            var ready = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                control = new System.Windows.Forms.Control();
                control.CreateControl();
                ready.Set();
                System.Windows.Forms.Application.Run();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.Wait();

            Thread ranOn = null;
            var ran = new ManualResetEventSlim();
            ActionScheduler.DoOnce(() => { ranOn = Thread.CurrentThread; ran.Set(); }, TimeSpan.FromMilliseconds(-300), control);

            Assert.True(ran.Wait(2000));
            Assert.Same(ui, ranOn);
            control.Invoke(new Action(System.Windows.Forms.Application.ExitThread));
        }
    }
}
