/*
 * Readies the test SQL Server for each installer test and replays the window's steps. Fresh copies
 * the shipped Modules folder into a new temp folder, adds the extra files, resets the static
 * Installer state, tests the ODBC source and runs the uninstall script in three databases; Install
 * then chains Connect, ChooseCompany, SetFinalState and Installer.Install in the window's order.
 * Query and TableExists read results back over their own ODBC connections.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.IO;
using OBDAVIO.MyridasInstaller.V10;
using OBDAVIO.MyridasInstaller.V10.Properties;

namespace OBDAVIO.MyridasInstaller.Tests
{
    /// <summary>
    /// Helpers for the tests that run against the SQL Server stand-in that stubs/start-sqlserver.sh
    /// starts: the data source, a clean state, an install structure of the test's own, and the
    /// steps the window takes.
    /// </summary>
    static class StandIn
    {
        internal const string Dsn = "Dynamics";
        /// <summary>
        /// The SA_PASSWORD environment variable, when set, takes the place of the fallback value.
        /// </summary>
        internal static readonly string Password = Environment.GetEnvironmentVariable("SA_PASSWORD") ?? "StandIn#1";
        /// <summary>
        /// DROP ... IF EXISTS lets this run whether or not an earlier test left these objects
        /// behind.
        /// </summary>
        const string TestObjects = "DROP TABLE IF EXISTS t_m01\nDROP TABLE IF EXISTS t_m04\nDROP TABLE IF EXISTS t_go\nDROP TABLE IF EXISTS t_upgrade\nDROP PROCEDURE IF EXISTS p_m01";

        /// <summary>Drops every installation table and test object, resets Installer, and connects
        /// with an install structure holding the shipped files and the given extra ones.</summary>
        internal static string Fresh(params string[] extraFiles)
        {
            // The GUID in "N" format (32 hex digits, no hyphens) gives each call its own folder,
            // so tests never write into each other's structure.
            string structure = Path.Combine(Path.GetTempPath(), "structure-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Modules"), Path.Combine(structure, "Modules"));
            // extraFiles holds pairs of path and content; an odd count throws at i + 1. Example:
            // Fresh(@"Modules\x.sql", "select 1") writes structure/Modules/x.sql.
            for (int i = 0; i < extraFiles.Length; i += 2)
            {
                string path = Path.Combine(structure, extraFiles[i].Replace('\\', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, extraFiles[i + 1]);
            }

            // Installer keeps its state in statics that outlive a test, so each field is reset
            // here before the next run.
            Installer.InternalInstallation = false;
            Installer.NoRegKeys = true;
            Installer.EncryptedRegistrationKeys = new string[] { "", "", "", "", "" };
            Installer.DecryptedRegistrationKeys = new string[] { "", "", "", "", "" };
            Installer.RegistrationCompanyName = "";
            Installer.RegistrationNumberOfUsers = 0;
            Installer.InstalledVersion = "";
            Installer.InstallToCompany = "";
            Installer.ErrorEncountered = false;

            DataAccess.TestODBC(Dsn, Password);
            Installer.SqlPassword = Password;
            Installer.InstallStructurePath = structure;
            // The uninstall script is read from the copied structure, so an extra file passed in
            // can replace the shipped one.
            string uninstall = File.ReadAllText(Path.Combine(structure, "Modules", "Uninstall.sql"));
            foreach (string db in new string[] { "TWO", "ABC", "DYNAMICS" })
            {
                DataAccess.WriteSQL(uninstall + "\nGO\n" + TestObjects, db);
            }
            return structure;
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            // File.Copy fails if the target exists; the target folder is always new, so it never
            // does here.
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        internal static string[] Modules()
        {
            // SetModules takes a string array, so the settings collection is copied into one.
            string[] modules = new string[Settings.Default.Modules.Count];
            Settings.Default.Modules.CopyTo(modules, 0);
            return modules;
        }

        /// <summary>What the connection page does after TestODBC.</summary>
        internal static void Connect()
        {
            Installer.GetVersions(Settings.Default.Version);
        }

        /// <summary>What the company page does on Next.</summary>
        internal static void ChooseCompany(string company)
        {
            Installer.InstallToCompany = company;
            Installer.SetModules(Modules());
            Installer.SetModulesCurrentState(company);
        }

        /// <summary>Connects, chooses the company, sets the modules and installs as the window does.</summary>
        internal static void Install(string company, params int[] modulesOn)
        {
            Connect();
            ChooseCompany(company);
            // Modules are switched on only after the company's current states are loaded.
            foreach (int id in modulesOn) Installer.SetFinalState(id, true);
            Installer.Install();
        }

        internal static DataTable Query(string database, string sql)
        {
            // Each query opens its own connection as sa to the named database; the filled
            // DataTable stays usable after the connection is disposed.
            using (OdbcConnection conn = new OdbcConnection(string.Format("dsn={0};UID=sa;PWD={1};DataBase={2}", Dsn, Password, database)))
            using (OdbcDataAdapter da = new OdbcDataAdapter(sql, conn))
            {
                DataTable dt = new DataTable();
                da.Fill(dt);
                return dt;
            }
        }

        internal static bool TableExists(string database, string table)
        {
            try
            {
                // Any OdbcException, such as a failed connection, also counts as the table being
                // absent.
                Query(database, "select count(*) from " + table);
                return true;
            }
            catch (OdbcException)
            {
                return false;
            }
        }
    }
}
