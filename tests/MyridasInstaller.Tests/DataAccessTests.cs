/*
 * Checks the terms flag in the registry, the ODBC login check, the company list, fresh-install
 * detection and GO-separated script execution. Tests that read install state start from
 * StandIn.Fresh, so tables left by other tests can't change what Installer reports. The terms test
 * saves the machine's own registry value and puts it back after its run.
 */
using System.Data;
using System.Data.Odbc;
using System.Linq;
using Microsoft.Win32;
using OBDAVIO.MyridasInstaller.V10;
using Xunit;

namespace OBDAVIO.MyridasInstaller.Tests
{
    /// <summary>The data jobs through DataAccess and Installer, against the SQL Server stand-in.</summary>
    public class DataAccessTests
    {
        [Fact]
        public void TermsAreShownUntilAccepted()
        {
            const string path = "SOFTWARE\\Trinity\\Myridas";
            object before;
            // CreateSubKey opens the key or creates it, so the snapshot also works where the key
            // never existed; writing under LocalMachine needs rights to that hive.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                before = key.GetValue("Terms");
                // Deleting the value puts the machine in the never-shown state; the false argument
                // stops a throw when the value is already absent.
                key.DeleteValue("Terms", false);
            }
            try
            {
                Assert.False(Installer.TermsDisplayedYet());
                Installer.UpdateTermsRead();
                Assert.True(Installer.TermsDisplayedYet());
            }
            finally
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
                {
                    // A null snapshot means the value didn't exist before, so it is deleted rather
                    // than written back.
                    if (before == null) key.DeleteValue("Terms", false); else key.SetValue("Terms", before);
                }
            }
        }

        [Fact]
        public void TestODBCAcceptsTheSaPasswordAndRefusesAWrongOne()
        {
            Assert.Contains(StandIn.Dsn, Installer.GetSQLODBCDrivers());
            DataAccess.TestODBC(StandIn.Dsn, StandIn.Password);

            // One appended character makes the password wrong; the message check shows the failure
            // is a refused sa login and not an unknown DSN.
            OdbcException refused = Assert.Throws<OdbcException>(() => DataAccess.TestODBC(StandIn.Dsn, StandIn.Password + "x"));
            Assert.Contains("Login failed for user 'sa'.", refused.Message);
        }

        [Fact]
        public void CompaniesAreThoseWhoseDatabaseExists()
        {
            DataAccess.TestODBC(StandIn.Dsn, StandIn.Password);

            DataTable companies = DataAccess.RetrieveCompanies();

            // Ids are trimmed and sorted so surrounding spaces and row order don't affect the
            // comparison.
            string[] ids = companies.Rows.Cast<DataRow>().Select(r => r["INTERID"].ToString().Trim()).OrderBy(s => s).ToArray();
            Assert.Equal(new[] { "ABC", "TWO" }, ids);
            Assert.Equal("Fabrikam, Inc.", companies.Rows.Cast<DataRow>().Single(r => r["INTERID"].ToString().Trim() == "TWO")["CMPNYNAM"].ToString().Trim());
        }

        [Fact]
        public void ANewInstallIsReadFromMissingTables()
        {
            StandIn.Fresh();

            StandIn.Connect();
            // With no install tables in the freshly reset databases, Connect reports a new install
            // and an installed version of 0.
            Assert.True(Installer.NewInstall);
            Assert.Equal(0, Installer.ExtendedInstalledVersion);

            StandIn.ChooseCompany("TWO");
            Assert.True(Installer.NewInstallToSelectedCompany);
            Assert.All(Installer.MyridasModules, m => Assert.False(m.InitiallyOn || m.FinallyOn || m.EverInstalled));
        }

        [Fact]
        public void WriteSQLRunsEachGOBatchInOrder()
        {
            StandIn.Fresh();

            // The script has four separators: a lowercase go padded with spaces counts as one, and
            // the GO straight after it leaves an empty batch. The first insert sees an empty table
            // and writes 0, the second sees that row and writes 1, so [0, 1] shows the batches ran
            // one at a time in order.
            DataAccess.WriteSQL("create table t_go (n int)\r\nGO\r\ninsert into t_go (n) select count(*) from t_go\r\n go \r\nGO\r\ninsert into t_go (n) select count(*) from t_go\r\n", "ABC");

            DataTable rows = StandIn.Query("ABC", "select n from t_go order by n");
            Assert.Equal(new[] { 0, 1 }, rows.Rows.Cast<DataRow>().Select(r => (int)r["n"]).ToArray());
            // A failing statement reaches the caller as an OdbcException.
            Assert.Throws<OdbcException>(() => DataAccess.WriteSQL("select * from no_such_table", "ABC"));
        }
    }
}
