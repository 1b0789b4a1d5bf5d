/*
 * Window for editing Settings.Current. A list box shows the client connection strings by Name; the
 * ConnectionStringEditor, given the name text box, edits whichever entry is selected. Add appends
 * a blank entry and selects it, and Save copies the URL box into the settings before saving them.
 */
using System;
using System.Windows.Forms;
using IxviDor.QueryService;

namespace NormeTix.Time.Service
{
    public class SettingsForm : Form
    {
        private ListBox connectionStringsListBox;
        private Button addButton;
        private Label label1;
        private TextBox nameTextBox;
        private ConnectionStringEditor connectionStringEditor;
        private Label label2;
        private TextBox ixviDorUrlTextBox;
        private Button saveButton;

        public SettingsForm()
        {
            InitializeComponent();
            connectionStringEditor.BindNameTextBox(nameTextBox);
            ixviDorUrlTextBox.Text = Settings.Current.IxviDorUrl;
            BindConnectionStrings();
        }

        void BindConnectionStrings()
        {
            // Assigning the same list object again would be ignored, so DataSource is set to null
            // first to force a rebind that shows newly added entries.
            connectionStringsListBox.DataSource = null;
            connectionStringsListBox.DataSource = Settings.Current.ConnectionStrings;
            connectionStringsListBox.DisplayMember = "Name";
        }

        void connectionStringsListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            connectionStringEditor.ClientConnectionString = connectionStringsListBox.SelectedItem as ClientConnectionString;
        }

        void addButton_Click(object sender, EventArgs e)
        {
            Settings.Current.ConnectionStrings.Add(new ClientConnectionString());
            BindConnectionStrings();
            // Selecting the new last entry raises SelectedIndexChanged, which loads it into the
            // editor.
            connectionStringsListBox.SelectedIndex = Settings.Current.ConnectionStrings.Count - 1;
        }

        void saveButton_Click(object sender, EventArgs e)
        {
            Settings.Current.IxviDorUrl = ixviDorUrlTextBox.Text;
            Settings.Current.Save();
        }

        private void InitializeComponent()
        {
            connectionStringsListBox = new ListBox();
            addButton = new Button();
            label1 = new Label();
            nameTextBox = new TextBox();
            connectionStringEditor = new ConnectionStringEditor();
            label2 = new Label();
            ixviDorUrlTextBox = new TextBox();
            saveButton = new Button();
            SuspendLayout();
            //
            // connectionStringsListBox
            //
            connectionStringsListBox.Location = new System.Drawing.Point(12, 12);
            connectionStringsListBox.Name = "connectionStringsListBox";
            connectionStringsListBox.Size = new System.Drawing.Size(150, 238);
            connectionStringsListBox.TabIndex = 0;
            connectionStringsListBox.SelectedIndexChanged += connectionStringsListBox_SelectedIndexChanged;
            //
            // addButton
            //
            addButton.Location = new System.Drawing.Point(12, 256);
            addButton.Name = "addButton";
            addButton.Size = new System.Drawing.Size(150, 23);
            addButton.TabIndex = 1;
            addButton.Text = "&Add connection string";
            addButton.UseVisualStyleBackColor = true;
            addButton.Click += addButton_Click;
            //
            // label1
            //
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(174, 15);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(74, 13);
            label1.TabIndex = 2;
            label1.Text = "Client &domain";
            //
            // nameTextBox
            //
            nameTextBox.Location = new System.Drawing.Point(272, 12);
            nameTextBox.Name = "nameTextBox";
            nameTextBox.Size = new System.Drawing.Size(268, 20);
            nameTextBox.TabIndex = 3;
            //
            // connectionStringEditor
            //
            connectionStringEditor.Location = new System.Drawing.Point(168, 38);
            connectionStringEditor.Name = "connectionStringEditor";
            connectionStringEditor.Size = new System.Drawing.Size(385, 240);
            connectionStringEditor.TabIndex = 4;
            //
            // label2
            //
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(12, 297);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(60, 13);
            label2.TabIndex = 5;
            label2.Text = "IxviDor &URL";
            //
            // ixviDorUrlTextBox
            //
            ixviDorUrlTextBox.Location = new System.Drawing.Point(98, 294);
            ixviDorUrlTextBox.Name = "ixviDorUrlTextBox";
            ixviDorUrlTextBox.Size = new System.Drawing.Size(361, 20);
            ixviDorUrlTextBox.TabIndex = 6;
            //
            // saveButton
            //
            saveButton.Location = new System.Drawing.Point(465, 292);
            saveButton.Name = "saveButton";
            saveButton.Size = new System.Drawing.Size(75, 23);
            saveButton.TabIndex = 7;
            saveButton.Text = "&Save";
            saveButton.UseVisualStyleBackColor = true;
            saveButton.Click += saveButton_Click;
            //
            // SettingsForm
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(558, 327);
            Controls.Add(connectionStringsListBox);
            Controls.Add(addButton);
            Controls.Add(label1);
            Controls.Add(nameTextBox);
            Controls.Add(connectionStringEditor);
            Controls.Add(label2);
            Controls.Add(ixviDorUrlTextBox);
            Controls.Add(saveButton);
            Name = "SettingsForm";
            Text = "NormeTix.Time.Service settings";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
