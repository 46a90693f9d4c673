/*
 * Drives whole installer runs through Installer's static members: connect, choose a company, set
 * modules, then install, update, upgrade or remove. Each test checks the resulting tables, flags
 * and version rows by querying the company databases and DYNAMICS. Because the state is static,
 * each test resets with StandIn.Fresh and calls StandIn.Connect again before reading version or
 * install flags. The test that copies the dictionary file saves and restores the registry values
 * that the copy records.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using OBDAVIO.MyridasInstaller.V10;
using OBDAVIO.MyridasInstaller.V10.Properties;
using Xunit;

namespace OBDAVIO.MyridasInstaller.Tests
{
    /// <summary>Install, update, upgrade and remove through Installer as the window calls it, against
    /// the SQL Server stand-in, with module scripts of the tests' own beside the shipped files.</summary>
    public class InstallTests
    {
        /// <summary>
        /// Pairs of relative path and file text. M01 has a Dynamics table, a company table and a
        /// procedure that uses that table. M04 has a failing script whose name sorts before its
        /// table script, so one run can show an error without losing the later script.
        /// </summary>
        static readonly string[] ModuleScripts =
        {
            "Modules\\M01\\Dynamics\\OBDAVIOTables\\t_m01.sql", "CREATE TABLE t_m01 (x int)",
            "Modules\\M01\\Company\\OBDAVIOTables\\t_m01.sql", "CREATE TABLE t_m01 (x int)",
            "Modules\\M01\\Company\\OBDAVIOProcedures\\p_m01.sql", "CREATE PROCEDURE p_m01 AS\r\ninsert into t_m01 (x) select 1\r\n",
            "Modules\\M04\\Company\\OBDAVIOTables\\a_fails.sql", "select * from no_such_table",
            "Modules\\M04\\Company\\OBDAVIOTables\\b_t_m04.sql", "CREATE TABLE t_m04 (x int)",
        };

        /// <summary>
        /// Reads the first column of the first row; Convert.ToInt32 accepts both bit and int
        /// columns, and an empty result throws on Rows[0].
        /// </summary>
        static int Flag(string database, string sql)
        {
            return Convert.ToInt32(StandIn.Query(database, sql).Rows[0][0]);
        }

        [Fact]
        public void NewInstallToTheSampleCompanyInstallsTheTickedModules()
        {
            // Fresh returns the folder it laid the files in; pointing
            // DynamicsInstallationDirectory inside that folder keeps the dictionary copy within
            // the test's own files.
            string structure = StandIn.Fresh(ModuleScripts.Concat(new[] { "Modules\\Copy to eEntrprs\\Myridas.cnk", "dictionary" }).ToArray());
            Installer.DynamicsInstallationDirectory = Path.Combine(structure, "Dynamics");
            Directory.CreateDirectory(Installer.DynamicsInstallationDirectory);
            // The dictionary's copy is recorded in the registry: put back what this machine had.
            string[] recorded = { "AppPath", "MyridasCNKDate", "MyridasCNKSize" };
            object[] before;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Trinity\\Myridas")) before = recorded.Select(n => key.GetValue(n)).ToArray();
            try
            {
                // Ticks modules 1 and 4 for company TWO; module 5 stays unticked and is checked
                // below as the off case.
                StandIn.Install("TWO", 1, 4);
            }
            finally
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Trinity\\Myridas"))
                    for (int i = 0; i < recorded.Length; i++)
                        if (before[i] == null) key.DeleteValue(recorded[i], false); else key.SetValue(recorded[i], before[i]);
            }

            // a_fails.sql sets ErrorEncountered, yet b_t_m04.sql still created its table, so one
            // failing script doesn't stop the rest.
            Assert.True(Installer.ErrorEncountered);
            Assert.True(StandIn.TableExists("TWO", "t_m04"));
            Assert.True(StandIn.TableExists("DYNAMICS", "t_m01"));
            // Running p_m01 proves the procedure exists in TWO and can insert into t_m01, giving
            // the count of 1.
            DataAccess.WriteSQL("exec p_m01", "TWO");
            Assert.Equal(1, Flag("TWO", "select count(*) from t_m01"));
            foreach (int id in new[] { 1, 4, 5 })
            {
                int on = id == 5 ? 0 : 1;
                Assert.Equal(on, Flag("TWO", "select Installed from obdavioCOMTB_Install_Modules where Module = " + id));
                Assert.Equal(on, Flag("TWO", "select Previously_Installed from obdavioCOMTB_Install_Modules where Module = " + id));
                // The DYNAMICS install table holds each module's flag per company; only TWO is
                // installed here.
                Assert.Equal(on, Flag("DYNAMICS", "select obdavioFLBO_Module_" + id + " from obdavioSYSTB00000_Install where CMPANYID = 1"));
            }
            // Single proves there is exactly one version row; its three parts joined give 10.0.1.
            DataRow version = StandIn.Query("DYNAMICS", "select versionMajor, versionMinor, versionBuild from obdavioSYSTB00000_RegKeys").Rows.Cast<DataRow>().Single();
            Assert.Equal("10.0.1", string.Join(".", version.ItemArray));
            // The .cnk file reaches the installation directory with its text unchanged.
            Assert.Equal("dictionary", File.ReadAllText(Path.Combine(Installer.DynamicsInstallationDirectory, "Myridas.cnk")));
        }

        [Fact]
        public void ALaterCompanyGetsOnlyTheCompanyPartOfModule00()
        {
            StandIn.Fresh(ModuleScripts);
            StandIn.Install("TWO", 1);

            // ABC is installed second with no modules ticked.
            StandIn.Install("ABC");

            Assert.False(Installer.ErrorEncountered);
            Assert.False(StandIn.TableExists("ABC", "t_m01"));
            Assert.Equal(0, Flag("ABC", "select count(*) from obdavioCOMTB_Install_Modules where Installed = 1"));
            // The DYNAMICS install table gains a row per company, 2 here, while the version table
            // keeps its single row.
            Assert.Equal(2, Flag("DYNAMICS", "select count(*) from obdavioSYSTB00000_Install"));
            Assert.Equal(1, Flag("DYNAMICS", "select count(*) from obdavioSYSTB00000_RegKeys"));
        }

        [Fact]
        public void WithoutKeysOnlyTheSampleCompanyIsRegisteredAndABadKeyIsRefused()
        {
            StandIn.Fresh();
            StandIn.Connect();

            StandIn.ChooseCompany("ABC");
            // Without registration keys ABC gets no registered modules while TWO gets all of them.
            Assert.All(Installer.MyridasModules, m => Assert.False(m.Registered));
            StandIn.ChooseCompany("TWO");
            Assert.All(Installer.MyridasModules, m => Assert.True(m.Registered));

            Installer.RegistrationCompanyName = "ABC Trading Ltd";
            Installer.RegistrationNumberOfUsers = 5;
            Installer.EncryptedRegistrationKeys = new[] { "ABCDEX", "ABCDEX", "ABCDEX", "ABCDEX", "ABCDEX" };
            // Five identical keys are refused with KeyError.Key1, the code for the first key.
            Assert.Equal(Installer.KeyError.Key1, Installer.DecryptKeys());
        }

        [Fact]
        public void DependenciesOfTheConfiguredModules()
        {
            Installer.InstallToCompany = "TWO";
            Installer.NoRegKeys = true;
            // This test sets the company, turns keys off and loads the modules directly instead of
            // connecting.
            Installer.SetModules(StandIn.Modules());

            Assert.Equal(new[] { 25 }, Installer.CheckDependancies(39, null));
            Assert.Equal(new[] { 27 }, Installer.CheckDependancies(35, null));
            Assert.Contains(24, Installer.CheckDependancies(22, null));
            Assert.Contains(22, Installer.CheckDependancies(24, null));
            // Modules 22 and 24 each need the other, so the dependency graph has a cycle. A module
            // with no requirements gives null from CheckDependancies, while a module that nothing
            // depends on gives an empty result from DependantOn.
            Assert.Null(Installer.CheckDependancies(1, null));
            Assert.Equal(new[] { 39 }, Installer.DependantOn(25, null));
            Assert.Contains(24, Installer.DependantOn(22, null));
            Assert.Empty(Installer.DependantOn(39, null));
        }

        [Fact]
        public void SwitchingAModuleOffAndOnKeepsPreviouslyInstalled()
        {
            StandIn.Fresh(ModuleScripts);
            StandIn.Install("TWO", 1);

            StandIn.Connect();
            StandIn.ChooseCompany("TWO");
            // Switching module 1 off is reported by AnyModulesBeenSwitchedOff; procedures are
            // dropped before Install and the trigger procedures are created after it.
            Installer.SetFinalState(1, false);
            Assert.True(Installer.AnyModulesBeenSwitchedOff());
            Installer.DropAllProcedures();
            Installer.Install();
            Installer.CreateZDPsTriggerProcs();
            Assert.Equal(0, Flag("TWO", "select Installed from obdavioCOMTB_Install_Modules where Module = 1"));
            // Installed drops to 0 but Previously_Installed stays 1, and after reconnecting
            // HasModuleEverBeenOn still reports the module.
            Assert.Equal(1, Flag("TWO", "select Previously_Installed from obdavioCOMTB_Install_Modules where Module = 1"));

            StandIn.Connect();
            StandIn.ChooseCompany("TWO");
            Assert.True(Installer.HasModuleEverBeenOn(1));
            Installer.SetFinalState(1, true);
            Installer.Install();
            Assert.False(Installer.ErrorEncountered);
            Assert.Equal(1, Flag("TWO", "select Installed from obdavioCOMTB_Install_Modules where Module = 1"));
            // Switching the module back on sets both the company flag and the DYNAMICS flag to 1
            // again, with no error.
            Assert.Equal(1, Flag("DYNAMICS", "select obdavioFLBO_Module_1 from obdavioSYSTB00000_Install where CMPANYID = 1"));
        }

        /// <summary>
        /// Overwrites the single version row in DYNAMICS, then reconnects before the tests read
        /// Installer's version properties.
        /// </summary>
        static void SetInstalledVersion(int major, int minor, int build)
        {
            DataAccess.WriteSQL(string.Format("update obdavioSYSTB00000_RegKeys set versionMajor = {0}, versionMinor = {1}, versionBuild = {2}", major, minor, build), "DYNAMICS");
            StandIn.Connect();
        }

        [Fact]
        public void UpgradeRunsItsVersionFolderInEachCompanyAndDynamics()
        {
            StandIn.Fresh(ModuleScripts.Concat(new[]
            {
                "Modules\\Upgrade\\10.0.1\\M00\\Company\\OBDAVIOTables\\u.sql", "CREATE TABLE t_upgrade (x int)",
                "Modules\\Upgrade\\10.0.1\\M00\\Dynamics\\OBDAVIOTables\\u.sql", "CREATE TABLE t_upgrade (x int)",
            }).ToArray());
            StandIn.Install("TWO", 1);

            SetInstalledVersion(7, 5, 0);
            // 7.5.0 lies outside the range allowed by Settings.Default.AllowUpgradeFrom; 10.0.0
            // lies inside it and below the installer's own extended version.
            Assert.False(Installer.IsWithinUpgradePath(Settings.Default.AllowUpgradeFrom));

            SetInstalledVersion(10, 0, 0);
            Assert.True(Installer.ExtendedInstalledVersion < Installer.ExtendedInstallerVersion);
            Assert.True(Installer.IsWithinUpgradePath(Settings.Default.AllowUpgradeFrom));
            string[] companies = Installer.GetCompaniesWhereMyridasInstalled();
            Assert.Equal(new[] { "TWO" }, companies);
            Installer.SetModules(StandIn.Modules());
            // Versions sort by number, part by part: 9.5.0 comes first, although as plain strings
            // 10.0.0 would sort before it.
            Assert.Equal(new[] { "9.5.0", "10.0.0", "10.0.1" }, Installer.SortUpgradeVersions(new[] { "10.0.1", "9.5.0", "10.0.0" }));
            // A minor update runs each listed version folder's M00 Company scripts in every named
            // company and its Dynamics scripts in DYNAMICS.
            Installer.Update(false, companies, new[] { "10.0.1" });

            Assert.False(Installer.ErrorEncountered);
            Assert.True(StandIn.TableExists("TWO", "t_upgrade"));
            Assert.True(StandIn.TableExists("DYNAMICS", "t_upgrade"));
            StandIn.Connect();
            // After reconnecting, the stored version reads as the installer's 10.0.1.
            Assert.Equal("10.0.1", Installer.InstalledVersion);
        }

        [Fact]
        public void MajorUpgradeDropsAndRecreatesTheProcedures()
        {
            StandIn.Fresh(ModuleScripts.Concat(new[]
            {
                "Modules\\MajUpgrd.sql", "DROP PROCEDURE IF EXISTS p_m01",
                "Modules\\Upgrade\\10.0.0\\M00\\Company\\OBDAVIOTables\\u.sql", "CREATE TABLE t_upgrade (x int)",
            }).ToArray());
            StandIn.Install("TWO", 1);
            SetInstalledVersion(9, 5, 0);

            Installer.SetModules(StandIn.Modules());
            Installer.Update(true, new[] { "TWO" }, new[] { "10.0.0" });

            Assert.False(Installer.ErrorEncountered);
            Assert.True(StandIn.TableExists("TWO", "t_upgrade"));
            DataAccess.WriteSQL("exec p_m01", "TWO");
            StandIn.Connect();
            // Only the 10.0.0 folder ran, yet the version is set to 10.0.1, the installer's own
            // version rather than the last folder's.
            Assert.Equal("10.0.1", Installer.InstalledVersion);
        }

        [Fact]
        public void MajorUpgradeFromTheShippedFilesFinishes()
        {
            StandIn.Fresh();
            StandIn.Install("TWO");
            SetInstalledVersion(9, 5, 0);

            Installer.SetModules(StandIn.Modules());
            // No upgrade folders are listed, so only the shipped major-upgrade steps run; the run
            // must finish without error and still write 10.0.1.
            Installer.Update(true, new[] { "TWO" }, new string[0]);

            Assert.False(Installer.ErrorEncountered);
            StandIn.Connect();
            Assert.Equal("10.0.1", Installer.InstalledVersion);
        }

        [Fact]
        public void RemovingTheLastCompanyRemovesTheDynamicsTables()
        {
            StandIn.Fresh(ModuleScripts);
            StandIn.Install("TWO", 1);
            StandIn.Install("ABC");

            Installer.InstallToCompany = "TWO";
            // Removing TWO drops its install table and leaves ABC as the only company listed.
            Assert.True(Installer.RemoveCompany());
            Assert.False(StandIn.TableExists("TWO", "obdavioCOMTB_Install_Modules"));
            Assert.Equal(new[] { "ABC" }, Installer.GetCompaniesWhereMyridasInstalled());

            Installer.InstallToCompany = "ABC";
            Assert.True(Installer.RemoveCompany());
            Assert.False(StandIn.TableExists("ABC", "obdavioCOMTB_Install_Modules"));
            // Removing the last company also drops the DYNAMICS install table, so the next connect
            // sees a new install again.
            Assert.False(StandIn.TableExists("DYNAMICS", "obdavioSYSTB00000_Install"));
            StandIn.Connect();
            Assert.True(Installer.NewInstall);
        }
    }
}
