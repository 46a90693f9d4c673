/*
 * Runs a multi-page setup wizard that installs, upgrades or removes SQL modules through the static
 * Installer and DataAccess classes. Next always leaves the current page through a NextFromX method
 * that validates input, writes it into Installer and only then calls GoTo, while ShowPage runs an
 * EnterX method that reloads the page each time it appears, including after Back. A history stack
 * of pages drives Back. The install or upgrade work runs on a background thread, and the Installer
 * events it raises are passed to the UI thread to update the labels and the two progress bars.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using OBDAVIO.MyridasInstaller.V10.Properties;

namespace OBDAVIO.MyridasInstaller.V10
{
    /// <summary>
    /// The installer's wizard: one panel at a time, with Back, Next and Cancel.
    /// </summary>
    public partial class frmInstaller : Form
    {
        /// <summary>
        /// The order must match the panels array in ShowPage, which shows the panel whose index
        /// equals (int)page, so a new page needs a panel at the same position.
        /// </summary>
        private enum Page { Terms, Connection, Registration, Upgrade, Company, Modules, Progress }

        /// <summary>
        /// Set only by ShowPage, and used by btnNext_Click to choose which NextFromX method to run.
        /// </summary>
        private Page currentPage;
        /// <summary>
        /// GoTo pushes the page being left and Back pops it, so the first page, shown by ShowPage
        /// directly, has no Back.
        /// </summary>
        private readonly Stack<Page> history = new Stack<Page>();
        /// <summary>
        /// Holds the trimmed INTERID of each lstCompanies item at the same index, because the list
        /// shows "name (id)" text rather than the ID alone.
        /// </summary>
        private readonly List<string> companyIDs = new List<string>();
        /// <summary>
        /// Worked out afresh in NextFromConnection and read again when leaving Registration, so
        /// both routes reach the Upgrade page.
        /// </summary>
        private bool upgrading = false;
        /// <summary>
        /// While true, clbModules_ItemCheck ignores events, so item changes made by code do not run
        /// the registration and dependency checks.
        /// </summary>
        private bool updatingModuleList = false;
        /// <summary>
        /// Once set by InstallFinished, Next (now labelled Finish) closes the form instead of
        /// moving on.
        /// </summary>
        private bool finished = false;

        public frmInstaller()
        {
            InitializeComponent();
            // The handlers may be raised on the worker thread, so each one passes its UI changes
            // through OnUIThread.
            Installer.OnSubModuleStart += new Installer.SubModuleStartHandler(Installer_OnSubModuleStart);
            Installer.OnCurrentActionChange += new Installer.CurrentActionHandler(Installer_OnCurrentActionChange);
            Installer.OnSubModuleEnd += new Installer.SubModuleEndEventHandler(Installer_OnSubModuleEnd);
            Installer.OnModuleEnd += new EventHandler(Installer_OnModuleEnd);
            Installer.OnRecreateProcessForUpdate += new EventHandler(Installer_OnRecreateProcessForUpdate);
            // ShowPage is called directly rather than through GoTo, leaving history empty so Back
            // starts disabled.
            ShowPage(Installer.TermsDisplayedYet() ? Page.Connection : Page.Terms);
        }

        /// <summary>
        /// Copies the configured module list into an array for Installer.SetModules; the upgrade
        /// and company routes both call it before their work.
        /// </summary>
        private static string[] ConfiguredModules()
        {
            string[] modules = new string[Settings.Default.Modules.Count];
            Settings.Default.Modules.CopyTo(modules, 0);
            return modules;
        }

        private void ShowPage(Page page)
        {
            currentPage = page;
            Panel[] panels = { pnlTerms, pnlConnection, pnlRegistration, pnlUpgrade, pnlCompany, pnlModules, pnlProgress };
            for (int i = 0; i < panels.Length; i++)
            {
                // Exactly one panel stays visible: the one whose index matches the page.
                panels[i].Visible = i == (int)page;
            }
            switch (page)
            {
                case Page.Terms:
                    lblTitle.Text = "Terms and Conditions";
                    break;
                case Page.Connection:
                    lblTitle.Text = "Connect to SQL Server";
                    // The EnterX methods run every time the page is shown, including on Back, so
                    // each reloads its controls from Installer or the database.
                    EnterConnection();
                    break;
                case Page.Registration:
                    lblTitle.Text = "Registration";
                    EnterRegistration();
                    break;
                case Page.Upgrade:
                    lblTitle.Text = "Upgrade";
                    EnterUpgrade();
                    break;
                case Page.Company:
                    lblTitle.Text = "Choose a Company";
                    EnterCompany();
                    break;
                case Page.Modules:
                    lblTitle.Text = "Choose Modules";
                    EnterModules();
                    break;
                case Page.Progress:
                    lblTitle.Text = "Installing";
                    break;
            }
            // Back stays disabled on the Progress page so the user cannot leave while the worker
            // runs.
            btnBack.Enabled = history.Count > 0 && page != Page.Progress;
            btnNext.Enabled = page != Page.Progress;
            // Resets the caption in case it was changed to Finish.
            btnNext.Text = "&Next >";
        }

        private void GoTo(Page page)
        {
            // The page being left is pushed before the switch, so Back returns to it.
            history.Push(currentPage);
            ShowPage(page);
        }

        private void btnBack_Click(object sender, EventArgs e)
        {
            if (history.Count > 0) ShowPage(history.Pop());
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnNext_Click(object sender, EventArgs e)
        {
            // After the install finishes, the Finish button closes the form; the Progress page has
            // no case below.
            if (finished)
            {
                Close();
                return;
            }
            switch (currentPage)
            {
                case Page.Terms: NextFromTerms(); break;
                case Page.Connection: NextFromConnection(); break;
                case Page.Registration: NextFromRegistration(); break;
                case Page.Upgrade: NextFromUpgrade(); break;
                case Page.Company: NextFromCompany(); break;
                case Page.Modules: NextFromModules(); break;
            }
        }

        private const string Caption = "SQL Modules Installer";

        private static void Tell(string text)
        {
            // Shows a modal warning with the installer caption and returns only when the user
            // dismisses it.
            MessageBox.Show(text, Caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        #region Terms

        private void NextFromTerms()
        {
            // The wizard stays on the page until the box is ticked.
            if (!chkAcceptTerms.Checked)
            {
                Tell("Please accept the terms and conditions to continue.");
                return;
            }
            // Acceptance is recorded through Installer before moving on.
            Installer.UpdateTermsRead();
            GoTo(Page.Connection);
        }

        #endregion Terms

        #region Connection

        private void EnterConnection()
        {
            cboODBC.Items.Clear();
            string[] sources = Installer.GetSQLODBCDrivers();
            // A null result shows the warning label and leaves the combo empty, and
            // NextFromConnection then stops at its blank-source check.
            lblNoODBC.Visible = sources == null;
            if (sources != null)
            {
                cboODBC.Items.AddRange(sources);
                // Preselects the first source so Next works without a choice being made.
                cboODBC.SelectedIndex = 0;
            }
            // Only fills an empty box, so a folder the user typed or browsed survives Back and
            // Next.
            if (txtDynamicsDirectory.Text.Length == 0) txtDynamicsDirectory.Text = Installer.GetInstallPath();
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                // Opens the dialog at the current folder.
                dialog.SelectedPath = txtDynamicsDirectory.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK) txtDynamicsDirectory.Text = dialog.SelectedPath;
            }
        }

        private void NextFromConnection()
        {
            // The combo is a drop-down list, so Text is the selected source, or empty when there
            // are none.
            string dsn = cboODBC.Text.Trim();
            if (dsn.Length == 0)
            {
                Tell("Please choose an ODBC data source.");
                return;
            }
            try
            {
                // Any failure is shown as its message and the page stays, so nothing is written to
                // Installer until the connection works.
                DataAccess.TestODBC(dsn, txtPassword.Text);
            }
            catch (Exception ex)
            {
                Tell(ex.Message);
                return;
            }
            Installer.SqlPassword = txtPassword.Text;
            Installer.DynamicsInstallationDirectory = txtDynamicsDirectory.Text;
            Installer.InstallStructurePath = Application.StartupPath;
            // An internal installation reads its files from InternalDirectorySource when that
            // setting is not blank, and from the startup folder otherwise.
            if (Installer.InternalInstallation && Settings.Default.InternalDirectorySource.Trim().Length > 0)
            {
                Installer.InstallStructurePath = Settings.Default.InternalDirectorySource;
            }
            // Fills the installed and installer version values that the comparisons below use.
            Installer.GetVersions(Settings.Default.Version);

            // Reset each time, since the user may come back and choose another data source.
            upgrading = false;
            // Versions are compared as extended integer values: a newer installed version stops
            // the wizard, an older one must pass IsWithinUpgradePath to become an upgrade, and an
            // equal one goes on as a normal install.
            if (!Installer.NewInstall && Installer.ExtendedInstalledVersion > 0)
            {
                if (Installer.ExtendedInstalledVersion > Installer.ExtendedInstallerVersion)
                {
                    Tell(string.Format("Version {0} is installed, which is newer than this installer's version {1}.", Installer.InstalledVersion, Installer.InstallVersion));
                    return;
                }
                if (Installer.ExtendedInstalledVersion < Installer.ExtendedInstallerVersion)
                {
                    if (!Installer.IsWithinUpgradePath(Settings.Default.AllowUpgradeFrom))
                    {
                        Tell(string.Format("Version {0} cannot be upgraded by this installer: upgrade to version {1} or later first.", Installer.InstalledVersion, Settings.Default.AllowUpgradeFrom));
                        return;
                    }
                    upgrading = true;
                }
            }
            // Internal installations skip Registration. For example, an internal upgrade goes
            // straight to Upgrade, and any external install goes to Registration, which then
            // routes on upgrading.
            GoTo(Installer.InternalInstallation ? (upgrading ? Page.Upgrade : Page.Company) : Page.Registration);
        }

        #endregion Connection

        #region Registration

        private TextBox[] KeyBoxes()
        {
            // The box order matches the indexes of the encrypted and decrypted key arrays.
            return new TextBox[] { txtKey1, txtKey2, txtKey3, txtKey4, txtKey5 };
        }

        private void EnterRegistration()
        {
            txtRegCompanyName.Text = Installer.RegistrationCompanyName;
            txtRegUsers.Text = Installer.RegistrationNumberOfUsers.ToString();
            TextBox[] keys = KeyBoxes();
            for (int i = 0; i < keys.Length; i++)
            {
                // Reads the first five stored keys, one per box.
                keys[i].Text = Installer.EncryptedRegistrationKeys[i];
            }
        }

        private void NextFromRegistration()
        {
            int users;
            // The trimmed text must parse as an int, so " 12 " is accepted and "12a" is rejected.
            if (!int.TryParse(txtRegUsers.Text.Trim(), out users))
            {
                Tell("The number of users must be a number.");
                return;
            }
            TextBox[] boxes = KeyBoxes();
            string[] keys = new string[boxes.Length];
            int blank = 0;
            for (int i = 0; i < boxes.Length; i++)
            {
                keys[i] = boxes[i].Text.Trim();
                if (keys[i].Length == 0) blank++;
            }
            // Keys are all or none. For example, with keys 2 and 4 blank, blank is 2 and IndexOf
            // finds the first empty entry, so the message names key 2.
            if (blank > 0 && blank < keys.Length)
            {
                Tell(string.Format("Registration key {0} is blank: enter all five keys, or none to use the sample company only.", Array.IndexOf(keys, "") + 1));
                return;
            }
            Installer.RegistrationCompanyName = txtRegCompanyName.Text.Trim();
            Installer.RegistrationNumberOfUsers = users;
            Installer.EncryptedRegistrationKeys = keys;
            // With no keys at all, only the sample company can be used, and the decrypted keys
            // become five empty strings.
            if (blank == keys.Length)
            {
                Installer.NoRegKeys = true;
                Installer.DecryptedRegistrationKeys = new string[] { "", "", "", "", "" };
            }
            else
            {
                Installer.NoRegKeys = false;
                Installer.KeyError error;
                // DecryptKeys can fail in two ways, by throwing or by returning a KeyError, and
                // either one keeps the wizard on this page.
                try
                {
                    error = Installer.DecryptKeys();
                }
                catch (Exception ex)
                {
                    Tell(string.Format("The registration keys are not valid: {0}", ex.Message));
                    return;
                }
                if (error != Installer.KeyError.None)
                {
                    Tell(KeyErrorText(error));
                    return;
                }
            }
            // The keys are stored only after they pass validation.
            Installer.UpdateRegistrationKeys();
            GoTo(upgrading ? Page.Upgrade : Page.Company);
        }

        private static string KeyErrorText(Installer.KeyError error)
        {
            switch (error)
            {
                case Installer.KeyError.All:
                    return "The company name or number of users does not match the registration keys.";
                case Installer.KeyError.VersionNumberMissing:
                    return "The version number could not be found in registration key 4.";
                default:
                    // Takes the key number from the enum member's name, so a member named Key3
                    // becomes "Registration key 3 is not valid."
                    return string.Format("Registration key {0} is not valid.", error.ToString().Replace("Key", ""));
            }
        }

        #endregion Registration

        #region Upgrade

        private string[] UpgradeCompanies()
        {
            // A null result becomes an empty array so the callers can use Length and Join safely.
            return Installer.GetCompaniesWhereMyridasInstalled() ?? new string[0];
        }

        private void EnterUpgrade()
        {
            string[] companies = UpgradeCompanies();
            // An empty company list is shown as "(none)".
            lblUpgrade.Text = string.Format("Version {0} is installed. It will be upgraded to version {1} for the companies: {2}.", Installer.InstalledVersion, Installer.InstallVersion, companies.Length == 0 ? "(none)" : string.Join(", ", companies));
        }

        private void NextFromUpgrade()
        {
            string[] companies = UpgradeCompanies();
            List<string> versions = new List<string>();
            // Each subfolder of Modules\Upgrade under InstallStructurePath is named after a dotted
            // version.
            DirectoryInfo upgrades = new DirectoryInfo(string.Format("{0}\\Modules\\Upgrade", Installer.InstallStructurePath));
            if (upgrades.Exists)
            {
                foreach (DirectoryInfo di in upgrades.GetDirectories())
                {
                    int version;
                    try
                    {
                        // The name is split on dots and turned into an extended version number; a
                        // name that does not convert raises FormatException and is skipped.
                        version = Convert.ToInt32(Installer.ExtendVersion(di.Name.Split('.')));
                    }
                    catch (FormatException)
                    {
                        continue;
                    }
                    // Only versions above the installed one and up to the installer's own version
                    // are applied.
                    if (version > Installer.ExtendedInstalledVersion && version <= Installer.ExtendedInstallerVersion) versions.Add(di.Name);
                }
            }
            string[] sorted = Installer.SortUpgradeVersions(versions.ToArray());
            // Compares only the first dotted component, so 9.5 to 10.0 is a major upgrade and 10.0
            // to 10.2 is not.
            bool major = Convert.ToInt32(Installer.InstallVersion.Split('.')[0]) > Convert.ToInt32(Installer.InstalledVersion.Split('.')[0]);
            Installer.SetModules(ConfiguredModules());

            // Total steps start at 1. Each chosen version adds its subfolder count times
            // (companies + 1), so with 2 companies, a version with 3 subfolders adds 9. A major
            // upgrade adds companies + 1 + companies × (modules + 1), which is 3 + 2 × 5 = 13 for
            // 2 companies and 4 modules.
            int steps = 1;
            foreach (string v in sorted)
            {
                steps += new DirectoryInfo(string.Format("{0}\\{1}", upgrades.FullName, v)).GetDirectories().Length * (companies.Length + 1);
            }
            if (major) steps += companies.Length + 1 + companies.Length * (Installer.MyridasModules.Length + 1);
            // The module bar gets 4 steps, and Update runs on the worker thread with the sorted
            // versions.
            RunOnProgressPage(steps, 4, delegate { Installer.Update(major, companies, sorted); });
        }

        #endregion Upgrade

        #region Company

        private void EnterCompany()
        {
            lstCompanies.Items.Clear();
            companyIDs.Clear();
            DataTable companies;
            try
            {
                // On failure the message is shown and the list stays empty, so Next stops at the
                // company check.
                companies = DataAccess.RetrieveCompanies();
            }
            catch (Exception ex)
            {
                Tell(ex.Message);
                return;
            }
            foreach (DataRow row in companies.Rows)
            {
                lstCompanies.Items.Add(string.Format("{0} ({1})", row["CMPNYNAM"].ToString().Trim(), row["INTERID"].ToString().Trim()));
                companyIDs.Add(row["INTERID"].ToString().Trim());
            }
            // Preselects the first company when any exist.
            if (companyIDs.Count > 0) lstCompanies.SelectedIndex = 0;
        }

        private string SelectedCompany()
        {
            if (lstCompanies.SelectedIndex < 0)
            {
                Tell("Please choose a company.");
                return null;
            }
            // The list and companyIDs are filled together, so the selected index also picks the
            // ID.
            return companyIDs[lstCompanies.SelectedIndex];
        }

        private void NextFromCompany()
        {
            string company = SelectedCompany();
            if (company == null) return;
            Installer.InstallToCompany = company;
            // The module list and each module's current state for this company must be loaded
            // before EnterModules reads them.
            Installer.SetModules(ConfiguredModules());
            Installer.SetModulesCurrentState(company);
            GoTo(Page.Modules);
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            string company = SelectedCompany();
            if (company == null) return;
            // Removal runs only after an explicit Yes.
            if (MessageBox.Show(string.Format("Remove the SQL modules from company {0}?", company), Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Installer.InstallToCompany = company;
            Cursor = Cursors.WaitCursor;
            // Runs on the UI thread, with the wait cursor shown until it returns.
            bool removed = Installer.RemoveCompany();
            Cursor = Cursors.Default;
            if (removed)
            {
                // Reloads the version values after a successful removal.
                Installer.GetVersions(Settings.Default.Version);
                MessageBox.Show(string.Format("The SQL modules were removed from company {0}.", company), Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
                Tell(string.Format("The SQL modules could not be removed from company {0}: the errors are written to the event log.", company));
        }

        #endregion Company

        #region Modules

        private void EnterModules()
        {
            updatingModuleList = true;
            clbModules.Items.Clear();
            // Items are added in MyridasModules order, so a list index is also a module index,
            // which clbModules_ItemCheck relies on.
            foreach (MyridasModule module in Installer.MyridasModules)
            {
                clbModules.Items.Add(module.ModuleName, Installer.IsModuleOn(module.ModuleID));
            }
            updatingModuleList = false;
        }

        private string ModuleNames(IEnumerable<int> ids)
        {
            List<string> names = new List<string>();
            foreach (int id in ids) names.Add(Installer.GetModuleName(id));
            // Builds a comma-separated list of module names for messages.
            return string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// ItemCheck fires before the check changes, so setting e.NewValue back to e.CurrentValue
        /// cancels the click.
        /// </summary>
        private void clbModules_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (updatingModuleList) return;
            MyridasModule module = Installer.MyridasModules[e.Index];
            if (e.NewValue == CheckState.Checked)
            {
                if (!module.Registered)
                {
                    Tell(string.Format("{0} is not registered.", module.ModuleName));
                    e.NewValue = e.CurrentValue;
                    return;
                }
                // A module can only be ticked if it and every module it needs are registered.
                // Those needed modules are then ticked too, with the flag set so the ticks made by
                // SetItemChecked re-enter this handler and return at once.
                int[] needed = Installer.CheckDependancies(module.ModuleID, null) ?? new int[0];
                foreach (int id in needed)
                {
                    foreach (MyridasModule other in Installer.MyridasModules)
                    {
                        if (other.ModuleID == id && !other.Registered)
                        {
                            Tell(string.Format("{0} needs {1}, which is not registered.", module.ModuleName, other.ModuleName));
                            e.NewValue = e.CurrentValue;
                            return;
                        }
                    }
                }
                Installer.SetFinalState(module.ModuleID, true);
                updatingModuleList = true;
                foreach (int id in needed)
                {
                    Installer.SetFinalState(id, true);
                    for (int i = 0; i < Installer.MyridasModules.Length; i++)
                    {
                        if (Installer.MyridasModules[i].ModuleID == id) clbModules.SetItemChecked(i, true);
                    }
                }
                updatingModuleList = false;
            }
            else
            {
                List<int> ticked = new List<int>();
                // Unticking is refused while any other module that depends on this one is still
                // on. The list skips duplicates and the module itself so that each name appears
                // only once in the message.
                foreach (int id in Installer.DependantOn(module.ModuleID, null))
                {
                    if (id != module.ModuleID && Installer.IsModuleOn(id) && !ticked.Contains(id)) ticked.Add(id);
                }
                if (ticked.Count > 0)
                {
                    Tell(string.Format("{0} cannot be switched off while {1} is on.", module.ModuleName, ModuleNames(ticked)));
                    e.NewValue = e.CurrentValue;
                    return;
                }
                Installer.SetFinalState(module.ModuleID, false);
            }
        }

        private void NextFromModules()
        {
            // Stops when nothing needs installing, unless this is a new install or the first
            // install to the chosen company.
            if (!Installer.HasSomethingChangedThatNeedsUpdating() && !Installer.NewInstall && !Installer.NewInstallToSelectedCompany)
            {
                Tell("Nothing has changed: there is nothing to install.");
                return;
            }
            bool switchedOff = Installer.AnyModulesBeenSwitchedOff();
            if (switchedOff && MessageBox.Show("Some modules have been switched off. Their procedures will be removed and the remaining ones recreated. Continue?", Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // Total steps are modules + 3. When a module is switched off, there is one more step
            // plus one per module ever installed, so 5 modules with 2 ever installed give 5 + 3 +
            // 1 + 2 = 11.
            int steps = Installer.MyridasModules.Length + 3;
            if (switchedOff)
            {
                steps++;
                foreach (MyridasModule module in Installer.MyridasModules) if (module.EverInstalled) steps++;
            }
            RunOnProgressPage(steps, 10, delegate
            {
                // All procedures are dropped before the install and the remaining ones recreated
                // after it, in this order.
                if (switchedOff) Installer.DropAllProcedures();
                Installer.Install();
                if (switchedOff) Installer.CreateZDPsTriggerProcs();
            });
        }

        #endregion Modules

        #region Progress

        private void RunOnProgressPage(int totalSteps, int moduleSteps, ThreadStart work)
        {
            // GoTo disables Back and Next, and Cancel is disabled here, so the buttons cannot
            // interrupt the worker.
            GoTo(Page.Progress);
            btnCancel.Enabled = false;
            // At least 1, so the ProgressBar never gets a zero maximum.
            pbTotal.Maximum = Math.Max(1, totalSteps);
            pbTotal.Value = 0;
            pbModule.Maximum = moduleSteps;
            pbModule.Value = 0;
            Thread worker = new Thread(delegate ()
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    Installer.WriteEventLogError(string.Format("Error encountered during installation: {0} Stack: {1}", ex.Message, ex.StackTrace));
                }
                // BeginInvoke queues InstallFinished on the UI thread, because the worker must not
                // touch controls directly.
                BeginInvoke(new MethodInvoker(InstallFinished));
            });
            // A background thread does not keep the process alive once the form closes.
            worker.IsBackground = true;
            worker.Start();
        }

        private void InstallFinished()
        {
            finished = true;
            // Fills the bar even if fewer steps were reported than counted.
            pbTotal.Value = pbTotal.Maximum;
            lblTitle.Text = Installer.ErrorEncountered ? "Finished with errors" : "Finished";
            lblAction.Text = Installer.ErrorEncountered
                ? "The installation finished with errors: they are written to the event log MyridasInstaller."
                : "The installation completed successfully.";
            btnNext.Text = "&Finish";
            btnNext.Enabled = true;
        }

        private void OnUIThread(MethodInvoker action)
        {
            // Invoke is synchronous, so the worker waits until the UI change has run; on the UI
            // thread the action runs directly.
            if (InvokeRequired) Invoke(action); else action();
        }

        private static void Step(ProgressBar bar, int steps)
        {
            // Clamps the value to Maximum, since a ProgressBar rejects a higher value. For
            // example, with maximum 4 and value 3, adding 2 gives 4.
            bar.Value = Math.Min(bar.Maximum, bar.Value + steps);
        }

        private void Installer_OnSubModuleStart(string ModuleName, string Company)
        {
            OnUIThread(delegate { lblModule.Text = string.Format("{0} - {1}", ModuleName, Company); });
        }

        private void Installer_OnCurrentActionChange(string Text)
        {
            OnUIThread(delegate { lblAction.Text = Text; });
        }

        private void Installer_OnSubModuleEnd(int SubModulesComplete)
        {
            // The value is added as an increment, not set as an absolute position.
            OnUIThread(delegate { Step(pbModule, SubModulesComplete); });
        }

        private void Installer_OnModuleEnd(object sender, EventArgs e)
        {
            // Each finished module clears the module bar and moves the overall bar one step.
            OnUIThread(delegate { pbModule.Value = 0; Step(pbTotal, 1); });
        }

        private void Installer_OnRecreateProcessForUpdate(object sender, EventArgs e)
        {
            OnUIThread(delegate
            {
                // The recreation phase resets the module bar to 8 steps.
                pbModule.Maximum = 8;
                pbModule.Value = 0;
                lblAction.Text = "Recreating procedures, triggers and zDPs";
            });
        }

        #endregion Progress
    }
}
