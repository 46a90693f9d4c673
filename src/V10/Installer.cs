/*
 * Drives the installation, upgrade and removal of database objects for numbered modules by running
 * SQL script files from a Modules folder tree against the DYNAMICS database and company databases
 * through DataAccess, and by copying dictionary files into the install directory. Registration
 * comes from five encrypted keys that DecryptKeys decodes with a number derived from the
 * registered company name and user count; each module's Registered flag is then read from one
 * character of one key. All state is static and shared, so the methods depend on an order:
 * GetVersions loads the stored registration details, DecryptKeys needs them, SetModules needs the
 * decrypted keys, SetModulesCurrentState needs MyridasModules, and Install or Update read the
 * flags it sets. Progress goes out through events, and every step is written to a dedicated
 * Windows event log, where any error entry sets ErrorEncountered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Data.SqlTypes;
using System.Data;
using System.Diagnostics;

namespace OBDAVIO.MyridasInstaller.V10
{
    static class Installer
    {
        /// <summary>
        /// Raised with a count of finished sub-steps. InstallEntity reports 1 per entity folder,
        /// and branches that skip work report a larger count in one call, so a listener's running
        /// total advances on every path.
        /// </summary>
        internal delegate void SubModuleEndEventHandler(Int32 SubModulesComplete);
        internal static event SubModuleEndEventHandler OnSubModuleEnd;

        /// <summary>
        /// Carries a text for the step now running, such as a script's full path or a phase name.
        /// </summary>
        internal delegate void CurrentActionHandler(String Text);
        internal static event CurrentActionHandler OnCurrentActionChange;

        /// <summary>
        /// Carries a module name and a target label; the label is a database name, or during
        /// upgrades a "V&lt;version&gt; &lt;company&gt;" string.
        /// </summary>
        internal delegate void SubModuleStartHandler(String ModuleName, String Company);
        internal static event SubModuleStartHandler OnSubModuleStart;

        /// <summary>
        /// Raised once, just before a major upgrade rebuilds module objects for every company.
        /// </summary>
        internal static event EventHandler OnRecreateProcessForUpdate;
        /// <summary>
        /// Raised when a module, or a phase treated as one, has finished, whether its work ran or
        /// was skipped.
        /// </summary>
        internal static event EventHandler OnModuleEnd;

        /// <summary>
        /// Set by every error written through WriteEventLog; Install and Update reset it when they
        /// start, so afterwards it reflects only the latest run.
        /// </summary>
        internal static Boolean ErrorEncountered = false;
        /// <summary>
        /// Folder that CompleteInstall copies dictionary files into; it is also stored as AppPath
        /// in the registry and compared there to detect a changed location.
        /// </summary>
        internal static String DynamicsInstallationDirectory = "";
        /// <summary>
        /// When true, every module counts as registered and registration keys are never written
        /// back to the database.
        /// </summary>
        internal static Boolean InternalInstallation = false;
        /// <summary>
        /// Root folder of the Modules tree that every script and dictionary path is built from.
        /// </summary>
        internal static String InstallStructurePath = "";
        /// <summary>
        /// Dotted version of this installer, e.g. "5.4.6"; CompleteInstall splits it into three
        /// numeric parts.
        /// </summary>
        internal static String InstallVersion = "";
        internal static String InstalledVersion = "";
        /// <summary>
        /// Versions packed by ExtendVersion into integers, e.g. 5.4.6 becomes 50406; both stay 0 on
        /// a new install.
        /// </summary>
        internal static Int32 ExtendedInstallerVersion = 0;
        internal static Int32 ExtendedInstalledVersion = 0;
        /// <summary>
        /// Read only by IsModuleRegistered, where true lets an empty target company or TWO count
        /// every module as registered.
        /// </summary>
        internal static Boolean NoRegKeys = true;
        /// <summary>
        /// Company name and user count feed GetComp and GetNumber, so they must be loaded before
        /// DecryptKeys.
        /// </summary>
        internal static String RegistrationCompanyName = "";
        internal static Int32 RegistrationNumberOfUsers = 0;

        /// <summary>
        /// Five slots in matching order; DecryptKeys fills the decrypted array from the encrypted
        /// one, and GetVersions may replace the encrypted array with the one stored in the
        /// database.
        /// </summary>
        internal static String[] EncryptedRegistrationKeys = { "", "", "", "", "" };
        internal static String[] DecryptedRegistrationKeys = { "", "", "", "", "" };
        /// <summary>
        /// True when the target company has no installation rows yet; it decides whether module 00
        /// is installed into that company.
        /// </summary>
        internal static Boolean NewInstallToSelectedCompany = false;
        
        /// <summary>
        /// Database currently targeted; SetModulesCurrentState and UpdateCompany overwrite it, and
        /// most install steps read it.
        /// </summary>
        internal static String InstallToCompany = "";
        /// <summary>
        /// Null until SetModules runs; every lookup below walks this array linearly.
        /// </summary>
        internal static MyridasModule[] MyridasModules;

        internal static String SqlPassword;

        /// <summary>
        /// Runs once, on first use of the class. Attaching empty handlers means each event always
        /// has at least one subscriber, so the unguarded event calls below never invoke a null
        /// delegate. It then empties the event log before writing the first entry, so the log holds
        /// only this run.
        /// </summary>
        static Installer()
        {
            OnCurrentActionChange += new CurrentActionHandler(Installer_OnCurrentActionChange);
            OnSubModuleStart += new SubModuleStartHandler(Installer_OnSubModuleStart);
            OnSubModuleEnd += new SubModuleEndEventHandler(Installer_OnSubModuleEnd);
            OnModuleEnd += new EventHandler(Installer_OnModuleEnd);
            OnRecreateProcessForUpdate += new EventHandler(Installer_OnRecreateProcessForUpdate);
            ClearEventLog();
            WriteEventLogNoError("Installation Starting");
        }

        static void Installer_OnRecreateProcessForUpdate(object sender, EventArgs e)
        {
            //intentionally does nothing yet
        }

        static void Installer_OnModuleEnd(object sender, EventArgs e)
        {
            //intentionally does nothing yet
        }

        static void Installer_OnSubModuleEnd(Int32 ModulesComplete)
        {
            //intentionally does nothing yet
        }
        static void Installer_OnSubModuleStart(String ModuleName, String Company)
        {
            //intentionally does nothing yet
        }
        static void Installer_OnCurrentActionChange(String Text)
        {
            //intentionally does nothing yet
        }

        /// <summary>
        /// Builds MyridasModules with one MyridasModule per string in Modules and both on-flags
        /// cleared; SetModulesCurrentState fills the flags later. Registered is computed once here,
        /// so DecryptKeys and InstallToCompany must already be set for IsModuleRegistered to see
        /// the right keys.
        /// </summary>
        internal static void SetModules(String[] Modules)
        {
            //generate the module array
            ArrayList al = new ArrayList();
            for (Int32 i = 0; i < Modules.Length; i++)
            {
                MyridasModule module = new MyridasModule(Modules[i]);
                module.FinallyOn = false;
                module.InitiallyOn = false;
                
                // Internal installations skip the key lookup entirely.
                if (Installer.InternalInstallation)
                {
                    module.Registered = true;
                }
                else
                {
                    module.Registered = IsModuleRegistered(module.ModuleID);
                }
                al.Add(module);
            }
            // Converting the ArrayList yields a typed array; an empty input gives an empty array,
            // not null.
            MyridasModules = (MyridasModule[])al.ToArray(typeof(MyridasModule));
        }
        /// <summary>
        /// Maps a module ID to one character of a decrypted key: the remainder of ModuleID divided
        /// by 5 picks the key (1 to key 0, 2 to key 1, and so on, 0 to key 4) and ModuleID / 5
        /// picks the position. A "T" there means registered; an empty key or any other character
        /// gives false.
        /// </summary>
        internal static Boolean IsModuleRegistered(Int32 ModuleID)
        {
            // With no keys held, an empty target company or the company TWO counts every module as
            // registered; any other company still goes through the key check below.
            if (NoRegKeys)
            {
                //trap for the sample company
                if (Installer.InstallToCompany.Trim().Length == 0 || Installer.InstallToCompany.Trim() == "TWO")
                {
                    return true;
                }
            }
            
            //need to set an index for 2nd array based on module numbers, weed out TWO
            Int32 index = ModuleID / 5;
            //index 01,06,11,16, etc belong to Key1 

            //if registration key is valid just return true
            switch (ModuleID)
            {
                // Example: module 11 reads key 0 and module 12 reads key 1, both at position 2
                // since 11 / 5 and 12 / 5 are 2. The key must be long enough for that position, or
                // Substring throws ArgumentOutOfRangeException.
                case 1:
                case 6:
                case 11:
                case 16:
                case 21:
                case 26:
                case 31:
                case 36:
                case 41:
                case 46:
                case 51:
                case 56:
                case 61:
                case 66:
                case 71:
                case 76:
                case 81:
                case 86:
                case 91:
                case 96:
                    // DecryptKeys has already removed VALID from key 0, so position 0 here belongs
                    // to module 1.
                    if (String.IsNullOrEmpty(Installer.DecryptedRegistrationKeys[0]))
                    {
                        return false;
                    }
                    if (Installer.DecryptedRegistrationKeys[0].Substring(index, 1) == "T")
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                case 2:
                case 7:
                case 12:
                case 17:
                case 22:
                case 27:
                case 32:
                case 37:
                case 42:
                case 47:
                case 52:
                case 57:
                case 62:
                case 67:
                case 72:
                case 77:
                case 82:
                case 87:
                case 92:
                case 97:
                    // Key 1 has had its five-letter GetNumber prefix removed by DecryptKeys, so
                    // position 0 is module 2.
                    if (String.IsNullOrEmpty(Installer.DecryptedRegistrationKeys[1]))
                    {
                        return false;
                    }
                    if (Installer.DecryptedRegistrationKeys[1].Substring(index, 1) == "T")
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                case 3:
                case 8:
                case 13:
                case 18:
                case 23:
                case 28:
                case 33:
                case 38:
                case 43:
                case 48:
                case 53:
                case 58:
                case 63:
                case 68:
                case 73:
                case 78:
                case 83:
                case 88:
                case 93:
                case 98:
                    // When longer than 20 characters, key 2 lost its first six characters in
                    // DecryptKeys, so positions count from there.
                    if (String.IsNullOrEmpty(Installer.DecryptedRegistrationKeys[2]))
                    {
                        return false;
                    }
                    if (Installer.DecryptedRegistrationKeys[2].Substring(index, 1) == "T")
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                case 4:
                case 9:
                case 14:
                case 19:
                case 24:
                case 29:
                case 34:
                case 39:
                case 44:
                case 49:
                case 54:
                case 59:
                case 64:
                case 69:
                case 74:
                case 79:
                case 84:
                case 89:
                case 94:
                case 99:
                    // Key 3 is read after DecryptKeys dropped its first three characters.
                    if (String.IsNullOrEmpty(Installer.DecryptedRegistrationKeys[3]))
                    {
                        return false;
                    }
                    if (Installer.DecryptedRegistrationKeys[3].Substring(index, 1) == "T")
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                case 5:
                case 10:
                case 15:
                case 20:
                case 25:
                case 30:
                case 35:
                case 40:
                case 45:
                case 50:
                case 55:
                case 60:
                case 65:
                case 70:
                case 75:
                case 80:
                case 85:
                case 90:
                case 95:
                case 100:
                    // Key 4 is left unchanged by DecryptKeys.
                    if (String.IsNullOrEmpty(Installer.DecryptedRegistrationKeys[4]))
                    {
                        return false;
                    }
                    //need care here as we lost the first R when we
                    //replaced GetNumber in Decryptkeys, therefore index is now out by 1
                    if (Installer.DecryptedRegistrationKeys[4].Substring((index - 1), 1) == "T")
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                // Module 0, negative IDs and IDs above 100 are never registered.
                default:
                    return false;
            }
            
            
        }

        /// <summary>
        /// Decrypts all five keys with one shared number from GetComp, each also mixed with its
        /// 1-based slot. It stops at the first key whose checksum fails and names it. Otherwise key
        /// 0 must begin with VALID and key 1 with the GetNumber letters, which depend on the
        /// registration company and user count. It then strips those prefixes and trims keys 2 and
        /// 3 so IsModuleRegistered can index them by module; key 4 is not altered.
        /// </summary>
        internal static KeyError DecryptKeys()
        {
            //method that will read the 5 string keys and replace them with the decrypted keys
            //returns an error if it thinks its been hacked
            WriteEventLogNoError("Decrypting Keys");
            // Computed once and reused, since it depends only on the company name and user count.
            Int32 magicNumber = Installer.GetComp();

            for (Int32 x = 0; x < 5; x++)
            {
                // A failed checksum comes back as the single character "!".
                Installer.DecryptedRegistrationKeys[x] = Installer.DecryptKey(Installer.EncryptedRegistrationKeys[x], magicNumber, (x + 1));
                
                //basic error checking - sets index of key that failed
                if (Installer.DecryptedRegistrationKeys[x] == "!")
                {
                    switch (x)
                    {
                        case 0:
                            return KeyError.Key1;
                        case 1:
                            return KeyError.Key2;
                        case 2:
                            return KeyError.Key3;
                        case 3:
                            return KeyError.Key4;
                        case 4:
                            return KeyError.Key5;
                    }
                }
            }

            //second round of error checking - need valid for expiry and 17 char for version number
            if (Installer.DecryptedRegistrationKeys[0].Substring(0, 5) != "VALID")
            {
                // Any mismatch here is reported as KeyError.All rather than per key. Substring(0,
                // 5) needs at least five characters in the decrypted key.
                WriteEventLogError("Problem: Company Name or Number of users doesnt match encrypted keys - !VALID");
                return KeyError.All;
            }

            // The second key must open with the five letters GetNumber derives from the company
            // name and user count, e.g. "AABEB".
            if (Installer.DecryptedRegistrationKeys[1].Substring(0, 5) != Installer.GetNumber())
            {
                WriteEventLogError("Problem: Company Name or Number of users doesnt match encrypted keys - !VALID");
                return KeyError.All;
            }

            //strip out expired key and number i.e.RABCDEF - RABCDEF12345 - we want to compare expiry or version number when we use these
            DecryptedRegistrationKeys[0] = DecryptedRegistrationKeys[0].Replace("VALID", "");
            // Replace removes every occurrence of VALID and of the GetNumber letters, not only the
            // leading one.
            DecryptedRegistrationKeys[1] = DecryptedRegistrationKeys[1].Replace(GetNumber(), "");

            //strip out x's from key3 but only if bigger than 20 characters
            if (Installer.DecryptedRegistrationKeys[2].Length > 20)
            {
                // Drops the first six characters, so position 0 then lines up with module 3.
                Installer.DecryptedRegistrationKeys[2] = Installer.DecryptedRegistrationKeys[2].Substring(6);
            }

            //strip out x's from key4 but only if bigger than 20 characters
            if (Installer.DecryptedRegistrationKeys[3].Length > 20)
            {
                // Key 3 must be longer than 20 characters; otherwise it is treated as lacking the
                // version number.
                Installer.DecryptedRegistrationKeys[3] = Installer.DecryptedRegistrationKeys[3].Substring(3);
            }
            else
            {
                WriteEventLogError("Problem: Version number couldn't be located in Key4");
                return KeyError.VersionNumberMissing;
            }

            //get here then all keys are valid, so nothing to report back
            WriteEventLogNoError("Keys Validated Sucessfully");
            return KeyError.None;
        }
      
        /// <summary>
        /// Reverses the key encoding one symbol at a time over every character except the last,
        /// which is a check digit. An uppercase letter stands for its offset from 'A'; anything
        /// else is read as a two-digit decimal. Each value is XORed with a counter starting at 1,
        /// MagicNumber and LineNumber, and written back as a letter from 'A'. Example with
        /// MagicNumber 3 and LineNumber 1: "B6" decodes 'B' as 1 ^ (1 ^ 3 ^ 1) = 2, giving "C"; the
        /// check passes because 'B' is 66, ending in 6.
        /// </summary>
        private static String DecryptKey(String KeyToDecrypt, Int32 MagicNumber, Int32 LineNumber)
        {
            String RetVal = "";

            Int32 loop = 0;
            Int32 Value = 0;
            //the key - created in keysuite export
            Int32 Key = 1;
            Char[] toConvert = KeyToDecrypt.ToCharArray();
            // Stops before the last character, which is kept for the check below.
            while (loop <= toConvert.Length - 2)
            {
                //if its in the range A-Z then just convert it
                if ((toConvert[loop] >= Convert.ToChar("A")) && (toConvert[loop] <= Convert.ToChar("Z")))
                {
                    Value = ((Int32)toConvert[loop] - 65) ^ (Key ^ MagicNumber ^ LineNumber);
                    loop++;
                }
                else
                {
                    // Non-letters must form a two-digit decimal number, otherwise Convert.ToInt32
                    // throws FormatException.
                    Value = Convert.ToInt32(KeyToDecrypt.Substring(loop, 2)) ^ (Key ^ MagicNumber ^ LineNumber);
                    loop = loop + 2;
                }
                // The counter advances once per decoded symbol, so a two-digit pair still counts
                // as one step.
                Key++;
                RetVal = RetVal + ((Char)(Value + 65)).ToString();
            }

            //check it's not been hacked - need to add up ascii of all letters of the encrypted key (less last letter)
            Value = 0;
            // Sums the character codes of every character except the check digit.
            for (Int32 x = 0; x < toConvert.Length - 1; x++)
            {
                Value = Value + (Int32)toConvert[x];
            }

            //add check that last number of value string is equal to last letter of key string - otherwise encrypted keys invalid
            if (Value.ToString().Substring(Value.ToString().Length - 1, 1) != KeyToDecrypt.Substring(KeyToDecrypt.Length - 1, 1))
            {
                // The whole result is replaced by "!", the marker DecryptKeys looks for.
                RetVal = "!";
            }

            //return the decrypted key
            return RetVal;
        }
        /// <summary>
        /// Derives a five-letter code from the registration details: the ASCII codes of the
        /// untrimmed company name plus the user count, written as five digits, each digit shifted
        /// onto 'A'. Example: "AB" with 10 users is 65 + 66 + 10 = 141, "00141", giving "AABEB". A
        /// total above 99999 gives more digits, and only the first five are used.
        /// </summary>
        private static String GetNumber()
        {
            Int32 Total = 0;

            StringBuilder sb = new StringBuilder();

            //register against company name
            Byte[] cname;
            // Under Encoding.ASCII any character outside ASCII counts as '?' (63).
            cname = Encoding.ASCII.GetBytes(Installer.RegistrationCompanyName);

            //add ascii numbers of company name together
            for (Int32 x = 0; x < cname.Length; x++)
            {
                Total = Total + cname[x];
            }

            //add number of users to it
            Total = Total + Installer.RegistrationNumberOfUsers;

            //only want 5 numbers so bring this number to 5 digits - if small number lump 0's on the front
            String newString = Total.ToString("00000");

            //now create alphabetic number - 0 = a, 1 = b, etc....
            for (Int32 x = 0; x < 5; x++)
            {
                sb.Append((Char)(65 + Convert.ToInt32(newString.Substring(x, 1))));
            }

            //return it
            return sb.ToString();
        }
        
        /// <summary>
        /// Turns the trimmed company name and user count into the small number DecryptKey uses as a
        /// mask. Each character code is multiplied by the trimmed name's length and summed, the
        /// user count is added, and while the total exceeds 26 it is replaced by the sum of each
        /// adjacent digit pair. Example: 1234 becomes (1+2)+(2+3)+(3+4) = 15, ending the loop. An
        /// empty name with zero users gives 0.
        /// </summary>
        private static Int32 GetComp()
        {
            //method that will read the company and return a puzzle number
            Int32 num;
            Int64 total = 0;

            //get Puzzle Number - take ascii number of each letter and multipy by number of letters in company name
            Char[] comp = RegistrationCompanyName.Trim().ToCharArray();
            for (num = 0; num < comp.Length; num++)
            {
                total = total + ((Int32)(comp[num]) * RegistrationCompanyName.Trim().Length);
            }

            //add number of users to it
            total = total + RegistrationNumberOfUsers;

            //the total is may be big, so, reduce by total by that number to a number between 26 and 260
            while (total > 26)
            {
                Int64 value = 0;
                // Each inner digit is counted twice, once in each pair it belongs to.
                for (num = 0; num < total.ToString().Length - 1; num++)
                {
                    value = value + Convert.ToInt32(total.ToString().Substring(num, 1)) + Convert.ToInt32(total.ToString().Substring(num + 1, 1));
                }
                total = value;
            }
            // The loop leaves at most 26, so the cast to Int32 cannot overflow.
            return (Int32)total;
        }

        /// <summary>
        /// Returns false when the key or the Terms value is missing or unreadable; the key is
        /// closed on every path that opened it.
        /// </summary>
        internal static Boolean TermsDisplayedYet()
        {
            //read registry to see if terms and conditions have been displayed yet
            RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Trinity\\Myridas");
            if (rk == null)
            {
                //no key whatsoever so definitely not displayed terms yet
                return false;
            }

            try
            {
                // UpdateTermsRead stores true as the text "True", which Convert.ToBoolean accepts;
                // a missing value is null, which converts to false.
                return Convert.ToBoolean(rk.GetValue("Terms"));
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                rk.Close();
            }
        }

        /// <summary>
        /// Compares a dotted version such as "5.4.6", extended to 50406, with
        /// ExtendedInstalledVersion, so GetVersions must have run first. Equal versions pass; an
        /// earliest allowed version above the installed one fails and logs an error. On a new
        /// install the installed value is 0, so any non-zero earliest version fails.
        /// </summary>
        internal static Boolean IsWithinUpgradePath(String EarlistUpgradeVersion)
        {
            //split out other version into array each of 2 chars
            String[] sOtherVersion = EarlistUpgradeVersion.Split(new Char[] { '.' });

            //convert it to a proper extended version number for comparison
            Int32 earlistversion = Convert.ToInt32(ExtendVersion(sOtherVersion));

            //the extended version number of EarlistVersion is higher than the install version
            //then the installer is newer - this is bad
            if (earlistversion > Installer.ExtendedInstalledVersion)
            {
                WriteEventLogError("Problem: Current Version not within the upgrade path for this version of the software");
                return false;
            }
            WriteEventLogNoError("Current version is within upgrade path");
            return true;
        }
        
        /// <summary>
        /// Writes the encrypted keys and registration details back with a zero version, only for a
        /// registered, existing installation.
        /// </summary>
        internal static void UpdateRegistrationKeys()
        {
            if (!Installer.InternalInstallation && !DataAccess.NewInstall)
            {
                try
                {
                    // The three trailing zeros sit where CompleteInstall passes the installer's
                    // version parts.
                    DataAccess.UpdateRegistrationKeys(Installer.RegistrationCompanyName, Installer.RegistrationNumberOfUsers, Installer.EncryptedRegistrationKeys[0],Installer.EncryptedRegistrationKeys[1],Installer.EncryptedRegistrationKeys[2],Installer.EncryptedRegistrationKeys[3],Installer.EncryptedRegistrationKeys[4], 0, 0, 0);
                    Installer.WriteEventLogNoError("Registration Keys written away sucessfully");
                }
                catch (System.Data.Odbc.OdbcException ex)
                {
                    // Only ODBC failures are caught; the inner exception text is included only
                    // when present and non-empty.
                    Installer.WriteEventLogError(string.Format("{0}{3} Inner Exception: {1}{3} StackTrace:{2}", ex.Message, (ex.InnerException == null || ex.InnerException.Message.Length == 0 ? "" : ex.InnerException.Message ), ex.StackTrace, Environment.NewLine));
                }
                
            }
        }

        internal static void WriteEventLogError(String Message)
        {
            WriteEventLog(Message, true);
        }

        internal static void WriteEventLogNoError(String Message)
        {
            WriteEventLog(Message, false);
        }

        /// <summary>
        /// Ensures the source exists before each write; only error entries set ErrorEncountered.
        /// </summary>
        internal static void WriteEventLog(String Message, Boolean IsError)
        {
            CheckEventSource();
            if (IsError)
            {
                EventLog.WriteEntry("MyridasInstaller", Message, EventLogEntryType.Error);
                ErrorEncountered = true;
            }
            else
            {
                EventLog.WriteEntry("MyridasInstaller", Message, EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Called from the static constructor, so it runs before the first entry of the run. It
        /// caps the log at 10240 KB, lets new entries overwrite old ones, then empties it.
        /// </summary>
        private static void ClearEventLog()
        {
            CheckEventSource();
            if (EventLog.Exists("MyridasInstaller"))
            {
                EventLog event_log = new EventLog("MyridasInstaller");
                try
                {
                    event_log.MaximumKilobytes = 10240;
                    event_log.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 7);
                }
                catch (NotSupportedException)
                {
                    // Mono's event logs have no size or overflow policy; the log is still cleared.
                }
                try
                {
                    event_log.Clear();
                }
                finally
                {
                    if (event_log != null)
                    {
                        event_log.Dispose();
                        event_log = null;
                    }
                }

            }
        }
        
        /// <summary>
        /// Returns null, not an empty array, when the lookup fails, after logging the error.
        /// </summary>
        internal static String[] GetCompaniesWhereMyridasInstalled()
        {
            try
            {
                return DataAccess.GetCompaniesWithMyridas();
            }
            catch (Exception ex)
            {
                WriteEventLogError(String.Format("Error retrieving a list of companies where Myridas is installed: {0}", ex.Message));
                return null;
            }
        }
        
        /// <summary>
        /// Creating an event source needs administrative rights; the source is registered under its
        /// own log of the same name.
        /// </summary>
        private static void CheckEventSource()
        {
            if (!EventLog.SourceExists("MyridasInstaller"))
            {
                EventLog.CreateEventSource("MyridasInstaller", "MyridasInstaller");
            }
        }

        /// <summary>
        /// Must run before any version check: DataAccess.GetSQLVersionAndKeys decides NewInstall
        /// and loads the stored registration details. For an existing install those details replace
        /// the current name, user count, encrypted keys and installed version.
        /// </summary>
        internal static void GetVersions(String InstallerVersion)
        {
            //version of the installer
            Installer.InstallVersion = InstallerVersion;

            DataAccess.GetSQLVersionAndKeys();

            if (NewInstall)
            {
                WriteEventLogNoError("New Installation detected");
            }
            else
            {
                RegistrationCompanyName = DataAccess.MyridasCompanyName;
                RegistrationNumberOfUsers = DataAccess.MyridasNumberOfUsers;
                EncryptedRegistrationKeys = DataAccess.EncryptedMyridasRegKeys;
                Installer.InstalledVersion = DataAccess.MyridasSQLVersion;
            }

            //set the Extended Version numbers
            if (NewInstall)
            {
                // A new install has nothing to compare, so both extended versions are zero.
                Installer.ExtendedInstallerVersion = 0;
                Installer.ExtendedInstalledVersion = 0;
            }
            else
            {
                SetExtendedVersionNumbers();
            }

        }

        /// <summary>
        /// Sorts dotted versions numerically rather than as text: "5.10.0" and "5.9.2" become 51000
        /// and 50902, so 5.9.2 comes first. Each sorted number is padded to six digits and split
        /// back into three parts without leading zeros, so only three-part versions with parts
        /// below 100 come back unchanged. Duplicates are kept.
        /// </summary>
        internal static String[] SortUpgradeVersions(String[] Versions)
        {
            //sorts the the versions to upgrade and returns them in order
            List<Int32> Temp = new List<Int32>();
            List<String> Sorted = new List<String>();
            String tempV;

            //create temporary list
            for (Int32 i = 0; i < Versions.Length; i++)
            {
                Temp.Add(Int32.Parse(ExtendVersion(Versions[i].Split(new Char[] { '.' }))));
            }
            Temp.Sort();

            for (Int32 i = 0; i < Temp.Count; i++)
            {
                // Example: 50406 becomes "050406", split into 05, 04 and 06 and printed as
                // "5.4.6".
                tempV = String.Format("{0}.{1}.{2}", (Int32.Parse(Temp[i].ToString("000000").Substring(0, 2)).ToString()), Int32.Parse(Temp[i].ToString("000000").Substring(2, 2)).ToString(), Int32.Parse(Temp[i].ToString("000000").Substring(4, 2)).ToString());
                Sorted.Add(tempV);
            }

            return Sorted.ToArray();
        }
        
        /// <summary>
        /// Packs both versions for integer comparison and logs them in padded form.
        /// </summary>
        private static void SetExtendedVersionNumbers()
        {
            //split out versions into array each of 2 chars
            String[] sInstallVersion = Installer.InstallVersion.Split(new Char[] { '.' });
            String[] sInstalledVersion = Installer.InstalledVersion.Split(new Char[] { '.' });
            // An empty stored version splits into one empty part, which Convert.ToInt32 would
            // reject, so it is treated as 0.0.0.
            if (Installer.InstalledVersion == "")
            {
                sInstalledVersion = new String[] { "0", "0", "0" };
            }

            //convert it to a proper extended version number for comparison
            Installer.ExtendedInstallerVersion = Convert.ToInt32(ExtendVersion(sInstallVersion));
            Installer.ExtendedInstalledVersion = Convert.ToInt32(ExtendVersion(sInstalledVersion));

            Installer.WriteEventLogNoError(String.Format("Installer version: {0}  Installed Version:{1}", ExtendVersion(sInstallVersion), ExtendVersion(sInstalledVersion)));
        }
        
        /// <summary>
        /// Concatenates each part as at least two digits: {"10","0","12"} gives "100012". A part of
        /// 100 or more adds a third digit, and a non-numeric part throws FormatException.
        /// </summary>
        internal static String ExtendVersion(String[] Version)
        {
            StringBuilder ex_version = new StringBuilder();
            for (Int32 i = 0; i < Version.Length; i++)
            {
                ex_version.Append((Convert.ToInt32(Version[i]).ToString("00")));
            }
            return ex_version.ToString();
        }

        /// <summary>
        /// Creates the key when absent; writing under LocalMachine needs administrative rights.
        /// </summary>
        internal static void UpdateTermsRead()
        {
            //registry to say we have seen and accepted the terms and conditions
            RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Trinity\\Myridas", true);

            if (rk == null)
            {
                rk = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Trinity\\Myridas");
            }

            //set this to true, so user never has to view them again
            rk.SetValue("Terms", true);
            rk.Close();
        }

        /// <summary>
        /// True when any module that was on at load time is now set off; needs
        /// SetModulesCurrentState to have filled both flags.
        /// </summary>
        internal static Boolean AnyModulesBeenSwitchedOff()
        {
            //true if any module that was on has been switched off
            for (Int32 i = 0; i < MyridasModules.Length; i++)
            {
                if (!MyridasModules[i].FinallyOn && MyridasModules[i].InitiallyOn)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decides whether dictionary files must be copied again by comparing the registry record
        /// written by SetRegistryDictionaryInfo with the .cnk file in the install structure. Any
        /// difference in size, timestamp text or target folder returns true; an absent file returns
        /// false. A missing registry key makes each read fail inside its own try, leaving size 0,
        /// the minimum date and an empty path, so an existing non-empty file then counts as
        /// changed.
        /// </summary>
        internal static Boolean DicChangeOrInstallLocChange()
        {
            //read registry details
            RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Trinity\\Myridas", true);

            //if a single registry value isn't filled in then return the CNK details are changed
            Int64 size = 0;
            try
            {
                size = Convert.ToInt32(rk.GetValue("MyridasCNKSize", 0));
            }
            catch (Exception)
            {
            }

            DateTime dtime = DateTime.MinValue;
            try
            {
                dtime = Convert.ToDateTime(rk.GetValue("MyridasCNKDate", DateTime.MinValue));
            }
            catch (Exception)
            {
            }

            String AppPath = "";
            try
            {
                AppPath = rk.GetValue("AppPath", "").ToString();
            }
            catch (Exception)
            {
            }
            // Closed only after all three reads; when the key was never opened, the reads failed
            // and the defaults stand.
            if (rk != null) rk.Close();

            //now compare the registry to the CNK on this machine
            FileInfo fi = new FileInfo(String.Format("{0}{1}", InstallStructurePath, ("\\Modules\\Copy to eEntrprs\\Myridas.cnk")));
            if (fi.Exists)
            {
                if (size != fi.Length)
                {
                    return true;
                }
                // Dates are compared as text, matching how SetValue stored the DateTime, so
                // sub-second differences are ignored.
                if (dtime.ToString() != fi.LastWriteTime.ToString())
                {
                    return true;
                }
                if (AppPath != Installer.DynamicsInstallationDirectory)
                {
                    return true;
                }
                return false;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Prefers the AppPath saved by this installer, then falls back to AppPath under the host
        /// application's setup key; a missing key, missing value or any exception yields an empty
        /// string.
        /// </summary>
        internal static String GetInstallPath()
        {
            RegistryKey rk = null;
            try
            {
                //read registry to see if a dictionary path has been previously specified
                rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Trinity\\Myridas");
                if (rk == null  || rk.GetValue("AppPath") == null)
                {
                    // Closed here because rk is about to be reassigned; the finally block only
                    // closes the second key.
                    if (rk != null) rk.Close();
                    //try the Dynamics Registry key
                    rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Business Solutions\\Great Plains\\DEFAULT\\SETUP");
                    if (rk == null)
                    {
                        return "";
                    }
                    else
                    {
                        return rk.GetValue("AppPath").ToString();
                    }
                }
                else
                {
                    return rk.GetValue("AppPath").ToString();
                }
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (rk != null) rk.Close();
            }

        }
        
        /// <summary>
        /// Records exactly the values DicChangeOrInstallLocChange compares against, so the next run
        /// sees no change. Any failure, such as lacking rights to write LocalMachine, is ignored.
        /// </summary>
        internal static void SetRegistryDictionaryInfo(Int64 Size, DateTime Date)
        {
            try
            {
                //registry key of MyridasCNKSize for later comparison in installer
                RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Trinity\\Myridas", true);

                if (rk == null)
                {
                    rk = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Trinity\\Myridas");
                }

                rk.SetValue("AppPath", Installer.DynamicsInstallationDirectory);
                rk.SetValue("MyridasCNKDate", Date);
                rk.SetValue("MyridasCNKSize", Size);
                rk.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the names of ODBC data sources whose driver text contains "SQL"
        /// (case-sensitive), or null when the key is missing, empty or has no match; only the
        /// no-match case is logged as an error.
        /// </summary>
        internal static String[] GetSQLODBCDrivers()
        {
            //search odbc.ini using regkey and search for all sql drivers

            RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\ODBC\\ODBC.INI\\ODBC Data Sources");
            if (rk == null) // key not found
            {
                return null;
            }

            if (rk.ValueCount == 0) //empty key
            {
                rk.Close();
                return null;
            }

            //create strings to look in
            String[] strKeys = rk.GetValueNames();
            ArrayList al = new ArrayList();
            for (Int32 i = 0; i < rk.ValueCount; i++)
            {
                try
                {
                    //if it contains SQL - its probably a driver - could be anything
                    if (rk.GetValue(strKeys[i]).ToString().Contains("SQL"))
                    {
                        al.Add(strKeys[i]);
                    }
                }
                catch (Exception)
                {
                }
            }
            rk.Close();

            //no sql drivers found
            if (al.Count == 0)
            {
                WriteEventLogError("Problem: No SQL ODBC Drivers could be located in the Registry");
                return null;
            }
            
            //return the SQL odbc drivers
            return (String[])al.ToArray(typeof(String));
        }

        /// <summary>
        /// Loads the installed state of every module for one company and makes that company the
        /// target. No rows means a new install to that company: all flags are cleared and
        /// NewInstallToSelectedCompany is set. Otherwise each row is matched to a module, setting
        /// both on-flags from Installed and EverInstalled from Previously_Installed; modules
        /// without a row keep their previous flags. Needs SetModules to have run.
        /// </summary>
        internal static void SetModulesCurrentState(String Company)
        {
            Installer.InstallToCompany = Company;

            //reset new install to selected company for this module
            Installer.NewInstallToSelectedCompany = false;

            //check all modules in dynamics side
            DataTable dt = DataAccess.GetModulesInstalled(Company);

            //set all module variables to true for this module
            if (dt == null || dt.Rows.Count == 0)//new install
            {
                Installer.NewInstallToSelectedCompany = true;
                Installer.WriteEventLogNoError(String.Format("New install to company {0} detected", Company));
                for (Int32 i = 0; i < MyridasModules.Length; i++)
                {
                    MyridasModules[i].InitiallyOn = false;
                    MyridasModules[i].FinallyOn = false;
                    MyridasModules[i].EverInstalled = false;
                }
                return;
            }
            else //existing install
            {
                Installer.WriteEventLogNoError(String.Format("Existing installation to company {0} detected", Company)); 
                for (Int32 i = 0; i < dt.Rows.Count; i++)
                {
                    for (Int32 j = 0; j < MyridasModules.Length; j++)
                    {
                        //if dynamics module matches installed module then get values
                        if (dt.Rows[i]["Module"].ToString().Trim() == MyridasModules[j].ModuleID.ToString().Trim())
                        {
                            MyridasModules[j].InitiallyOn = Convert.ToBoolean(dt.Rows[i]["Installed"]);
                            MyridasModules[j].FinallyOn = Convert.ToBoolean(dt.Rows[i]["Installed"]);

                            MyridasModules[j].EverInstalled = Convert.ToBoolean(dt.Rows[i]["Previously_Installed"]);

                            //if company table has an entry but registration key 
                            //says module not licenced then switch off module
                            if ((MyridasModules[j].Registered == false) && (MyridasModules[j].InitiallyOn == true) && (Company != "TWO"))
                            {
                                Installer.WriteEventLogNoError(String.Format("Encountered module {0} that was installed but no longer registered - switching off in UI", MyridasModules[j].ModuleName));
                                MyridasModules[j].FinallyOn = false;
                            }
                        }
                    }
                }
            }
            if (dt != null)
            {
                dt.Dispose();
                dt = null;
            }

        }

        /// <summary>
        /// Returns the module's target state, or false for an unknown ID.
        /// </summary>
        internal static Boolean IsModuleOn(Int32 ModuleID)
        {
            for (Int32 i = 0; i < MyridasModules.Length; i++)
            {
                if (MyridasModules[i].ModuleID == ModuleID)
                {
                    return MyridasModules[i].FinallyOn;
                }
            }
            return false;
        }
        
        internal static Boolean HasModuleEverBeenOn(Int32 ModuleID)
        {

            for (Int32 i = 0; i < MyridasModules.Length; i++)
            {
                if (MyridasModules[i].ModuleID == ModuleID)
                {
                    return MyridasModules[i].EverInstalled;
                }
            }
            return false;
        }

        /// <summary>
        /// Collects the modules ModuleID needs, recursing into each dependency so indirect ones are
        /// included. IgnoreCheckedModules carries IDs across the recursion and stops re-expanding a
        /// module already seen, which also ends cycles. Example: if 11 needs 6 and 6 needs 1,
        /// asking for 11 gives {6, 1}. The result may repeat IDs and is null when nothing is
        /// needed, so callers must check for null.
        /// </summary>
        internal static Int32[] CheckDependancies(Int32 ModuleID, ArrayList IgnoreCheckedModules)
        {
            ArrayList al = new ArrayList();
            for (Int32 i = 0; i < MyridasModules.Length; i++)
            {
                if (ModuleID == MyridasModules[i].ModuleID)
                {
                    if (MyridasModules[i].Dependancies != null)
                    {
                        for (Int32 j = 0; j < MyridasModules[i].Dependancies.Length; j++)
                        {
                            if (IgnoreCheckedModules == null)
                            {
                                IgnoreCheckedModules = new ArrayList();
                            }
                            try
                            {
                                al.Add(MyridasModules[i].Dependancies[j]);
                                Boolean analyse = true;
                                for (Int32 a = 0; a < IgnoreCheckedModules.Count; a++)
                                {
                                    if ((Int32)IgnoreCheckedModules[a] == MyridasModules[i].Dependancies[j])
                                    {
                                        analyse = false;
                                        break;
                                    }
                                }

                                IgnoreCheckedModules.Add(ModuleID);

                                if (analyse)
                                {
                                    // A module with no dependencies returns null, which makes
                                    // AddRange throw; the catch discards it, keeping the direct
                                    // dependency added above.
                                    al.AddRange(CheckDependancies(MyridasModules[i].Dependancies[j], IgnoreCheckedModules));
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            if (al.Count > 0)
            {
                return (Int32[])al.ToArray(typeof(Int32));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Reverse of CheckDependancies: collects every module that lists ModuleID as a dependency,
        /// then recurses on each of those to find modules depending on them. IgnoreCheckedModules
        /// records modules already visited so the walk ends. Example: if 6 lists 1, asking for 1
        /// returns 6 plus whatever depends on 6. Unlike CheckDependancies it returns an empty
        /// array, never null, when nothing depends on ModuleID.
        /// </summary>
        internal static Int32[] DependantOn(Int32 ModuleID, ArrayList IgnoreCheckedModules)
        {
            ArrayList al = new ArrayList();
            //loop thru each DynamicsModule thats currently ticked on
            for (Int32 i = 0; i < MyridasModules.Length; i++)
            {
                //empty dependancy means it is dependant upon nothing
                if (MyridasModules[i].Dependancies != null)
                {
                    //loop thru each dependancy of each ticked module
                    for (Int32 j = 0; j < MyridasModules[i].Dependancies.Length; j++)
                    {
                        if (IgnoreCheckedModules == null)
                        {
                            IgnoreCheckedModules = new ArrayList();
                        }
                        //if a module say 6 is dependant on 1 - and user tries to switch off 1 - this test will say we can't change 1 whil 6 is on
                        if (MyridasModules[i].Dependancies[j] == ModuleID)
                        {
                            //we want 6 added to our arraylist
                            al.Add(MyridasModules[i].ModuleID);
                            Boolean analyse = true;
                            for (Int32 a = 0; a < IgnoreCheckedModules.Count; a++)
                            {
                                if ((Int32)IgnoreCheckedModules[a] == MyridasModules[i].Dependancies[j])
                                {
                                    analyse = false;
                                    break;
                                }
                            }

                            IgnoreCheckedModules.Add(MyridasModules[i].ModuleID);
                            try
                            {
                                if (analyse)
                                {
                                    al.AddRange(DependantOn(MyridasModules[i].ModuleID, IgnoreCheckedModules));
                                }
                            }
                            catch (Exception)
                            {
                            }

                        }
                    }
                }
            }
            if (al == null)
            {
                return null;
            }
            else
            {
                return (Int32[])al.ToArray(typeof(Int32));
            }
        }

        /// <summary>
        /// ID 0 names the shared base module "System"; an unknown ID returns "NOT FOUND" rather
        /// than null.
        /// </summary>
        internal static String GetModuleName(Int32 ModuleID)
        {
            if (ModuleID == 0)
            {
                return "System";
            }
            for (Int32 i = 0; i < MyridasModules.Length; i++)
            {
                if (ModuleID == MyridasModules[i].ModuleID)
                {
                    return MyridasModules[i].ModuleName;
                }
            }
            return "NOT FOUND";
        }

        /// <summary>
        /// Records a chosen target state for one module; an unknown ID is ignored.
        /// </summary>
        internal static void SetFinalState(Int32 ModuleID, Boolean Checked)
        {
            for (Int32 i = 0; i < MyridasModules.Length; i++)
            {
                if (ModuleID == MyridasModules[i].ModuleID)
                {
                    MyridasModules[i].FinallyOn = Checked;
                    return;
                }
            }
        }


        internal static Boolean HasSomethingChangedThatNeedsUpdating()
        {
            //Checks whether modules installed and original are the same - return true if theyre not

            for (Int32 i = 0; i < MyridasModules.Length; i++)
            {
                if (MyridasModules[i].InitiallyOn != MyridasModules[i].FinallyOn)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Upgrades every listed company, then DYNAMICS, through each version folder in the order
        /// given, so UpdatesToPerform must already be in ascending order, as SortUpgradeVersions
        /// returns it. For a major upgrade the drop script is read up front and, if missing,
        /// nothing runs; after the last version it runs against each company and DYNAMICS, and
        /// module objects are then rebuilt per company. CompleteInstall finishes for all listed
        /// companies.
        /// </summary>
        internal static void Update(Boolean MajUpgrade, String[] CompaniesWithMyridas, String[] UpdatesToPerform)
        {
            Installer.ErrorEncountered = false;
            String MajOneText = "";
            if (MajUpgrade)
            {
                FileInfo fi = new FileInfo(String.Format("{0}\\Modules\\MajUpgrd.sql", InstallStructurePath));
                if (!fi.Exists)
                {
                    Installer.WriteEventLogError("Unable to locate the MajUpgrd.sql file");
                    return;
                }
                else
                {
                    StreamReader sr = new StreamReader(fi.OpenRead());
                    MajOneText = sr.ReadToEnd();
                    sr.Close();
                }
            }

            //loop thru each version
            for (Int32 i = 0; i < UpdatesToPerform.Length; i++)
            {
                //find directory that starts with version number i.e.504006 and set the installation directory
                DirectoryInfo di = new DirectoryInfo(string.Format("{0}\\Modules\\Upgrade\\{1}", InstallStructurePath, UpdatesToPerform[i]));
                // Each subfolder is a module folder named like "M05"; a missing version folder
                // throws DirectoryNotFoundException to the caller.
                DirectoryInfo[] diModules = di.GetDirectories();

                //loop thru each company
                for (Int32 j = 0; j < CompaniesWithMyridas.Length; j++)
                {
                    //get all tables,procs,zdps,triggers for dynamics
                    Installer.SetModulesCurrentState(CompaniesWithMyridas[j]);

                    // SetModulesCurrentState must come first, since UpdateCompany reads each
                    // module's EverInstalled flag for this company.
                    UpdateCompany(CompaniesWithMyridas[j], diModules, UpdatesToPerform[i], MajUpgrade);
                    //if last version then do majorupgrade drop sql procedures thing
                    if (i == UpdatesToPerform.Length - 1)
                    {
                        // The drop script runs once per company, only after the last version's
                        // changes are applied.
                        if (MajUpgrade)
                        {
                            Installer.OnSubModuleStart("All", CompaniesWithMyridas[j]);
                            Installer.OnCurrentActionChange("Deleting ZDP's Triggers and Stored Procedures");

                            Installer.WriteEventLogNoError(String.Format("Deleting ZDPS, Triggers and Procs for company {0}", CompaniesWithMyridas[j]));

                            DataAccess.WriteSQL(MajOneText, CompaniesWithMyridas[j]);
                            
                            Installer.OnSubModuleEnd(1);
                            Installer.OnModuleEnd(null, null);

                        }
                    }
                }

                //loop once more to handle Dynamics
                UpdateCompany("DYNAMICS", diModules, UpdatesToPerform[i], MajUpgrade);

                //if last version then do majorupgrade drop sql procedures thing for Dynamics as well
                if (i == UpdatesToPerform.Length - 1)
                {
                    // The DYNAMICS update just above uses the module flags of whichever company
                    // SetModulesCurrentState loaded last; its drop likewise follows only the last
                    // version.
                    if (MajUpgrade)
                    {
                        Installer.OnSubModuleStart("All", "Dynamics");
                        Installer.OnCurrentActionChange("Deleting ZDP's Triggers and Stored Procedures");

                        Installer.WriteEventLogNoError("Deleting ZDPS, Triggers and Procs for DYNAMICS");

                        DataAccess.WriteSQL(MajOneText, "DYNAMICS");

                        Installer.OnSubModuleEnd(1);
                        Installer.OnModuleEnd(null, null);

                    }
                }

            } //end of loop thru each update

            //MajUpgrade including delete zdps - lets recreate Processes for updates
            if (MajUpgrade)
            {
                // Listeners get one signal before the rebuild; InstallModule in major-upgrade mode
                // then recreates procedures, triggers and ZDPs.
                Installer.OnRecreateProcessForUpdate(null, null);
                for (Int32 i = 0; i < CompaniesWithMyridas.Length; i++)
                {
                    //get all tables,procs,zdps,triggers for dynamics
                    Installer.SetModulesCurrentState(CompaniesWithMyridas[i]);

                    //recreate module 00 for this company
                    Installer.InstallModule("00", MajUpgrade);

                    //recreate module x for this company
                    for (Int32 j = 0; j < Installer.MyridasModules.Length; j++)
                    {
                        // Modules never installed in this company are skipped but still report
                        // progress, so the listener's totals match the installed path.
                        if (Installer.HasModuleEverBeenOn(Installer.MyridasModules[j].ModuleID))
                        {
                            Installer.InstallModule(Installer.MyridasModules[j].ModuleID.ToString("00"), MajUpgrade);
                        }
                        else
                        {
                            Installer.OnSubModuleEnd(8);
                            Installer.OnModuleEnd(null,null);
                        }
                    }

                }
            }

            Installer.CompleteInstall(CompaniesWithMyridas);
        }

        /// <summary>
        /// Applies one version folder to one company. Outside a major upgrade, module 00 and any
        /// module this company ever had get tables, procedures, triggers and ZDPs from the folder;
        /// other modules report four steps at once. In a major upgrade only tables are applied,
        /// since Update drops and rebuilds the other objects afterwards, and three steps are
        /// reported up front.
        /// </summary>
        private static void UpdateCompany(String Company, DirectoryInfo[] modules, String Version, Boolean MajorUpgrade)
        {
            Installer.InstallToCompany = Company;

            Installer.WriteEventLogNoError(String.Format("Performing update to company {0} Version:{1}", Company, Version));

            for (Int32 i = 0; i < modules.Length; i++)
            {
                if (!MajorUpgrade)
                {
                    // Folder names lose their "M" to give the ID, e.g. "M05" to 5; a name that is
                    // not M plus digits throws FormatException.
                    if (modules[i].Name == "M00" || (modules[i].Name != "M00" && HasModuleEverBeenOn(Convert.ToUInt16(modules[i].Name.Replace("M", "")))))
                    {
                        InstallEntity(modules[i].Name.Replace("M", ""), Company, InstallType.Tables, Version);
                        InstallEntity(modules[i].Name.Replace("M", ""), Company, InstallType.Procs, Version);
                        InstallEntity(modules[i].Name.Replace("M", ""), Company, InstallType.Triggers, Version);
                        InstallEntity(modules[i].Name.Replace("M", ""), Company, InstallType.Zdps, Version);

                        Installer.OnModuleEnd(null, null);
                    }
                    else
                    {
                        Installer.OnSubModuleEnd(4);
                        Installer.OnModuleEnd(null, null);
                    }
                }
                else
                {
                    Installer.OnSubModuleEnd(3);
                    if (modules[i].Name == "M00" || (modules[i].Name != "M00" && HasModuleEverBeenOn(Convert.ToUInt16(modules[i].Name.Replace("M", "")))))
                    {
                        InstallEntity(modules[i].Name.Replace("M", ""), Company, InstallType.Tables, Version);
                    }
                    Installer.OnModuleEnd(null, null);
                }
            }
        }

        /// <summary>
        /// Applies the chosen module states to InstallToCompany, so SetModulesCurrentState must
        /// have run for it. A brand-new installation first loads SQL messages into MASTER and
        /// installs module 00 in DYNAMICS and the company; a new company on an existing
        /// installation gets module 00 in the company only. Then each module switched on that was
        /// never installed is installed; switched-off or unchanged modules only raise progress
        /// events.
        /// </summary>
        internal static void Install()
        {
            Installer.ErrorEncountered = false;
            Installer.OnSubModuleStart("SQL Messages", "DYNAMICS");
            //if new Install then do special install
            if (NewInstall)
            {
                InstallSQLMessages();
                InstallModule("00", false);
                // Cleared once module 00 is in place, so later calls in this run treat the
                // installation as existing.
                NewInstall = false;
                DataAccess.NewInstall = false; //just keeps everything in step
                NewInstallToSelectedCompany = false;
            }
            else
            {
                //if modules are the same for new company to the old - then we just need to 
                //install module 00 for the new company

                if (NewInstallToSelectedCompany)
                {
                    Installer.WriteEventLogNoError("Installing Module 00 To Company only - already installed Dynamics");

                    // Mirrors the new-install path's events: one step and a module end for the
                    // skipped messages, five steps for the skipped DYNAMICS entities, then the
                    // company install and a module end in place of InstallModule's.
                    Installer.OnSubModuleEnd(1);
                    Installer.OnModuleEnd(null, null);

                    Installer.OnSubModuleEnd(5);

                    InstallCompany("00", false);

                    NewInstallToSelectedCompany = false;

                    Installer.OnModuleEnd(null, null);

                }
                else
                {
                    Installer.WriteEventLogNoError("No messages written and no dynamics install - Existing install");

                    //do NO MESSAGES
                    Installer.OnSubModuleEnd(1);
                    Installer.OnModuleEnd(null, null);
                    // Ten steps cover the skipped DYNAMICS and company entities of module 00, five
                    // each.
                    Installer.OnSubModuleEnd(10);
                    Installer.OnModuleEnd(null, null);
                }
            }

            //loop thru modules
            for (Int32 i = 0; i < MyridasModules.Length; i++)
            {
                if (MyridasModules[i].InitiallyOn != MyridasModules[i].FinallyOn)
                {
                    if (MyridasModules[i].FinallyOn)
                    {
                        // Re-enabling a module that was installed before raises only a progress
                        // event; no scripts run.
                        if (!MyridasModules[i].EverInstalled)
                        {
                            InstallModule(MyridasModules[i].ModuleID.ToString("00"), false);
                        }
                        else
                        {
                            Installer.OnModuleEnd(null, null);
                        }
                    }
                    else
                    {
                        // Switching a module off runs no scripts here either.
                        Installer.OnModuleEnd(null, null);
                    }
                }
                else
                {
                    //Nothing has changed for this module
                    Installer.OnModuleEnd(null,null);
                }
            }

            // Null makes CompleteInstall bind and grant for InstallToCompany alone.
            CompleteInstall(null);

            Installer.OnCurrentActionChange("Updating Installation tables");
            // Runs last, so errors that were only logged earlier do not prevent the install tables
            // from being written.
            DataAccess.UpdateInstallTables(Installer.InstallToCompany, Installer.MyridasModules);
        }
        
        /// <summary>
        /// Runs the major-upgrade drop script against the selected company and then DYNAMICS; a
        /// missing script does nothing, and any failure is logged rather than thrown.
        /// </summary>
        internal static void DropAllProcedures()
        {
            //this removes the ProcedureLans from Dynamics and Selected Company
            FileInfo fi = new FileInfo(String.Format("{0}\\Modules\\MajUpgrd.sql", InstallStructurePath));
            if (fi.Exists)
            {
                try
                {
                    StreamReader sr = new StreamReader(fi.OpenRead());
                    String MajOneText = sr.ReadToEnd();
                    sr.Close();

                    //drop stored procedures for company db
                    Installer.OnSubModuleStart("Drop Procedures", Installer.InstallToCompany);
                    DataAccess.WriteSQL(MajOneText, Installer.InstallToCompany);

                    Installer.OnSubModuleEnd(1);

                    Installer.OnSubModuleStart("Drop Procedures", "DYNAMICS");
                    DataAccess.WriteSQL(MajOneText, "DYNAMICS");

                    Installer.OnSubModuleEnd(1);
                }
                catch (Exception ex)
                {
                    Installer.WriteEventLogError(String.Format("An error occurred dropping procedures Company:{0} - Exception: {1} Stack:{2}", InstallToCompany, ex.Message, ex.StackTrace));
                }
            }
        }

        /// <summary>
        /// Turns on alternates for modules switched on in this session when JustSwitchedOn is true,
        /// otherwise for every module that ends on.
        /// </summary>
        [Obsolete]
        internal static void TurnOnAllAlternatesForSelectedCompany(Boolean JustSwitchedOn)
        {
            for (Int32 i = 0; i < Installer.MyridasModules.Length; i++)
            {
                if (JustSwitchedOn)
                {
                    if (!Installer.MyridasModules[i].InitiallyOn && Installer.MyridasModules[i].FinallyOn)
                    {
                        Installer.TurnOnAlternate(Installer.MyridasModules[i].ModuleID);
                    }
                }
                else
                {
                    if (Installer.MyridasModules[i].FinallyOn)
                    {
                        Installer.TurnOnAlternate(Installer.MyridasModules[i].ModuleID);
                    }
                }
            }
        }

        /// <summary>
        /// Reads one form number per line from the module's AlternateForms.txt and passes it with a
        /// type code to DataAccess.TurnOnAlternates for InstallToCompany. A line starting with R
        /// drops the R and uses code 23; any other line is taken whole with code 2. Blank lines are
        /// skipped, and the first non-numeric line ends the file through the outer catch, which
        /// logs it.
        /// </summary>
        [Obsolete]
        private static void TurnOnAlternate(Int32 ModuleID)
        {
            FileInfo fi = new FileInfo(String.Format("{0}{1}", Installer.InstallStructurePath, "\\Modules\\M" + ModuleID.ToString("00") + "\\Dynamics\\AlternateForms\\AlternateForms.txt"));
            try
            {
                if (fi.Exists)
                {
                    Installer.WriteEventLogNoError(String.Format("Turning on alternates for module {0} in Company {1}", ModuleID.ToString(), Installer.InstallToCompany));
                    StreamReader sr = new StreamReader(fi.OpenRead());
                    String Line;
                    while ((Line = sr.ReadLine()) != null)
                    {
                        if (Line.Length > 0)
                        {
                            Int32 intATB, intFormID;
                            if (Line.Substring(0, 1) == "R")
                            {
                                intFormID = Convert.ToInt32(Line.Substring(1, Line.Length - 1));
                                intATB = 23; 
                            }
                            else
                            {
                                //always a window
                                intATB = 2;
                                intFormID = Convert.ToInt32(Line);
                            }
                            //execute runtime_alternate
                            DataAccess.TurnOnAlternates( intATB, intFormID, Installer.InstallToCompany);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Installer.WriteEventLogError(String.Format("An error occurred installing alternates - Exception: {0} Stack:{1}", ex.Message, ex.StackTrace));
            }
        }

        /// <summary>
        /// Recreates procedures, triggers and ZDPs for module 00 and every module this company ever
        /// had, in DYNAMICS and InstallToCompany; it relies on SetModulesCurrentState having loaded
        /// that company.
        /// </summary>
        internal static void CreateZDPsTriggerProcs()
        {
            //called from uninstaller
            Installer.InstallModule("00", true);
            for (Int32 i = 0; i < Installer.MyridasModules.Length; i++)
            {
                if (Installer.MyridasModules[i].EverInstalled)
                {
                    Installer.InstallModule(Installer.MyridasModules[i].ModuleID.ToString("00"), true);
                }
            }
        }


        /// <summary>
        /// Returns false after logging when the removal throws, true otherwise.
        /// </summary>
        [Obsolete]
        internal static Boolean RemoveAlternatesFromSelectedCompany()
        {
            try
            {
                WriteEventLogNoError(String.Format("Removing alternates from company {0}", InstallToCompany));

                DataAccess.RemoveAlternatesFromSelectedCompany(InstallToCompany);
            }
            catch (Exception ex)
            {
                Installer.WriteEventLogError(String.Format("An error occurred while removing all alternates from company {0} Exception:{1} stack:{2}", Installer.InstallToCompany, ex.Message, ex.StackTrace));
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Runs Uninstall.sql against InstallToCompany and removes its install record. A missing
        /// script returns true without doing anything; failures are logged and return false.
        /// </summary>
        internal static Boolean RemoveCompany()
        {
            FileInfo fi = new FileInfo(String.Format("{0}\\Modules\\Uninstall.sql", InstallStructurePath));
            if (fi.Exists)
            {
                
                try
                {
                    StreamReader sr = new StreamReader(fi.OpenRead());
                    String UninstallText = sr.ReadToEnd();
                    sr.Close();

                    DataAccess.WriteSQL(UninstallText, Installer.InstallToCompany);
                    DataAccess.RemoveInstallRecord(Installer.InstallToCompany);

                    //if number of installations = 0 then uninstall stuff from dynamics as well
                    if (DataAccess.NumberOfInstallations() == 0)
                    {
                        // Runs only when DataAccess.NumberOfInstallations reports no installation
                        // left.
                        DataAccess.WriteSQL(UninstallText, "DYNAMICS");
                    }
                }
                catch (Exception ex)
                {
                    Installer.WriteEventLogError(String.Format("Error encountered Removing Company: {0} Exception: {1} Stack: {2}", Installer.InstallToCompany, ex.Message, ex.StackTrace));
                    return false;
                }
            }
            return true;
        }
        

        

        /// <summary>
        /// Finishing steps shared by Install and Update: recopies dictionary files when needed,
        /// binds defaults and grants permissions in DYNAMICS and each affected company, then
        /// records the registration keys with the installer version. UpdatedCompanies null means
        /// InstallToCompany only.
        /// </summary>
        private static void CompleteInstall(String[] UpdatedCompanies)
        {
            //this does the install completion processing

            Installer.OnSubModuleStart("System Procedures", "Dynamics and Company");
            //check to copy dictionary file if needed
            if (DicChangeOrInstallLocChange())
            {
                Installer.WriteEventLogNoError("Dictionary changes or location found when comparing registry - copying to install directory");

                DirectoryInfo di = new DirectoryInfo(String.Format("{0}{1}", InstallStructurePath, ("\\Modules\\Copy to eEntrprs")));
                if (di.Exists)
                {
                    FileInfo[] fis = di.GetFiles();
                    for (Int32 i = 0; i < fis.Length; i++)
                    {
                        // Source-control .scc files and hidden files are never copied.
                        if ((fis[i].Extension != ".scc") && ((fis[i].Attributes & FileAttributes.Hidden) == 0))
                        {
                            //this code fixes the IOException - file is read only

                            //clears the ReadOnly attribute first
                            FileAttributes attributes;
                            
                            try
                            {
                                // Replacing doubled backslashes keeps the path valid when
                                // DynamicsInstallationDirectory already ends in one; a target that
                                // does not exist yet throws here and is only logged as
                                // information.
                                attributes = File.GetAttributes(String.Format("{0}\\{1}", DynamicsInstallationDirectory, fis[i].Name).Replace("\\\\", "\\"));
                                if ((attributes & FileAttributes.ReadOnly) != 0)
                                {
                                    // Clearing ReadOnly lets CopyTo overwrite the file below.
                                    attributes = attributes & ~FileAttributes.ReadOnly;
                                    File.SetAttributes(String.Format("{0}\\{1}", DynamicsInstallationDirectory, fis[i].Name).Replace("\\\\", "\\"), attributes);
                                }
                            }
                            catch (Exception ex)
                            {
                                Installer.WriteEventLogNoError(String.Format("Error setting attributes: {0} ", ex.Message));
                            }

                            // Overwrites any existing copy; a failure here is not caught and ends
                            // CompleteInstall.
                            fis[i].CopyTo(String.Format("{0}\\{1}", DynamicsInstallationDirectory, fis[i].Name).Replace("\\\\", "\\"), true);
                            if (fis[i].Name.ToUpper() == "MYRIDAS.CNK")
                            {
                                // Records the source file's size and time so
                                // DicChangeOrInstallLocChange returns false next run unless
                                // something changes.
                                SetRegistryDictionaryInfo(fis[i].Length, fis[i].LastWriteTime);
                            }
                        }
                    }
                }
            }

            //bind defaults and replace permissions for obdavio tables and procedures

            //bind defaults and replace permissions for Dynamics company only object
            Installer.OnCurrentActionChange("Binding defaults and Granting permissions to Dynamics tables");
            Installer.WriteEventLogNoError("Bind Defaults and Granting permissions to Dynamics tables");
            // DYNAMICS is always bound first, whichever companies follow.
            DataAccess.BindAndGrant("DYNAMICS");

            if (UpdatedCompanies == null)
            {
                Installer.WriteEventLogNoError(String.Format("Bind Defaults and Granting permissions to {0} tables", Installer.InstallToCompany));
                Installer.OnCurrentActionChange(String.Format("Binding defaults and Granting permissions to {0} tables", Installer.InstallToCompany));
                DataAccess.BindAndGrant(Installer.InstallToCompany);
            }
            else
            {
                for (Int32 j = 0; j < UpdatedCompanies.Length; j++)
                {
                    Installer.WriteEventLogNoError(String.Format("Bind Defaults and Granting permissions to {0} tables", UpdatedCompanies[j]));
                    Installer.OnCurrentActionChange(String.Format("Binding defaults and Granting permissions to {0} tables", UpdatedCompanies[j]));
                    DataAccess.BindAndGrant(UpdatedCompanies[j]);
                }

            }
            


            //set the installed version
            String[] InstallVersion = Installer.InstallVersion.Split(new Char[] { '.' });

            //register this new install in dynamics.sy... - only do this for a proper install
            if (!Installer.InternalInstallation)
            {
                try
                {
                    Installer.OnCurrentActionChange("Updating Registration details");
                    // InstallVersion must have three numeric parts that fit in Int16, otherwise
                    // the conversion throws and the failure is logged as an error.
                    DataAccess.UpdateRegistrationKeys(Installer.RegistrationCompanyName, Installer.RegistrationNumberOfUsers, Installer.EncryptedRegistrationKeys[0], Installer.EncryptedRegistrationKeys[1], Installer.EncryptedRegistrationKeys[2], Installer.EncryptedRegistrationKeys[3], Installer.EncryptedRegistrationKeys[4], Convert.ToInt16(InstallVersion[0]), Convert.ToInt16(InstallVersion[1]), Convert.ToInt16(InstallVersion[2]));
                }
                catch (Exception ex)
                {
                    Installer.WriteEventLogError(String.Format("Error encountered updating registration key entries and installed build: {0}", ex.Message));
                }
            }

            Installer.OnCurrentActionChange("Install Complete");
            Installer.OnSubModuleEnd(1);
            Installer.OnModuleEnd(null, null);
        }

        /// <summary>
        /// Reading the script happens outside the try, so a missing file throws to the caller; a
        /// failure running it in MASTER is silently ignored. Progress is reported either way.
        /// </summary>
        private static void InstallSQLMessages()
        {
            //install messages
            StreamReader sr = new StreamReader(String.Format("{0}{1}", Installer.InstallStructurePath, "\\Modules\\MSTR\\Add Messages.sql"));
            String MessageText = sr.ReadToEnd();
            sr.Close();

            try
            {
                DataAccess.WriteSQL(MessageText, "MASTER");
            }
            catch (Exception)
            {
            }
            finally
            {
                Installer.OnSubModuleEnd(1);
                Installer.OnModuleEnd(null, null);
            }
        }

        /// <summary>
        /// DYNAMICS objects go in before the company's; the finally guarantees one module-end event
        /// even if either step throws.
        /// </summary>
        private static void InstallModule(String ModuleID, Boolean MajUpgrade)
        {
            //install modules
            try
            {
                InstallDynamics(ModuleID, MajUpgrade);
                //install module
                InstallCompany(ModuleID, MajUpgrade);
            }
            finally
            {
                Installer.OnModuleEnd(null,null);
            }
        }
        

        /// <summary>
        /// Outside a major upgrade, DYNAMICS gets all five entity types for module 00 on a new
        /// installation, or for another module no other company has yet; otherwise the step is
        /// skipped with five progress units. In a major upgrade only procedures, triggers and ZDPs
        /// are rebuilt.
        /// </summary>
        private static void InstallDynamics(String ModuleID, Boolean MajUpgrade)
        {
            //if not a majupgrade - do a full install
            if (!MajUpgrade)
            {
                //if the module being installed will be M00 and its a new install or
                //if the module is not M00 then we need to check to see if any other companies have it installed
                if ((ModuleID == "00" && NewInstall == true) || (ModuleID != "00" && DataAccess.IsInstalledInOtherCompany(Convert.ToInt16(ModuleID.Replace("M", "")), InstallToCompany) == false))
                {
                    InstallEntity(ModuleID, "DYNAMICS", InstallType.Tables, null);
                    InstallEntity(ModuleID, "DYNAMICS", InstallType.Procs, null);
                    InstallEntity(ModuleID, "DYNAMICS", InstallType.Triggers, null);
                    InstallEntity(ModuleID, "DYNAMICS", InstallType.Zdps, null);
                    InstallEntity(ModuleID, "DYNAMICS", InstallType.Data, null);
                }
                else
                {
                    // Repeats the database lookup only to decide whether to log why the install
                    // was skipped.
                    if (ModuleID != "00" && DataAccess.IsInstalledInOtherCompany(Convert.ToInt16(ModuleID.Replace("M", "")), InstallToCompany))
                    {
                        Installer.WriteEventLogNoError(String.Format("Not performing install to DYNAMICS for M{0} - Already installed in another company", ModuleID));
                    }

                    Installer.OnSubModuleEnd(5);
                }
            }
            else
            {
                //if this is a maj upgrade then just install the objects for dynamics
                Installer.OnSubModuleEnd(1);
                InstallEntity(ModuleID, "DYNAMICS", InstallType.Procs, null);
                InstallEntity(ModuleID, "DYNAMICS", InstallType.Triggers, null);
                InstallEntity(ModuleID, "DYNAMICS", InstallType.Zdps, null);
            }
        }

        /// <summary>
        /// Outside a major upgrade, module 00 goes into the company only when
        /// NewInstallToSelectedCompany is set, while every other module always does; a skip reports
        /// five units. A major upgrade rebuilds only procedures, triggers and ZDPs.
        /// </summary>
        private static void InstallCompany(String ModuleID, Boolean MajUpgrade)
        {
            if (!MajUpgrade)
            {
                if ((ModuleID == "00" && NewInstallToSelectedCompany == true) || ModuleID != "00")
                {
                    InstallEntity(ModuleID, Installer.InstallToCompany, InstallType.Tables, null);
                    InstallEntity(ModuleID, Installer.InstallToCompany, InstallType.Procs, null);
                    InstallEntity(ModuleID, Installer.InstallToCompany, InstallType.Triggers, null);
                    InstallEntity(ModuleID, Installer.InstallToCompany, InstallType.Zdps, null);
                    InstallEntity(ModuleID, Installer.InstallToCompany, InstallType.Data, null);

                    Installer.OnCurrentActionChange("Updating Installation tables");
                }
                else
                {
                    Installer.OnSubModuleEnd(5);
                }
            }
            else
            {
                Installer.OnSubModuleEnd(1);
                InstallEntity(ModuleID, Installer.InstallToCompany, InstallType.Procs, null);
                InstallEntity(ModuleID, Installer.InstallToCompany, InstallType.Triggers, null);
                InstallEntity(ModuleID, Installer.InstallToCompany, InstallType.Zdps, null);
            }
        }

        /// <summary>
        /// Declaration order does not set execution order; callers pass the types explicitly,
        /// usually tables, procedures, triggers, ZDPs, then data.
        /// </summary>
        private enum InstallType
        {
            Tables, Procs, Zdps, Data, Triggers
        }

        /// <summary>
        /// Result of DecryptKeys: KeyN names the first key whose checksum failed, All a mismatch
        /// with the registration details.
        /// </summary>
        internal enum KeyError
        {
            None, All, Key1, Key2, Key3, Key4, Key5, VersionNumberMissing
        }

        /// <summary>
        /// Shares one flag with DataAccess, so setting either name changes both.
        /// </summary>
        internal static Boolean NewInstall
        {
            get
            {
                return DataAccess.NewInstall;
            }
            set
            {
                DataAccess.NewInstall = value;
            }
        }

        /// <summary>
        /// Runs every script file in one entity folder against Company. The path is the root,
        /// Modules or Modules\Upgrade\&lt;version&gt;, M plus ModuleID, then Dynamics or Company
        /// and a folder per type: module "05", company TWO, type Procs, no version gives
        /// &lt;root&gt;\Modules\M05\Company\OBDAVIOProcedures. A missing folder is logged as
        /// information only; each failing file is logged as an error and the rest still run.
        /// </summary>
        private static void InstallEntity(String ModuleID, String Company, InstallType InstType, String UpdateVersion)
        {
            String InstallationDir = "";
            String InitialMessage = "";

            //tables procs sql triggers data - which needs to be executed
            if (UpdateVersion == null || UpdateVersion.Length == 0)
            {
                InstallationDir = String.Format("{0}\\Modules\\M", Installer.InstallStructurePath);
                InitialMessage = "Installing";
            }
            else
            {
                InstallationDir = String.Format("{0}\\Modules\\Upgrade\\{1}\\M", Installer.InstallStructurePath, UpdateVersion);
                InitialMessage = "Updating";
            }
                
            
            
            if (UpdateVersion == null || UpdateVersion.Length == 0)
            {
                // ModuleID must be numeric text such as "05", or Convert.ToInt16 throws before the
                // try.
                Installer.OnSubModuleStart(Installer.GetModuleName(Convert.ToInt16(ModuleID)), Company);
            }
            else
            {
                Installer.OnSubModuleStart(Installer.GetModuleName(Convert.ToInt16(ModuleID)), String.Format("V{0} {1}", UpdateVersion, Company));
            }

            try
            {
                String Directory = "";
                switch (InstType)
                {
                    case InstallType.Data:
                        // Company is compared case-insensitively with DYNAMICS; any other name
                        // uses the Company folder.
                        Directory = String.Format("{0}{1}{2}{3}", InstallationDir, ModuleID, ((Company.ToUpper() == "DYNAMICS") ? "\\Dynamics" : "\\Company"), "\\CreateData");
                        Installer.WriteEventLogNoError(String.Format("{1} Data for M{0}", ModuleID, InitialMessage));
                        break;
                    case InstallType.Procs:
                        Directory = String.Format("{0}{1}{2}{3}", InstallationDir, ModuleID, ((Company.ToUpper() == "DYNAMICS") ? "\\Dynamics" : "\\Company"), "\\OBDAVIOProcedures");
                        Installer.WriteEventLogNoError(String.Format("{1} Procedures for M{0}", ModuleID, InitialMessage));
                        break;
                    case InstallType.Tables:
                        Directory = String.Format("{0}{1}{2}{3}", InstallationDir, ModuleID, ((Company.ToUpper() == "DYNAMICS") ? "\\Dynamics" : "\\Company"), "\\OBDAVIOTables");
                        Installer.WriteEventLogNoError(String.Format("{1} Tables for M{0}", ModuleID, InitialMessage));
                        break;
                    case InstallType.Zdps:
                        Directory = String.Format("{0}{1}{2}{3}", InstallationDir, ModuleID, ((Company.ToUpper() == "DYNAMICS") ? "\\Dynamics" : "\\Company"), "\\zDPProcedures");
                        Installer.WriteEventLogNoError(String.Format("{1} Zdp's for M{0}", ModuleID, InitialMessage));
                        break;
                    case InstallType.Triggers:
                        Directory = String.Format("{0}{1}{2}{3}", InstallationDir, ModuleID, ((Company.ToUpper() == "DYNAMICS") ? "\\Dynamics" : "\\Company"), "\\OBDAVIOTriggers");
                        Installer.WriteEventLogNoError(String.Format("{1} Triggers for M{0}", ModuleID, InitialMessage));
                        break;
                }

                DirectoryInfo di = new DirectoryInfo(Directory);
                if (!di.Exists)
                {
                    WriteEventLogNoError(String.Format("Unable to locate installation directory {0}", Directory));
                    return;
                }

                FileInfo[] fis = di.GetFiles();
                for (Int32 i = 0; i < fis.Length; i++)
                {
                    try
                    {
                        // Skips source-control .scc files and hidden files.
                        if ((fis[i].Extension != ".scc") && ((fis[i].Attributes & FileAttributes.Hidden) == 0))
                        {
                            Installer.OnCurrentActionChange(fis[i].FullName);
                            Installer.WriteEventLogNoError(String.Format("Processing File: {0}", fis[i].FullName));
                            StreamReader sr = new StreamReader(fis[i].OpenRead());
                            String ScriptText = sr.ReadToEnd();
                            sr.Close();

                            DataAccess.WriteSQL(ScriptText, Company);

                        }
                    }
                    catch (Exception ex)
                    {
                        Installer.WriteEventLogError(String.Format("Error installing Module {0} in {1}: {2}", ModuleID, Company, ex.Message));
                    }
                }
            }
            finally
            {
                // Exactly one progress unit per call, even when the folder is missing or files
                // fail.
                Installer.OnSubModuleEnd(1);
            }
        }
    }

}
