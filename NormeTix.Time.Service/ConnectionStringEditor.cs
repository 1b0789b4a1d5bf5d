/*
 * Edits the fields of an IxviDor.QueryService.ClientConnectionString through Windows Forms data
 * binding and can test the result against SQL Server. Every input control is bound to a property
 * of one BindingSource, and assigning ClientConnectionString points that source at the object, so
 * edits flow straight into it. The event handlers are attached in OnLoad. The test button runs a
 * plain server query first, then, only if that succeeds, a query against the DbConfig table.
 */
using System;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace NormeTix.Time.Service
{
    public class ConnectionStringEditor : UserControl
    {
        private IxviDor.QueryService.ClientConnectionString clientConnectionString;
        private GroupBox groupBox1;
        private Button buttonTestSql;
        private Label label4;
        private ComboBox sqlServerComboBox;
        private Label label6;
        private TextBox sqlPortTextBox;
        private TextBox sqlPasswordTextBox;
        private TextBox sqlUserTextBox;
        private Label label5;
        private CheckBox sqlWindowsAuthCheckBox;
        private Label label7;
        private Label label8;
        private TextBox sqlDatabaseTextBox;
        /// <summary>
        /// Shared by every input control and by BindNameTextBox; its DataSource starts as the
        /// ClientConnectionString type, so the bindings exist before any object is assigned.
        /// </summary>
        private BindingSource sqlConnectionStringBindingSource;
        private System.ComponentModel.IContainer components = null;

        public ConnectionStringEditor()
        {
            InitializeComponent();
        }

        public IxviDor.QueryService.ClientConnectionString ClientConnectionString
        {
            get { return clientConnectionString; }
            // A null value leaves the binding source on its previous data source, so the controls
            // keep showing what they showed before.
            set { clientConnectionString = value; if (value != null) sqlConnectionStringBindingSource.DataSource = value; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            UpdateUi();
            sqlWindowsAuthCheckBox.CheckedChanged += sqlWindowsAuthCheckBox_CheckedChanged;
            sqlServerComboBox.DropDown += sqlServerComboBox_DropDown;
            buttonTestSql.Click += buttonTestSql_Click;
        }

        void sqlWindowsAuthCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            UpdateUi();
        }

        void UpdateUi()
        {
            // With Windows authentication checked, the user and password boxes are disabled, but
            // their bound values are left unchanged.
            sqlPasswordTextBox.Enabled = sqlUserTextBox.Enabled = !sqlWindowsAuthCheckBox.Checked;
        }

        /// <summary>
        /// Rebuilt each time the list opens: two local entries first, then every instance the
        /// network enumeration reports. Column 0 is the server name and column 1 the instance name,
        /// so server DB01 with instance SQLEXPRESS becomes DB01\SQLEXPRESS, and a blank instance
        /// name gives just DB01.
        /// </summary>
        void sqlServerComboBox_DropDown(object sender, EventArgs e)
        {
            using (new WaitCursor())
            {
                Cursor.Current = Cursors.WaitCursor;
                sqlServerComboBox.Items.Clear();
                var instance = System.Data.Sql.SqlDataSourceEnumerator.Instance;
                var dataTable = instance.GetDataSources();
                sqlServerComboBox.Items.Add("(localhost)");
                sqlServerComboBox.Items.Add("(localhost)\\sqlexpress");
                foreach (System.Data.DataRow row in dataTable.Rows)
                {
                    var item = row[0].ToString();

                    if (row[1].ToString().Trim().Length > 0)
                        item = item + "\\" + row[1];

                    sqlServerComboBox.Items.Add(item);
                }
            }
        }

        void buttonTestSql_Click(object sender, EventArgs e)
        {
            string error;
            if (TestSqlConnection(ClientConnectionString.GetConnectionString(), out error))
            {
                if (TestNormeTixSqlConnection(ClientConnectionString.GetConnectionString(), out error))
                    MessageBox.Show("Connection OK", "Connection OK", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                {
                    // Reached when the server answered but the DbConfig query failed or found no
                    // rows; with an empty table the error is empty, so the dialog shows only this
                    // first line.
                    error = "Connection to sql server ok, but could not connect to the specified normetix database"
                        + Environment.NewLine + error;
                    MessageBox.Show(error, "Connection failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                MessageBox.Show(error, "Connection failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        bool TestSqlConnection(string connectionString, out string error)
        {
            // The builder works on a copy of the string, so the five-second timeout applies only
            // to this test.
            var builder = new SqlConnectionStringBuilder(connectionString)
            {
                ConnectTimeout = 5
            };
            using (new WaitCursor())
            using (var conn = new SqlConnection(builder.ConnectionString))
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT @@version";
                cmd.CommandTimeout = 5;

                try
                {
                    conn.Open();
                    error = "";
                    // If ExecuteScalar throws, the catch replaces the cleared error with the
                    // exception message and returns false.
                    return (string)cmd.ExecuteScalar() != null;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return false;
                }
            }
        }

        bool TestNormeTixSqlConnection(string connectionString, out string error)
        {
            var builder = new SqlConnectionStringBuilder(connectionString)
            {
                ConnectTimeout = 5
            };
            using (new WaitCursor())
            using (var conn = new SqlConnection(builder.ConnectionString))
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(0) FROM DbConfig";
                cmd.CommandTimeout = 5;

                try
                {
                    conn.Open();
                    error = "";
                    // True only when a DbConfig table exists in the selected database and holds at
                    // least one row; a missing table raises an exception whose message becomes the
                    // error text.
                    return (int)cmd.ExecuteScalar() >= 1;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return false;
                }
            }
        }

        public void BindNameTextBox(TextBox nameTextBox)
        {
            // Binds an outside text box to Name on the same binding source, so it follows
            // whichever ClientConnectionString is assigned later.
            nameTextBox.DataBindings.Add(new Binding("Text", sqlConnectionStringBindingSource, "Name", true));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            groupBox1 = new GroupBox();
            buttonTestSql = new Button();
            label4 = new Label();
            sqlServerComboBox = new ComboBox();
            sqlConnectionStringBindingSource = new BindingSource(components);
            label6 = new Label();
            sqlPortTextBox = new TextBox();
            sqlPasswordTextBox = new TextBox();
            sqlUserTextBox = new TextBox();
            label5 = new Label();
            sqlWindowsAuthCheckBox = new CheckBox();
            label7 = new Label();
            label8 = new Label();
            sqlDatabaseTextBox = new TextBox();
            groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)sqlConnectionStringBindingSource).BeginInit();
            SuspendLayout();
            //
            // groupBox1
            //
            groupBox1.BackColor = System.Drawing.Color.Transparent;
            groupBox1.Controls.Add(buttonTestSql);
            groupBox1.Controls.Add(label4);
            groupBox1.Controls.Add(sqlServerComboBox);
            groupBox1.Controls.Add(label6);
            groupBox1.Controls.Add(sqlPortTextBox);
            groupBox1.Controls.Add(sqlPasswordTextBox);
            groupBox1.Controls.Add(sqlUserTextBox);
            groupBox1.Controls.Add(label5);
            groupBox1.Controls.Add(sqlWindowsAuthCheckBox);
            groupBox1.Controls.Add(label7);
            groupBox1.Controls.Add(label8);
            groupBox1.Controls.Add(sqlDatabaseTextBox);
            groupBox1.Dock = DockStyle.Fill;
            groupBox1.Location = new System.Drawing.Point(0, 0);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new System.Drawing.Size(385, 210);
            groupBox1.TabIndex = 23;
            groupBox1.TabStop = false;
            groupBox1.Text = "SQL server for NormeTix";
            //
            // buttonTestSql
            //
            buttonTestSql.Location = new System.Drawing.Point(9, 181);
            buttonTestSql.Name = "buttonTestSql";
            buttonTestSql.Size = new System.Drawing.Size(195, 23);
            buttonTestSql.TabIndex = 6;
            buttonTestSql.Text = "Test connection to sql server";
            buttonTestSql.UseVisualStyleBackColor = true;
            //
            // label4
            //
            label4.AutoSize = true;
            label4.Location = new System.Drawing.Point(6, 25);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(62, 13);
            label4.TabIndex = 11;
            label4.Text = "&SQL Server";
            //
            // sqlServerComboBox
            //
            sqlServerComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            sqlServerComboBox.DataBindings.Add(new Binding("Text", sqlConnectionStringBindingSource, "Instance", true));
            sqlServerComboBox.FormattingEnabled = true;
            sqlServerComboBox.Location = new System.Drawing.Point(98, 22);
            sqlServerComboBox.Name = "sqlServerComboBox";
            sqlServerComboBox.Size = new System.Drawing.Size(268, 21);
            sqlServerComboBox.TabIndex = 0;
            //
            // sqlConnectionStringBindingSource
            //
            sqlConnectionStringBindingSource.DataSource = typeof(IxviDor.QueryService.ClientConnectionString);
            //
            // label6
            //
            label6.AutoSize = true;
            label6.Location = new System.Drawing.Point(6, 127);
            label6.Name = "label6";
            label6.Size = new System.Drawing.Size(29, 13);
            label6.TabIndex = 15;
            label6.Text = "Us&er";
            //
            // sqlPortTextBox
            //
            sqlPortTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            sqlPortTextBox.DataBindings.Add(new Binding("Text", sqlConnectionStringBindingSource, "Port", true));
            sqlPortTextBox.Location = new System.Drawing.Point(98, 49);
            sqlPortTextBox.Name = "sqlPortTextBox";
            sqlPortTextBox.Size = new System.Drawing.Size(86, 20);
            sqlPortTextBox.TabIndex = 1;
            //
            // sqlPasswordTextBox
            //
            sqlPasswordTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            sqlPasswordTextBox.DataBindings.Add(new Binding("Text", sqlConnectionStringBindingSource, "Password", true));
            sqlPasswordTextBox.Location = new System.Drawing.Point(98, 150);
            sqlPasswordTextBox.Name = "sqlPasswordTextBox";
            sqlPasswordTextBox.Size = new System.Drawing.Size(268, 20);
            sqlPasswordTextBox.TabIndex = 5;
            sqlPasswordTextBox.UseSystemPasswordChar = true;
            //
            // sqlUserTextBox
            //
            sqlUserTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            sqlUserTextBox.DataBindings.Add(new Binding("Text", sqlConnectionStringBindingSource, "Username", true));
            sqlUserTextBox.Location = new System.Drawing.Point(98, 124);
            sqlUserTextBox.Name = "sqlUserTextBox";
            sqlUserTextBox.Size = new System.Drawing.Size(268, 20);
            sqlUserTextBox.TabIndex = 4;
            //
            // label5
            //
            label5.AutoSize = true;
            label5.Location = new System.Drawing.Point(6, 78);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(53, 13);
            label5.TabIndex = 13;
            label5.Text = "&Database";
            //
            // sqlWindowsAuthCheckBox
            //
            sqlWindowsAuthCheckBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            sqlWindowsAuthCheckBox.AutoSize = true;
            sqlWindowsAuthCheckBox.DataBindings.Add(new Binding("Checked", sqlConnectionStringBindingSource, "UseWindowsSecurity", true));
            sqlWindowsAuthCheckBox.Location = new System.Drawing.Point(98, 101);
            sqlWindowsAuthCheckBox.Name = "sqlWindowsAuthCheckBox";
            sqlWindowsAuthCheckBox.Size = new System.Drawing.Size(162, 17);
            sqlWindowsAuthCheckBox.TabIndex = 3;
            sqlWindowsAuthCheckBox.Text = "Use W&indows authentication";
            sqlWindowsAuthCheckBox.UseVisualStyleBackColor = true;
            //
            // label7
            //
            label7.AutoSize = true;
            label7.Location = new System.Drawing.Point(6, 153);
            label7.Name = "label7";
            label7.Size = new System.Drawing.Size(53, 13);
            label7.TabIndex = 17;
            label7.Text = "Pass&word";
            //
            // label8
            //
            label8.AutoSize = true;
            label8.Location = new System.Drawing.Point(6, 52);
            label8.Name = "label8";
            label8.Size = new System.Drawing.Size(26, 13);
            label8.TabIndex = 19;
            label8.Text = "Po&rt";
            //
            // sqlDatabaseTextBox
            //
            sqlDatabaseTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            sqlDatabaseTextBox.DataBindings.Add(new Binding("Text", sqlConnectionStringBindingSource, "Database", true));
            sqlDatabaseTextBox.Location = new System.Drawing.Point(98, 75);
            sqlDatabaseTextBox.Name = "sqlDatabaseTextBox";
            sqlDatabaseTextBox.Size = new System.Drawing.Size(268, 20);
            sqlDatabaseTextBox.TabIndex = 2;
            //
            // ConnectionStringEditor
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(groupBox1);
            Name = "ConnectionStringEditor";
            Size = new System.Drawing.Size(385, 210);
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)sqlConnectionStringBindingSource).EndInit();
            ResumeLayout(false);
        }
    }
}
