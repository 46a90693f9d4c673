namespace OBDAVIO.MyridasInstaller.V10
{
    partial class frmInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private System.Windows.Forms.Label AddLabel(System.Windows.Forms.Panel panel, string text, int x, int y, int width, int height)
        {
            System.Windows.Forms.Label label = new System.Windows.Forms.Label();
            label.Location = new System.Drawing.Point(x, y);
            label.Size = new System.Drawing.Size(width, height);
            label.Text = text;
            panel.Controls.Add(label);
            return label;
        }

        private System.Windows.Forms.TextBox AddTextBox(System.Windows.Forms.Panel panel, int x, int y, int width)
        {
            System.Windows.Forms.TextBox textBox = new System.Windows.Forms.TextBox();
            textBox.Location = new System.Drawing.Point(x, y);
            textBox.Size = new System.Drawing.Size(width, 20);
            panel.Controls.Add(textBox);
            return textBox;
        }

        private System.Windows.Forms.Button AddButton(System.Windows.Forms.Control parent, string text, int x, int y, int width, System.EventHandler click)
        {
            System.Windows.Forms.Button button = new System.Windows.Forms.Button();
            button.Location = new System.Drawing.Point(x, y);
            button.Size = new System.Drawing.Size(width, 24);
            button.Text = text;
            button.Click += click;
            parent.Controls.Add(button);
            return button;
        }

        private System.Windows.Forms.Panel AddPanel()
        {
            System.Windows.Forms.Panel panel = new System.Windows.Forms.Panel();
            panel.Location = new System.Drawing.Point(12, 48);
            panel.Size = new System.Drawing.Size(560, 330);
            panel.Visible = false;
            this.Controls.Add(panel);
            return panel;
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // lblTitle
            // 
            this.lblTitle = new System.Windows.Forms.Label();
            this.lblTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this.lblTitle.Location = new System.Drawing.Point(12, 12);
            this.lblTitle.Size = new System.Drawing.Size(560, 28);
            this.Controls.Add(this.lblTitle);
            // 
            // pnlTerms
            // 
            this.pnlTerms = AddPanel();
            AddLabel(this.pnlTerms, "This software is licensed to you subject to its terms and conditions. Please read them before you install it: by ticking the box below you accept them.", 0, 0, 560, 60);
            this.chkAcceptTerms = new System.Windows.Forms.CheckBox();
            this.chkAcceptTerms.Location = new System.Drawing.Point(0, 70);
            this.chkAcceptTerms.Size = new System.Drawing.Size(400, 24);
            this.chkAcceptTerms.Text = "I accept the terms and conditions";
            this.pnlTerms.Controls.Add(this.chkAcceptTerms);
            // 
            // pnlConnection
            // 
            this.pnlConnection = AddPanel();
            AddLabel(this.pnlConnection, "ODBC data source:", 0, 3, 150, 20);
            this.cboODBC = new System.Windows.Forms.ComboBox();
            this.cboODBC.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboODBC.Location = new System.Drawing.Point(160, 0);
            this.cboODBC.Size = new System.Drawing.Size(250, 21);
            this.pnlConnection.Controls.Add(this.cboODBC);
            this.lblNoODBC = AddLabel(this.pnlConnection, "No SQL data source was found.", 160, 26, 400, 20);
            AddLabel(this.pnlConnection, "sa password:", 0, 53, 150, 20);
            this.txtPassword = AddTextBox(this.pnlConnection, 160, 50, 250);
            this.txtPassword.PasswordChar = '*';
            AddLabel(this.pnlConnection, "Dynamics folder:", 0, 93, 150, 20);
            this.txtDynamicsDirectory = AddTextBox(this.pnlConnection, 160, 90, 300);
            this.btnBrowse = AddButton(this.pnlConnection, "Browse...", 470, 88, 80, new System.EventHandler(this.btnBrowse_Click));
            // 
            // pnlRegistration
            // 
            this.pnlRegistration = AddPanel();
            AddLabel(this.pnlRegistration, "Registered company:", 0, 3, 150, 20);
            this.txtRegCompanyName = AddTextBox(this.pnlRegistration, 160, 0, 300);
            AddLabel(this.pnlRegistration, "Number of users:", 0, 33, 150, 20);
            this.txtRegUsers = AddTextBox(this.pnlRegistration, 160, 30, 80);
            AddLabel(this.pnlRegistration, "Registration key 1:", 0, 73, 150, 20);
            this.txtKey1 = AddTextBox(this.pnlRegistration, 160, 70, 390);
            AddLabel(this.pnlRegistration, "Registration key 2:", 0, 103, 150, 20);
            this.txtKey2 = AddTextBox(this.pnlRegistration, 160, 100, 390);
            AddLabel(this.pnlRegistration, "Registration key 3:", 0, 133, 150, 20);
            this.txtKey3 = AddTextBox(this.pnlRegistration, 160, 130, 390);
            AddLabel(this.pnlRegistration, "Registration key 4:", 0, 163, 150, 20);
            this.txtKey4 = AddTextBox(this.pnlRegistration, 160, 160, 390);
            AddLabel(this.pnlRegistration, "Registration key 5:", 0, 193, 150, 20);
            this.txtKey5 = AddTextBox(this.pnlRegistration, 160, 190, 390);
            AddLabel(this.pnlRegistration, "Without registration keys only the sample company can be used.", 0, 230, 560, 20);
            // 
            // pnlUpgrade
            // 
            this.pnlUpgrade = AddPanel();
            this.lblUpgrade = AddLabel(this.pnlUpgrade, "", 0, 0, 560, 120);
            // 
            // pnlCompany
            // 
            this.pnlCompany = AddPanel();
            this.lstCompanies = new System.Windows.Forms.ListBox();
            this.lstCompanies.Location = new System.Drawing.Point(0, 0);
            this.lstCompanies.Size = new System.Drawing.Size(440, 290);
            this.pnlCompany.Controls.Add(this.lstCompanies);
            this.btnRemove = AddButton(this.pnlCompany, "&Remove", 450, 0, 100, new System.EventHandler(this.btnRemove_Click));
            // 
            // pnlModules
            // 
            this.pnlModules = AddPanel();
            this.clbModules = new System.Windows.Forms.CheckedListBox();
            this.clbModules.CheckOnClick = true;
            this.clbModules.Location = new System.Drawing.Point(0, 0);
            this.clbModules.Size = new System.Drawing.Size(560, 320);
            this.clbModules.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.clbModules_ItemCheck);
            this.pnlModules.Controls.Add(this.clbModules);
            // 
            // pnlProgress
            // 
            this.pnlProgress = AddPanel();
            this.lblModule = AddLabel(this.pnlProgress, "", 0, 0, 560, 20);
            this.pbModule = new System.Windows.Forms.ProgressBar();
            this.pbModule.Location = new System.Drawing.Point(0, 24);
            this.pbModule.Size = new System.Drawing.Size(560, 20);
            this.pnlProgress.Controls.Add(this.pbModule);
            this.lblAction = AddLabel(this.pnlProgress, "", 0, 54, 560, 60);
            AddLabel(this.pnlProgress, "Overall progress:", 0, 124, 560, 20);
            this.pbTotal = new System.Windows.Forms.ProgressBar();
            this.pbTotal.Location = new System.Drawing.Point(0, 148);
            this.pbTotal.Size = new System.Drawing.Size(560, 20);
            this.pnlProgress.Controls.Add(this.pbTotal);
            // 
            // btnBack, btnNext, btnCancel
            // 
            this.btnBack = AddButton(this, "< &Back", 316, 390, 80, new System.EventHandler(this.btnBack_Click));
            this.btnNext = AddButton(this, "&Next >", 402, 390, 80, new System.EventHandler(this.btnNext_Click));
            this.btnCancel = AddButton(this, "Cancel", 492, 390, 80, new System.EventHandler(this.btnCancel_Click));
            // 
            // frmInstaller
            // 
            this.AcceptButton = this.btnNext;
            this.ClientSize = new System.Drawing.Size(584, 428);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "frmInstaller";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SQL Modules Installer";
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.Panel pnlTerms;
        private System.Windows.Forms.CheckBox chkAcceptTerms;
        private System.Windows.Forms.Panel pnlConnection;
        private System.Windows.Forms.ComboBox cboODBC;
        private System.Windows.Forms.Label lblNoODBC;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.TextBox txtDynamicsDirectory;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.Panel pnlRegistration;
        private System.Windows.Forms.TextBox txtRegCompanyName;
        private System.Windows.Forms.TextBox txtRegUsers;
        private System.Windows.Forms.TextBox txtKey1;
        private System.Windows.Forms.TextBox txtKey2;
        private System.Windows.Forms.TextBox txtKey3;
        private System.Windows.Forms.TextBox txtKey4;
        private System.Windows.Forms.TextBox txtKey5;
        private System.Windows.Forms.Panel pnlUpgrade;
        private System.Windows.Forms.Label lblUpgrade;
        private System.Windows.Forms.Panel pnlCompany;
        private System.Windows.Forms.ListBox lstCompanies;
        private System.Windows.Forms.Button btnRemove;
        private System.Windows.Forms.Panel pnlModules;
        private System.Windows.Forms.CheckedListBox clbModules;
        private System.Windows.Forms.Panel pnlProgress;
        private System.Windows.Forms.Label lblModule;
        private System.Windows.Forms.ProgressBar pbModule;
        private System.Windows.Forms.Label lblAction;
        private System.Windows.Forms.ProgressBar pbTotal;
        private System.Windows.Forms.Button btnBack;
        private System.Windows.Forms.Button btnNext;
        private System.Windows.Forms.Button btnCancel;
    }
}
