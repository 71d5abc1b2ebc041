/*
 * Tests the service end to end by saving edited app settings to a temp config file, starting the
 * service in a new AppDomain that reads that file, driving single timer ticks by hand, and then
 * checking the files in the remote folder and the event-log text. Each test gets a fresh instance,
 * so the constructor's cleanup and default settings run before every test. StartService must come
 * after any Set calls, because the settings are written out only there.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using Xunit;

namespace ElsaNor.Tests
{
    // Runs the service against the local SFTP server that stubs/partner-sftp.sh starts, and reads
    // the entries that Mono's event log writes under MONO_EVENTLOG_TYPE=local:<folder>.
    public class ElsaNorTests : IDisposable
    {
        // Made in an AppDomain of its own, so that it reads the settings that the test saved.
        public class Service : ElsaNor
        {
            public Service() : base(new string[0]) { }

            public void Start()
            {
                OnStart(new string[0]);
            }

            public void SetEventId(ushort value)
            {
                typeof(ElsaNor).GetField("eventId", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, value);
            }

            public bool TimerEnabled
            {
                // Throws if _Timer is missing or is not a System.Timers.Timer.
                get { return ((Timer)typeof(ElsaNor).GetField("_Timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this)).Enabled; }
            }
        }

        private readonly Configuration settings = ConfigurationManager.OpenExeConfiguration(typeof(ElsaNorTests).Assembly.Location);
        private readonly string settingsFile = Path.Combine(Path.GetTempPath(), "elsanor-tests.config");
        /// <summary>
        /// Strips the "local:" prefix; for example "local:/tmp/ev" gives "/tmp/ev/BridevioLog".
        /// This throws if the variable is unset.
        /// </summary>
        private readonly string logFolder = Path.Combine(Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length), "BridevioLog");
        private readonly string outbox = Path.Combine(Path.GetTempPath(), "elsanor-outbox");
        private readonly string remote;
        private AppDomain domain;

        public ElsaNorTests()
        {
            // A long interval, so that only the ticks a test calls run.
            Set("waiting_time_seconds", "3600");
            Set("directory", outbox);
            // The two settings are joined with no separator, so one of them must supply it.
            remote = Setting("sftp_directory") + Setting("location");

            // Only top-level files are deleted; folders that do not exist yet are skipped.
            foreach (var folder in new[] { outbox, remote, logFolder }.Where(Directory.Exists))
            {
                foreach (var file in Directory.GetFiles(folder))
                {
                    File.Delete(file);
                }
            }
            // The sub folder holds the nested file that the first test expects to be ignored.
            Directory.CreateDirectory(Path.Combine(outbox, "sub"));
            File.WriteAllText(Path.Combine(outbox, "a.xml"), "<a/>");
        }

        public void Dispose()
        {
            // The domain is null if the test never reached StartService.
            if (domain != null)
            {
                AppDomain.Unload(domain);
            }
        }

        private string Setting(string key)
        {
            return settings.AppSettings.Settings[key].Value;
        }

        private void Set(string key, string value)
        {
            settings.AppSettings.Settings.Remove(key);
            if (value != null)
            {
                settings.AppSettings.Settings.Add(key, value);
            }
        }

        private Service StartService()
        {
            // Full mode with forceSaveAll writes every setting, so the new domain sees the
            // complete edited set.
            settings.SaveAs(settingsFile, ConfigurationSaveMode.Full, true);
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = settingsFile };
            domain = AppDomain.CreateDomain("ElsaNor", null, setup);
            // The type must be public and have a parameterless constructor for
            // CreateInstanceAndUnwrap to build it.
            var service = (Service)domain.CreateInstanceAndUnwrap(typeof(Service).Assembly.FullName, typeof(Service).FullName);
            service.Start();
            return service;
        }

        private string Log()
        {
            // Joins every log file, so assertions match text from any entry.
            return string.Join("\n", Directory.GetFiles(logFolder).Select(File.ReadAllText));
        }

        private string[] Arrived()
        {
            // Sorted so the result can be compared to an ordered array.
            return Directory.GetFiles(remote).Select(Path.GetFileName).OrderBy(name => name).ToArray();
        }

        [Fact]
        public void ATickUploadsTheTopLevelXmlFiles()
        {
            File.WriteAllText(Path.Combine(outbox, "b.xml"), "<b/>");
            File.WriteAllText(Path.Combine(outbox, "c.txt"), "c");
            File.WriteAllText(Path.Combine(outbox, "sub", "d.xml"), "<d/>");

            var service = StartService();
            service.OnTimer(null, null);

            // The .txt file and the xml file in the subfolder must not be uploaded.
            Assert.Equal(new[] { "a.xml", "b.xml" }, Arrived());
            Assert.Equal("<b/>", File.ReadAllText(Path.Combine(remote, "b.xml")));
            var log = Log();
            // 3600 seconds times 1000 gives the logged 3600000.
            Assert.Contains("Waiting Time Miliseconds: 3600000", log);
            Assert.Contains(Path.Combine(outbox, "a.xml"), log);
            Assert.Contains(Path.Combine(outbox, "b.xml"), log);
            Assert.True(service.TimerEnabled);
        }

        [Fact]
        public void TicksPastTheLastEventIdStillUpload()
        {
            var service = StartService();
            // 65535 is the largest ushort value, so the ticks that follow run with the event id at
            // its maximum.
            service.SetEventId(65535);
            service.OnTimer(null, null);
            // Removing the first upload lets the second tick's copy be seen on its own.
            File.Delete(Path.Combine(remote, "a.xml"));
            service.OnTimer(null, null);

            Assert.Equal(new[] { "a.xml" }, Arrived());
        }

        [Fact]
        public void StartFailsOnANonNumericWaitingTime()
        {
            Set("waiting_time_seconds", "sixty");

            // The exception has to reach the test even though the service starts in the other
            // domain.
            Assert.Throws<FormatException>(() => StartService());
        }

        [Fact]
        public void AFailedLoginIsLoggedAndTheTimerRunsAgain()
        {
            Set("password", "wrong");

            var service = StartService();
            service.OnTimer(null, null);

            Assert.Empty(Arrived());
            Assert.Contains("An exception has been caught", Log());
            Assert.True(service.TimerEnabled);
        }

        [Fact]
        public void AServerWhoseHostKeyIsNotKnownGetsNothing()
        {
            var knownHosts = Path.Combine(Path.GetTempPath(), "elsanor-known-hosts");
            // An empty known-hosts file lists no host keys, so the server's key is unknown.
            File.WriteAllText(knownHosts, "");
            Set("known_hosts", knownHosts);

            var service = StartService();
            service.OnTimer(null, null);

            Assert.Empty(Arrived());
            Assert.Contains("An exception has been caught", Log());
        }

        [Fact]
        public void AMissingSettingIsLoggedAndTheTimerRunsAgain()
        {
            Set("username", null);

            var service = StartService();
            service.OnTimer(null, null);

            Assert.Empty(Arrived());
            var log = Log();
            Assert.Contains("NullReferenceException", log);
            // A missing setting takes a different logging path from the general exception handler.
            Assert.DoesNotContain("An exception has been caught", log);
            Assert.True(service.TimerEnabled);
        }
    }
}
