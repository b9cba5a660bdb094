/*
 * Runs the SCOMMonitorReset service's start, stop and timer passes in-process, and its installer
 * through installutil, then checks the event log entries and database rows they leave. The static
 * constructor starts the OperationsManager database server once, on port 14331 with a new database
 * file. xUnit builds a new instance for every test, so the instance constructor first resets the
 * state the tests share: the event log directory, the settings and the two tables. Tests seed and
 * read rows with Query over SqlClient. Parallel runs are off because every test shares that
 * server, the loaded configuration and the registry.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using SCOMMonitorReset;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The service's jobs through its own classes, against the OperationsManager database stand-in
    // started on a port of this test's own.
    public class ServiceTests
    {
        private const string DBServer = "localhost,14331";

        static ServiceTests()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            // Main never returns, so it runs on a background thread that does not keep the test
            // process alive.
            new Thread(() => OperationsManager.Program.Main(new[] { "14331", file })) { IsBackground = true }.Start();
            // This waits up to 50 tries 100 ms apart, about five seconds, for the server to
            // answer. If it never does, the loop just ends and the first Query fails.
            for (int i = 0; i < 50; i++)
            {
                try { new TcpClient("localhost", 14331).Close(); break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        // each test gets an empty event log and database, and the shipped settings aimed at the stand-in
        public ServiceTests()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName);
            // Set changes configuration that lasts for the whole process, so every setting a test
            // changes (such as the interval "five" or "customfield1") is set back here.
            Set("CheckForAlertsMinuteInterval", "5");
            Set("myCustomField", "CustomField1");
            Set("SCOMOpsDBServer", DBServer);
            Set("SCOMManagementServer", DBServer);
            Query("DELETE FROM Alert");
            Query("DELETE FROM MonitoringObject");
        }

        [Fact]
        public void StartWritesStartedEntryOrFailsWithAnErrorForABadInterval()
        {
            new Service().RunOnStart();
            Assert.Equal("SCOMMonitorReset Service Started", Entries().Single().Message);

            Set("CheckForAlertsMinuteInterval", "five");
            Assert.Throws<FormatException>(() => new Service().RunOnStart());
            // The first start's 711 entry stays and the failed start adds a 333 entry, so the log
            // holds exactly these two, in this order.
            Assert.Equal(new long[] { 711, 333 }, Entries().Select(e => e.InstanceId));
        }

        [Fact]
        public void StopWritesStoppedEntry()
        {
            var service = new Service();
            service.RunOnStart();
            service.RunOnStop();
            EventLogEntry entry = Entries().Last();
            Assert.Equal(711, entry.InstanceId);
            Assert.Equal("SCOMMonitorReset Service Stopped", entry.Message);
        }

        [Fact]
        public void InstallBeginsTheTrialOfTheServiceItInstalls()
        {
            // Passing false lets the delete go through when the key is missing, so the install
            // starts with no such key in the 32-bit view.
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).DeleteSubKeyTree(@"Software\SCOMMonitorReset", false);
            string service = typeof(ProjectInstaller).Assembly.Location;
            // installutil takes a path that starts with / for an option
            using (Process installUtil = Process.Start(new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + Path.GetFileName(service)) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(service) }))
            {
                installUtil.WaitForExit();
                Assert.Equal(0, installUtil.ExitCode);
            }

            Assert.True(rocco.TurtlePower());
            // Single also requires exactly one ServiceInstaller, and its name must match the
            // service's own.
            Assert.Equal(new Service().ServiceName, new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single().ServiceName);
        }

        [Fact]
        public void TimerPassResetsOnlyTheAlertThatMeetsEveryRule()
        {
            rocco.Cowabunga();
            Seed("meets every rule");
            Seed("resolved too long ago", minutesAgo: 120);
            Seed("resolved by System", resolvedBy: "System");
            Seed("monitor already healthy", healthState: "1");
            Seed("in maintenance mode", inMaintenanceMode: "1");
            Seed("field already holds the text", customField1: "Monitor Reset");
            Seed("not resolved", resolutionState: "0");
            Seed("not a monitor alert", isMonitorAlert: "0");

            new Service().OnTimer(null, null);
            // The second pass must leave the count of open connections where the first pass left
            // it.
            int connections = Connections();
            new Service().OnTimer(null, null);

            Assert.Equal(connections, Connections());
            Assert.Equal(new[] { "meets every rule", "monitor already healthy" }, Query("SELECT Id FROM MonitoringObject WHERE HealthState = @p0 ORDER BY Id", "1").Select(r => r[0]));
            Assert.Equal(new[] { "meets every rule", "Monitor Reset", "Monitor Reset" }, Query("SELECT Id, CustomField1, Comment FROM Alert WHERE Comment IS NOT NULL").Single());
            // A single 777 entry across both passes means the second pass logged no further reset.
            EventLogEntry entry = Entries().Single();
            Assert.Equal(777, entry.InstanceId);
            Assert.Contains("Alert Name: meets every rule", entry.Message);
        }

        [Fact]
        public void UnlistedCustomFieldWritesNoFieldButStillUpdatesTheAlert()
        {
            rocco.Cowabunga();
            // the database finds the column whatever its case; the switch matches names case-sensitively
            Set("myCustomField", "customfield1");
            Seed("meets every rule");

            new Service().OnTimer(null, null);

            // The alert still gets its Comment and the pass its 777 entry; only CustomField1 stays
            // null.
            Assert.Equal(new[] { null, "Monitor Reset" }, Query("SELECT CustomField1, Comment FROM Alert").Single());
            Assert.Equal(777, Entries().Single().InstanceId);
        }

        [Fact]
        public void ExpiredTrialWritesLicenceEntryAndChangesNoAlert()
        {
            // The Schedule value is written straight into the 32-bit view with no install step. It
            // holds TurtleIn of a local time 31 days back, in the current culture's format.
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(@"Software\SCOMMonitorReset")
                .SetValue("Schedule", rocco.TurtleIn(DateTime.Now.AddDays(-31).ToString(), "<SCHEDULE_KEY>"));
            Seed("meets every rule");

            new Service().OnTimer(null, null);

            Assert.Equal(112, Entries().Single().InstanceId);
            // Comment staying null and the seeded HealthState 3 staying put show that neither the
            // alert nor its monitor changed.
            Assert.Equal(new[] { null, "3" }, Query("SELECT Comment, MonitoringObjectHealthState FROM AlertView").Single());
        }

        /// <summary>
        /// OnStart and OnStop are protected in ServiceBase, so this subclass exposes them.
        /// </summary>
        private class Service : SCOMMonitorReset.SCOMMonitorReset
        {
            public void RunOnStart() { OnStart(new string[0]); }
            public void RunOnStop() { OnStop(); }
        }

        // the connections open to the database stand-in
        private static int Connections()
        {
            // This counts connections machine-wide, including Query's pooled ones, so only a
            // comparison between two counts means anything.
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.RemoteEndPoint.Port == 14331 && c.State == TcpState.Established);
        }

        private static List<EventLogEntry> Entries()
        {
            return new EventLog("Application").Entries.Cast<EventLogEntry>().ToList();
        }

        // the service reads its settings through ConfigurationManager, whose configuration Mono keeps
        // loaded in its configuration system and never reloads: the setting is changed there
        private static void Set(string key, string value)
        {
            object system = typeof(ConfigurationManager).GetProperty("ConfigurationSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var configuration = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(system);
            // A key missing from the configuration file makes Settings[key] null, and setting its
            // Value then throws NullReferenceException.
            configuration.AppSettings.Settings[key].Value = value;
        }

        // a monitor alert on an object of its own that every rule of the query lets through, but for what the caller changes
        private static void Seed(string name, string isMonitorAlert = "1", string resolutionState = "255", int minutesAgo = 10, string resolvedBy = "Admin",
            string healthState = "3", string inMaintenanceMode = "0", string customField1 = null)
        {
            // The object's Id, the alert's Id, its MonitoringObjectId and its name all take name,
            // so a test finds both rows by it.
            Query("INSERT INTO MonitoringObject (Id, DisplayName, Path, HealthState, InMaintenanceMode) VALUES (@p0, @p0, @p1, @p2, @p3)",
                name, "Servers", healthState, inMaintenanceMode);
            // TimeResolved is UTC text to the second. With the default of 10 the time is ten
            // minutes back, while "resolved too long ago" goes 120 minutes back.
            Query("INSERT INTO Alert (Id, MonitoringObjectId, AlertStringName, IsMonitorAlert, ResolutionState, TimeResolved, ResolvedBy, CustomField1) VALUES (@p0, @p0, @p0, @p1, @p2, @p3, @p4, @p5)",
                name, isMonitorAlert, resolutionState, DateTime.UtcNow.AddMinutes(-minutesAgo).ToString("yyyy-MM-dd HH:mm:ss"), resolvedBy, customField1);
        }

        private static List<string[]> Query(string sql, params string[] values)
        {
            var rows = new List<string[]>();
            // Disposing returns the connection to SqlClient's pool, where it stays open.
            using (var connection = new SqlConnection("Server=" + DBServer + ";Database=OperationsManager;Integrated Security=SSPI"))
            {
                connection.Open();
                var cmd = new SqlCommand(sql, connection);
                for (int i = 0; i < values.Length; i++)
                {
                    // A null value, such as Seed's default customField1, is bound as DBNull, so
                    // the column is stored NULL.
                    cmd.Parameters.AddWithValue("@p" + i, (object)values[i] ?? DBNull.Value);
                }
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // as string gives null for a NULL column; it reads every column because
                        // the server sends each one as NVARCHAR text.
                        rows.Add(Enumerable.Range(0, rdr.FieldCount).Select(i => rdr[i] as string).ToArray());
                    }
                }
            }
            return rows;
        }
    }
}
