/*
 * Runs installer SQL over ODBC against the DYNAMICS database and individual company databases, and
 * keeps registration details in static fields. TestODBC has to run first: it stores the DSN
 * connection string, with a DBTOOPEN placeholder for the database, in DynConnectionString, and
 * ConnectionTo substitutes a database name into that shared template for every later connection.
 * Methods create their connections per call, build most commands through the obdavioODBCCommand
 * overloads so the configured timeout applies, and dispose them in finally blocks. Company names
 * and keys travel as positional ? parameters from TextParameter, while integers such as module IDs
 * are formatted into the SQL text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Odbc;
using System.Collections;
using System.Data.SqlClient;
using OBDAVIO.SQL;


namespace OBDAVIO.MyridasInstaller.V10
{
    static class DataAccess
    {
        /// <summary>
        /// A separate Settings instance rather than Settings.Default; every command built here
        /// takes its CommandTimeout from its SQLCommandTimeoutSeconds, which defaults to 600
        /// seconds.
        /// </summary>
        static Properties.Settings _appSettings = new Properties.Settings();
        /// <summary>
        /// Connection string template with a DBTOOPEN placeholder in place of the database name; it
        /// stays empty until TestODBC sets it, so connections made before then get an empty
        /// connection string.
        /// </summary>
        static string DynConnectionString = "";

        /// <summary>
        /// Set only by GetSQLVersionAndKeys: true when reading the registration keys table throws,
        /// false otherwise, including when the table exists but holds no rows.
        /// </summary>
        internal static bool NewInstall = false;

        #region Populate internal properties

        /// <summary>
        /// Version text from the registration keys row, or empty when GetSQLVersionAndKeys read no
        /// row; UpdateRegistrationKeys does not change it.
        /// </summary>
        internal static string MyridasSQLVersion = "";

        internal static string MyridasCompanyName = "";

        /// <summary>
        /// User count taken from MXNUISYS; it is set both when the table is read and by
        /// UpdateRegistrationKeys before it writes.
        /// </summary>
        internal static int MyridasNumberOfUsers = 0;

        /// <summary>
        /// GetSQLVersionAndKeys overwrites these five slots in place, whereas
        /// UpdateRegistrationKeys swaps in a new array, so a caller holding a reference to the old
        /// array will not see keys written after the swap.
        /// </summary>
        internal static string[] EncryptedMyridasRegKeys = new string[5];

        #endregion Populate internal properties

        #region Public methods

        /// <summary>
        /// Stores the connection template and proves it works by opening a connection to DYNAMICS;
        /// Open failures propagate to the caller, but the template stays set even then because it
        /// is assigned before the open.
        /// </summary>
        internal static void TestODBC(string ODBC, string Password)
        {
            // For ODBC "MyDsn" and password "pw" this gives
            // "dsn=MyDsn;UID=sa;PWD=pw;DataBase=DBTOOPEN"; ConnectionTo later swaps DBTOOPEN for a
            // real database name.
            DynConnectionString = string.Format("dsn={0};UID={1};PWD={2};DataBase={3}", ODBC, "sa", Password, "DBTOOPEN");

            OdbcConnection tTest = ConnectionTo("DYNAMICS");
            try
            {
                tTest.Open();
            }
            finally
            {
                // Disposing also closes the test connection, so nothing stays open after a
                // successful check.
                tTest.Dispose();
            }
        }

        /// <summary>
        /// Get the companies, (and interids), that exist in the Dynamics GP installation
        /// </summary>
        internal static DataTable RetrieveCompanies()
        {
            // Reads from DYNAMICS; the inner join to master..sysdatabases drops any company row
            // whose INTERID has no matching database on the instance.
            OdbcConnection tConn = ConnectionTo("DYNAMICS");
            OdbcCommand tCommand = obdavioODBCCommand("select CMP.CMPANYID, CMP.CMPNYNAM, CMP.INTERID from SY01500 as CMP inner join master..sysdatabases as SYS on CMP.INTERID = SYS.[name]", tConn);
            try
            {
                // The connection is never opened here because DataAdapter.Fill opens a closed
                // connection itself and closes it again when done.
                OdbcDataAdapter da = new OdbcDataAdapter(tCommand);
                DataTable dt = new DataTable();
                da.Fill(dt);
                da.Dispose();
                return dt;
            }
            finally
            {
                if (tCommand != null)
                {
                    tCommand.Dispose();
                    tCommand = null;
                }
                if (tConn != null)
                {
                    tConn.Dispose();
                    tConn = null;
                }
            }
        }

        /// <summary>
        /// Get the datatable of modules installed in a company
        /// </summary>
        internal static DataTable GetModulesInstalled(string Company)
        {
            // Connects straight to the database named by Company, so the value has to be a
            // database name (an INTERID), not a display name.
            OdbcConnection tConn = ConnectionTo(Company);
            OdbcDataAdapter da = new OdbcDataAdapter(obdavioODBCCommand("select * from obdavioCOMTB_Install_Modules", tConn));
            DataTable dt = new DataTable();
            try
            {
                da.Fill(dt);
                return dt;
            }
            catch (Exception)
            {
                // Any failure, whether connecting or querying, returns null instead of throwing,
                // so callers have to handle null separately from an empty table.
                return null;
            }
            finally
            {
                if (da != null)
                {
                    da.Dispose();
                    da = null;
                }
                if (tConn != null)
                {
                    tConn.Dispose();
                    tConn = null;
                }
            }
        }

        /// <summary>
        /// Bind and grant all new tables and procedures
        /// </summary>
        internal static void BindAndGrant(string Company)
        {
            // The ODBC connection is opened only to learn the server and database names behind the
            // DSN; it is closed before the SqlClient connection is used.
            OdbcConnection conn = ConnectionTo(Company);
            conn.Open();
            SqlConnection tConn = new SqlConnection();
            // SqlClient cannot use an ODBC DSN, so a native connection string is built from those
            // names with the sa login and Installer.SqlPassword.
            tConn.ConnectionString = string.Format("Data Source={0};Initial Catalog={1};User ID=sa;Password={2};", conn.DataSource, conn.Database, Installer.SqlPassword);
            SqlCommand tCommand = new SqlCommand("obdavioSYSSP00000_BindDefaults", tConn);
            tCommand.CommandType = CommandType.StoredProcedure;
            tCommand.CommandTimeout = _appSettings.SQLCommandTimeoutSeconds;
            conn.Close();
            try
            {
                // BindDefaults runs before Grant on the same connection; if either throws, the
                // catch swallows it, so a failed first procedure skips the second and the caller
                // is not told.
                tConn.Open();
                tCommand.ExecuteScalar();
                tCommand = new SqlCommand("obdavioSYSSP00000_Grant", tConn);
                tCommand.CommandType = CommandType.StoredProcedure;
                tCommand.CommandTimeout = _appSettings.SQLCommandTimeoutSeconds;
                tCommand.ExecuteScalar();
                tConn.Close();
            }
            catch (Exception)
            {
                // Ignore
            }
            finally
            {
                if (conn != null) conn.Dispose();
                if (tCommand != null) tCommand.Dispose();
                if (tConn != null) tConn.Dispose();
            }
        }

        /// <summary>
        /// Get the number of OBDAVIO SQL set installations in the SQL instance
        /// </summary>
        internal static int NumberOfInstallations()
        {
            // Counts install rows across all companies in DYNAMICS.
            OdbcConnection tConn = ConnectionTo("DYNAMICS");
            OdbcCommand tCommand = obdavioODBCCommand("select count(*) from obdavioSYSTB00000_Install", tConn);
            try
            {
                tConn.Open();
                // count(*) comes back as a SQL int, so ExecuteScalar returns a boxed Int32 and the
                // direct cast to int holds.
                return (int)tCommand.ExecuteScalar();
            }
            finally
            {
                if (tConn != null) tConn.Dispose();
                if (tCommand != null) tCommand.Dispose();
            }
        }

        /// <summary>
        /// Delete the install record in the given company
        /// </summary>
        internal static void RemoveInstallRecord(string Company)
        {
            // The install table lives in DYNAMICS, so the company is matched through SY01500 by
            // INTERID; because of the join to master..sysdatabases nothing is deleted when that
            // company's database no longer exists on the instance.
            OdbcConnection tConn = ConnectionTo("DYNAMICS");
            OdbcCommand tCommand = obdavioODBCCommand("delete obdavioSYSTB00000_Install from obdavioSYSTB00000_Install as INST inner join SY01500 as CMP on CMP.CMPANYID = INST.CMPANYID inner join master..sysdatabases as SYS on CMP.INTERID = SYS.[name] where CMP.INTERID = ?", CommandType.Text, new OdbcParameter[] { TextParameter(Company) }, tConn);
            try
            {
                tConn.Open();
                tCommand.ExecuteNonQuery();
                tConn.Close();
            }
            finally
            {
                if (tConn != null) tConn.Dispose();
                if (tCommand != null) tCommand.Dispose();
            }
        }

        /// <summary>
        /// Removes alternates, so statistics are calculated against am-all
        /// </summary>
        [Obsolete]
        internal static void RemoveAlternatesFromSelectedCompany(string Company)
        {
            OdbcConnection tConn = ConnectionTo("DYNAMICS");
            // Deletes the company's SY02000 rows whose ALTDICID is 2387, with the same database
            // existence check as RemoveInstallRecord.
            string tcmd = "delete SY02000 from SY02000 as ALT inner join SY01500 as CMP on CMP.CMPANYID = ALT.CMPANYID inner join master..sysdatabases as SYS on CMP.INTERID = SYS.[name] where CMP.INTERID = ? and ALT.ALTDICID = 2387";
            OdbcCommand tCommand = obdavioODBCCommand(tcmd, CommandType.Text, new OdbcParameter[] { TextParameter(Company) }, tConn);
            try
            {
                tConn.Open();
                tCommand.ExecuteNonQuery();
                tConn.Close();
            }
            finally
            {
                if (tConn != null) tConn.Dispose();
                if (tCommand != null) tCommand.Dispose();
            }
        }

        /// <summary>
        /// Turns on alternates in SQL/GP for this item - this obsiously should only be called if
        /// statautsics is being used (ie SP1 must be installed)
        /// </summary>
        [Obsolete]
        internal static void TurnOnAlternates(int ResType, int ResID, string Company)
        {
            OdbcConnection tConn = ConnectionTo("DYNAMICS");
            // Step one deletes the company's SY02000 rows for this ResType and ResID, keeping
            // those for users who already have a row with ALTDICID 2387 and ALIAS equal to ResID;
            // ResType and ResID are formatted into the text, Company is the ? parameter.
            string tcmd = string.Format("delete SY02000 from SY02000 as SY inner join SY01500 as SYS on SY.CMPANYID = SYS.CMPANYID WHERE SYS.INTERID = ? AND SY.RESTYPE={0} AND SY.RESID={1} and not exists(select CMPANYID from SY02000 where RESTYPE={0} and RESID={1} and ALTDICID=2387 and ALIAS={1} and USERID = SY.USERID) ", ResType.ToString(), ResID.ToString());
            OdbcCommand tCommand = obdavioODBCCommand(tcmd, CommandType.Text, new OdbcParameter[] { TextParameter(Company) }, tConn);
            try
            {
                tConn.Open();
                tCommand.ExecuteNonQuery();
                tConn.Close();

                // Step two inserts one row per non-empty USERID in SY01400 for the company
                // (CMPANYID, USERID, 0, ResType, ResID, 0, 2387), skipping users who already have
                // a row for this resource; for ResType 2, ResID 100 and users A and B with no
                // rows, two rows are added.
                tcmd = string.Format("insert into SY02000 select SYS.CMPANYID,USERS.USERID,0 as DICTID, {0} as THISRESTYPE ,{1} AS THISRESID,0 AS THISALIAS,2387 as THISALTDICT from SY01500 as SYS inner join master..sysdatabases as DB on DB.[name]=SYS.INTERID inner join SY01400 as USERS on USERS.USERID <> '' WHERE SYS.INTERID = ? and not exists ", ResType.ToString(), ResID.ToString());
                string tadditionalWhere = string.Format(" (select CMPANYID from SY02000 where CMPANYID = SYS.CMPANYID and USERID = USERS.USERID and RESTYPE = {0} and RESID = {1} )", ResType.ToString(), ResID.ToString());
                tCommand = obdavioODBCCommand(string.Format("{0} {1}", tcmd, tadditionalWhere), CommandType.Text, new OdbcParameter[] { TextParameter(Company) }, tConn);
                // The same connection object is closed after step one and reopened here; the two
                // statements run separately, not in one transaction.
                tConn.Open();
                tCommand.ExecuteNonQuery();
                tConn.Close();
            }
            finally
            {
                if (tConn != null) tConn.Dispose();
                if (tCommand != null) tCommand.Dispose();
            }
        }

        /// <summary>
        /// Check if this module is turned on in another company - needed for stats to work, 
        /// so mustn't be blatted later if user turns off stats in one company, but not another
        /// </summary>
        internal static bool IsInstalledInOtherCompany(int ModuleID, string CompanyChecking)
        {
            OdbcConnection tConn = ConnectionTo("DYNAMICS");
            // Counts companies other than CompanyChecking that have this module flag on. ModuleID
            // is formatted into the column name, so it must match an existing obdavioFLBO_Module_
            // column or the query fails.
            OdbcCommand tCommand = obdavioODBCCommand(string.Format("select isnull(count(*),0) from obdavioSYSTB00000_Install as INST inner join SY01500 as SYS on INST.CMPANYID = SYS.CMPANYID WHERE SYS.INTERID <> ? and obdavioFLBO_Module_{0} = 1", ModuleID), CommandType.Text, new OdbcParameter[] { TextParameter(CompanyChecking) }, tConn);
            try
            {
                tConn.Open();
                // isnull(count(*),0) never yields null, so the result is true as soon as one other
                // company has the flag set to 1: a count of 2 gives true, 0 gives false.
                return (int)tCommand.ExecuteScalar() > 0;
            }
            finally
            {
                if (tCommand != null) tCommand.Dispose();
                if (tConn != null) tConn.Dispose();
            }
        }

        /// <summary>
        /// Write SQL into the database
        /// </summary>
        internal static void WriteSQL(string Command, string Company)
        {
            // Runs a script against a company database, sending it batch by batch over one open
            // connection.
            OdbcConnection OdbcConnection1 = ConnectionTo(Company);

            //  Increase the connection timeout
            OdbcConnection1.ConnectionTimeout = 30;

            //  Define the command variable.
            OdbcCommand OdbcCommand1 = null;

            //  Open the SQL connection.
            try
            {
                // The 30-second connection timeout set above replaces the 15 seconds from
                // ConnectionTo and has to be set before this Open to take effect.
                OdbcConnection1.Open();

                //  Split the command based on the GO to ensure they are all executed in order.
                string[] tSplitCommands = obdavioSQLProcedure.SplitByGO(Command);
                // A null split result runs nothing, yet the connection is still opened and closed.
                if (tSplitCommands != null)
                {
                    for (int loop = 0; loop < tSplitCommands.Length; loop++)
                    {
                        //  Define the command variable.
                        OdbcCommand1 = obdavioODBCCommand(tSplitCommands[loop], OdbcConnection1);
                        // Batches run in order with no transaction; an exception from one batch
                        // stops the loop and propagates, leaving earlier batches applied.
                        OdbcCommand1.ExecuteNonQuery();
                    }
                }
                OdbcConnection1.Close();
            }
            finally
            {
                if (OdbcCommand1 != null)
                    OdbcCommand1.Dispose();

                if (OdbcConnection1 != null)
                    OdbcConnection1.Dispose();
            }
        }

        #endregion Public methods

        #region Create connections

        /// <summary>
        /// Get an Odbc connection
        /// </summary>
        private static OdbcConnection ConnectionTo(string DatabaseName)
        {
            // Every DBTOOPEN in the template is replaced, so ConnectionTo("DYNAMICS") yields
            // "...;DataBase=DYNAMICS"; callers can raise the 15-second connection timeout before
            // Open, as WriteSQL does.
            OdbcConnection newConnection = new OdbcConnection(DynConnectionString.Replace("DBTOOPEN", DatabaseName));
            newConnection.ConnectionTimeout = 15;
            return newConnection;
        }

        /// <summary>
        /// Creates an Odbc command
        /// </summary>
        private static OdbcCommand obdavioODBCCommand(string CommandText, OdbcConnection Connection)
        {
            // Plain text command with no parameters.
            return obdavioODBCCommand(CommandText, CommandType.Text, null, Connection);
        }

        /// <summary>
        /// Creates an Odbc command, specifies type
        /// </summary>
        private static OdbcCommand obdavioODBCCommand(string CommandText, CommandType Commandtype, OdbcConnection Connection)
        {
            return obdavioODBCCommand(CommandText, Commandtype, null, Connection);
        }

        /// <summary>
        /// Creates a sql command...
        /// </summary>
        private static OdbcCommand obdavioODBCCommand(string CommandText, CommandType Commandtype, OdbcParameter[] Params, OdbcConnection Connection)
        {
            // All three overloads end here, so the timeout from settings, the command type and the
            // connection are applied in one place.
            OdbcCommand newCommand = new OdbcCommand();
            newCommand.CommandTimeout = _appSettings.SQLCommandTimeoutSeconds;
            newCommand.CommandText = CommandText;
            newCommand.CommandType = Commandtype;
            // A null Params array adds nothing, which the shorter overloads rely on.
            if (Params != null) newCommand.Parameters.AddRange(Params);
            newCommand.Connection = Connection;
            return newCommand;

        }

        /// <summary>
        /// Creates a positional text parameter, an empty string standing in for null
        /// </summary>
        private static OdbcParameter TextParameter(string Value)
        {
            // ODBC text commands bind parameters by position to each ? marker, so the name "@p"
            // plays no part in matching and the array order has to follow the markers in the SQL.
            return new OdbcParameter("@p", Value ?? string.Empty);
        }

        #endregion Create connections

        /// <summary>
        /// Update the registration keys table with the details supplied.
        /// Note: These keys should already be encyrpted.
        /// </summary>
        internal static void UpdateRegistrationKeys(string CompanyName,
                                                    int Users,
                                                    string RegKey1,
                                                    string RegKey2,
                                                    string RegKey3,
                                                    string RegKey4,
                                                    string RegKey5,
                                                    int Major,
                                                    int Minor,
                                                    int Build)
        {
            // The static fields are updated before any database work, so they hold the new values
            // even when the write below fails.
            MyridasCompanyName = CompanyName;
            MyridasNumberOfUsers = Users;

            EncryptedMyridasRegKeys = new string[] { RegKey1, RegKey2, RegKey3, RegKey4, RegKey5 };

            //  Define the connection to the database.
            OdbcConnection OdbcConnection1 = ConnectionTo("DYNAMICS");

            StringBuilder tCommandBuilder = new StringBuilder();

            tCommandBuilder.Append("if exists (select top 1 CMPNYNAM from obdavioSYSTB00000_RegKeys) begin");
            // With Major, Minor and Build all 0 the update branch leaves the stored version
            // columns as they are; any non-zero part writes all three, e.g. 10, 0, 0 also sets
            // versionBuild to 0.
            if (Major == 0 && Minor == 0 && Build == 0)
                tCommandBuilder.Append(string.Format(" update obdavioSYSTB00000_RegKeys set CMPNYNAM =?, MXNUISYS={0}, obdavioFLST_RegKey_1=?, obdavioFLST_RegKey_2=?, obdavioFLST_RegKey_3=?, obdavioFLST_RegKey_4=?, obdavioFLST_RegKey_5=?"
                                                            , Users));
            else
                tCommandBuilder.Append(string.Format(" update obdavioSYSTB00000_RegKeys set CMPNYNAM =?, MXNUISYS={0}, obdavioFLST_RegKey_1=?, obdavioFLST_RegKey_2=?, obdavioFLST_RegKey_3=?, obdavioFLST_RegKey_4=?, obdavioFLST_RegKey_5=?, versionMajor={1}, versionMinor={2}, versionBuild={3}"
                                                            , Users, Major, Minor, Build));

            tCommandBuilder.Append(" end else begin");
            // Only the insert branch varies here: when Major is below 8 and
            // Installer.ExtendedInstalledVersion is non-zero and below 80000, three extra 0 values
            // follow the version columns, e.g. Major 7 with 70800 installed appends ",0,0,0".
            if (Major < 8 && Installer.ExtendedInstalledVersion < 80000 && Installer.ExtendedInstalledVersion != 0)
            {
                tCommandBuilder.Append(string.Format(" insert into obdavioSYSTB00000_RegKeys select CMPNYNAM =?, MXNUISYS={0}, obdavioFLST_RegKey_1=?, obdavioFLST_RegKey_2=?, obdavioFLST_RegKey_3=?, obdavioFLST_RegKey_4=?, obdavioFLST_RegKey_5=?, versionMajor={1}, versionMinor={2}, versionBuild={3},0,0,0"
                                                            , Users, Major, Minor, Build));
            }
            else
                tCommandBuilder.Append(string.Format(" insert into obdavioSYSTB00000_RegKeys select CMPNYNAM =?, MXNUISYS={0}, obdavioFLST_RegKey_1=?, obdavioFLST_RegKey_2=?, obdavioFLST_RegKey_3=?, obdavioFLST_RegKey_4=?, obdavioFLST_RegKey_5=?, versionMajor={1}, versionMinor={2}, versionBuild={3}"
                                                            , Users, Major, Minor, Build));

            // The batch is a single if-else, so exactly one of the update or the insert runs, yet
            // the SQL text holds both halves with six ? markers each.
            tCommandBuilder.Append(" end");

            //  The company name and keys appear once in the update and once in the insert.
            OdbcParameter[] tParams = new OdbcParameter[12];
            // Slots 0 to 5 bind to the update markers and 6 to 11 to the insert markers, name
            // first then keys 1 to 5 in SQL order; both halves have to keep six markers for this
            // layout to line up.
            for (int i = 0; i < 2; i++)
            {
                tParams[i * 6] = TextParameter(CompanyName);
                tParams[i * 6 + 1] = TextParameter(RegKey1);
                tParams[i * 6 + 2] = TextParameter(RegKey2);
                tParams[i * 6 + 3] = TextParameter(RegKey3);
                tParams[i * 6 + 4] = TextParameter(RegKey4);
                tParams[i * 6 + 5] = TextParameter(RegKey5);
            }

            //  Define the command variable.
            OdbcCommand OdbcCommand1 = obdavioODBCCommand(tCommandBuilder.ToString(), CommandType.Text, tParams, OdbcConnection1);

            try
            {
                OdbcConnection1.Open();
                OdbcCommand1.ExecuteNonQuery();
            }
            finally
            {
                if (OdbcCommand1 != null)
                {
                    OdbcCommand1.Dispose();
                    OdbcCommand1 = null;
                }

                if (OdbcConnection1 != null)
                {
                    OdbcConnection1.Dispose();
                    OdbcConnection1 = null;
                }
            }
        }

        /// <summary>
        /// Get the SQL database that have the MYRIDAS product(s) installed
        /// </summary>
        internal static string[] GetCompaniesWithMyridas()
        {
            //  Define the connection to the database.
            OdbcConnection OdbcConnection1 = ConnectionTo("DYNAMICS");

            // Returns the INTERIDs of companies that have an install row and whose database exists
            // on the instance.
            OdbcCommand OdbcCommand1 = obdavioODBCCommand("select DYN.INTERID from SY01500 as DYN inner join obdavioSYSTB00000_Install as INST on DYN.CMPANYID = INST.CMPANYID inner join master..sysdatabases as MST on DYN.INTERID = MST.name", OdbcConnection1);

            ArrayList tArray = new ArrayList();
            try
            {
                OdbcConnection1.Open();

                //  Issue the command
                OdbcDataReader OdbcDataReader1 = OdbcCommand1.ExecuteReader();

                while (OdbcDataReader1.Read())
                {
                    // Trim strips padding around each value so the returned names can go straight
                    // to ConnectionTo.
                    tArray.Add(OdbcDataReader1[0].ToString().Trim());
                }

                // No matching rows gives an empty array, not null.
                return (string[])tArray.ToArray(typeof(string));
            }
            finally
            {
                if (OdbcCommand1 != null)
                    OdbcCommand1.Dispose();

                if (OdbcConnection1 != null)
                    OdbcConnection1.Dispose();
            }
        }

        /// <summary>
        /// Module flags are written to two places. The first is the company's row in
        /// obdavioSYSTB00000_Install in DYNAMICS, and the second is obdavioCOMTB_Install_Modules
        /// in the company database. These are separate connections and are not one transaction, so
        /// a failure in the second step leaves the first applied.
        /// </summary>
        internal static void UpdateInstallTables(string Company, MyridasModule[] Modules)
        {
            // Resolves the company's CMPANYID from its INTERID in DYNAMICS before building the
            // install-table batch.
            OdbcConnection tConn = ConnectionTo("DYNAMICS");
            OdbcCommand tCommand = obdavioODBCCommand("select CMPANYID from SY01500 where INTERID = ?", CommandType.Text, new OdbcParameter[] { TextParameter(Company) }, tConn);
            int tCmpanyID = 0;

            try
            {
                tConn.Open();
                // ExecuteScalar returns null when no company matches and Convert.ToInt16 turns
                // that into 0, so the statements below then use CMPANYID 0; an ID above 32767
                // throws OverflowException.
                tCmpanyID = Convert.ToInt16(tCommand.ExecuteScalar());

                StringBuilder tSB = new StringBuilder();
                // This remains in here for backwards compatibility with 8.8+ customers, and the Dot Net 2 update.
                tSB.Append("if not exists(select CMPANYID from obdavioSYSTB00000_Install where CMPANYID = ");
                tSB.Append(tCmpanyID.ToString());
                tSB.Append(") begin insert into obdavioSYSTB00000_Install select ");
                tSB.Append(tCmpanyID.ToString());
                // The insert has no column list, so CMPANYID plus 100 zeros must match the install
                // table's column count exactly, 101 columns, or the insert fails.
                for (int i = 0; i < 100; i++)
                {
                    tSB.Append(",0");
                }

                tSB.Append(" update obdavioSYSTB00000_Install set ");
                // Builds the SET list from every module, e.g. module 1 on and module 4 off give
                // "obdavioFLBO_Module_1=1,obdavioFLBO_Module_4=0"; each ModuleID has to match an
                // existing column.
                for (int i = 0; i < Modules.Length; i++)
                {
                    tSB.Append("obdavioFLBO_Module_");
                    tSB.Append(Modules[i].ModuleID.ToString());
                    tSB.Append("=");

                    // If its on, it has to stay on! - No more reinstalls with this new system
                    tSB.Append(Modules[i].FinallyOn ? "1" : "0");

                    if (i != Modules.Length - 1)
                        tSB.Append(",");
                }
                tSB.Append(" where CMPANYID = ");
                tSB.Append(tCmpanyID.ToString());
                tSB.Append(" end else ");

                tSB.Append(" begin update obdavioSYSTB00000_Install set ");
                // The else branch repeats the same SET list for a company that already has an
                // install row, so both paths end with identical flags.
                for (int i = 0; i < Modules.Length; i++)
                {
                    tSB.Append("obdavioFLBO_Module_");
                    tSB.Append(Modules[i].ModuleID.ToString());
                    tSB.Append("=");

                    // If its on, it has to stay on! - No more reinstalls with this new system
                    tSB.Append(Modules[i].FinallyOn ? "1" : "0");

                    if (i != Modules.Length - 1)
                        tSB.Append(",");
                }
                tSB.Append(" where CMPANYID = ");
                tSB.Append(tCmpanyID.ToString());
                tSB.Append(" end");
                // The whole if-else goes out as one command, so a new row and its flags are
                // written in one round trip.
                tCommand = obdavioODBCCommand(tSB.ToString(), tConn);

                tCommand.ExecuteNonQuery();

                tConn.Close();
            }
            finally
            {
                if (tConn != null)
                    tConn.Dispose();

                if (tCommand != null)
                    tCommand.Dispose();

            }

            // The second phase starts only after the first completed; an exception there
            // propagates before this point, so the company database is not touched.
            tConn = ConnectionTo(Company);
            try
            {
                tConn.Open();
                // One upsert per module in the company's modules table: a module that ends on gets
                // Installed and Previously_Installed set to 1, or a new row (ID,1,1); one that
                // ends off only gets Installed set to 0, keeping Previously_Installed, or a new
                // row (ID,0,0). Statements run separately, so a failure midway leaves earlier
                // modules written.
                for (int i = 0; i < Modules.Length; i++)
                {
                    // Turn the modules 'on'
                    if (Modules[i].FinallyOn)
                        tCommand = obdavioODBCCommand(string.Format("if exists(select Module from obdavioCOMTB_Install_Modules where Module = {0}) begin update obdavioCOMTB_Install_Modules set Installed = {1}, Previously_Installed = {3} where Module = {0} end else begin insert into obdavioCOMTB_Install_Modules select {0}, {1}, {2} end", Modules[i].ModuleID.ToString(), (Modules[i].FinallyOn ? "1" : "0"), (Modules[i].FinallyOn ? "1" : "0"), "1"), tConn);
                    else
                        tCommand = obdavioODBCCommand(string.Format("if exists(select Module from obdavioCOMTB_Install_Modules where Module = {0}) begin update obdavioCOMTB_Install_Modules set Installed = {1} where Module = {0} end else begin insert into obdavioCOMTB_Install_Modules select {0}, {1}, {2} end", Modules[i].ModuleID.ToString(), (Modules[i].FinallyOn ? "1" : "0"), (Modules[i].FinallyOn ? "1" : "0")), tConn);

                    tCommand.ExecuteNonQuery();
                }
                tConn.Close();
            }
            finally
            {
                if (tConn != null)
                    tConn.Dispose();

                if (tCommand != null)
                    tCommand.Dispose();

            }
        }

        /// <summary>
        /// Reloads the static registration fields from the registration keys table in DYNAMICS,
        /// resetting them to empty first so values from an earlier call do not survive a failed or
        /// empty read.
        /// </summary>
        internal static void GetSQLVersionAndKeys()
        {
            //  Define the connection to the database.
            OdbcConnection OdbcConnection1 = ConnectionTo("DYNAMICS");

            OdbcCommand OdbcCommand1 = obdavioODBCCommand("select * from obdavioSYSTB00000_RegKeys", OdbcConnection1);

            MyridasSQLVersion = "";
            MyridasCompanyName = "";
            MyridasNumberOfUsers = 0;

            EncryptedMyridasRegKeys[0] = "";
            EncryptedMyridasRegKeys[1] = "";
            EncryptedMyridasRegKeys[2] = "";
            EncryptedMyridasRegKeys[3] = "";
            EncryptedMyridasRegKeys[4] = "";

            MyridasSQLVersion = "";
            MyridasCompanyName = "";
            MyridasNumberOfUsers = 0;



            // NewInstall starts false and only the catch turns it on; an existing but empty table
            // leaves all fields empty with NewInstall still false.
            NewInstall = false;

            try
            {
                OdbcConnection1.Open();
                OdbcDataReader OdbcDataReader1 = OdbcCommand1.ExecuteReader();
                if (OdbcDataReader1.HasRows)
                {
                    // Only the first row is read; any further rows are ignored.
                    OdbcDataReader1.Read();
                    // Columns 10, 0 and 1 give "10.0.1".
                    MyridasSQLVersion = string.Format("{0}.{1}.{2}", OdbcDataReader1["versionMajor"].ToString(), OdbcDataReader1["versionMinor"].ToString(), OdbcDataReader1["versionBuild"].ToString());
                    MyridasCompanyName = OdbcDataReader1["CMPNYNAM"].ToString();
                    // A MXNUISYS value above 32767 or not numeric throws here and lands in the
                    // catch, setting NewInstall to true although the version and company name were
                    // already filled in while the keys stay empty.
                    MyridasNumberOfUsers = Convert.ToInt16(OdbcDataReader1["MXNUISYS"].ToString());

                    EncryptedMyridasRegKeys[0] = OdbcDataReader1["obdavioFLST_RegKey_1"].ToString();
                    EncryptedMyridasRegKeys[1] = OdbcDataReader1["obdavioFLST_RegKey_2"].ToString();
                    EncryptedMyridasRegKeys[2] = OdbcDataReader1["obdavioFLST_RegKey_3"].ToString();
                    EncryptedMyridasRegKeys[3] = OdbcDataReader1["obdavioFLST_RegKey_4"].ToString();
                    EncryptedMyridasRegKeys[4] = OdbcDataReader1["obdavioFLST_RegKey_5"].ToString();

                    NewInstall = false;
                }
            }
            catch (Exception)
            {
                // Any exception, from opening the connection to a missing column, is treated as no
                // registration being present.
                NewInstall = true;
            }
            finally
            {
                if (OdbcCommand1 != null)
                {
                    OdbcCommand1.Dispose();
                    OdbcCommand1 = null;
                }

                if (OdbcConnection1 != null)
                {
                    OdbcConnection1.Dispose();
                    OdbcConnection1 = null;
                }
            }
        }
    }
}
