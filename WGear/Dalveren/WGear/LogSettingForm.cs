using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Dalveren.Config;
using Dalveren.Log;
using WGearMain;

namespace Dalveren.WGear
{
    internal class LogSettingForm : Form
    {
        private System.ComponentModel.IContainer components;
        private CheckBox EncryptCheckBox;
        private ListBox LevelListBox;
        private CheckedListBox FilterCheckedListBox;
        private Button CancelButton;
        private Button OKButton;
        private Label label1;
        private Label label2;

        internal Dalveren.Config.LogSetting Log = new Dalveren.Config.LogSetting();

        internal LogSettingForm()
        {
            InitializeComponent();

            DialogResult = System.Windows.Forms.DialogResult.Cancel;

            EncryptCheckBox.Checked = Config.Log.Encrypt;

            LevelListBox.Items.AddRange(Enum.GetNames(typeof(LogLevel)));
            LevelListBox.SelectedItem = Config.Log.Level.ToString();

            string[] filters = { StringDecryptor.D(""), StringDecryptor.D("") };
            FilterCheckedListBox.Items.AddRange(filters);
            if (Config.Log.Filter != null)
            {
                for (int i = 0; i < filters.Length; ++i)
                {
                    if (Config.Log.Filter.Contains(filters[i])) { FilterCheckedListBox.SetItemChecked(i, true); }
                }
            }
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void OKButton_Click(object sender, EventArgs e)
        {
            SetValues();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void SetValues()
        {
            Log.Encrypt = EncryptCheckBox.Checked;

            LogLevel level = Config.Log.Level;
            if (Enum.TryParse(LevelListBox.SelectedItem as string, true, out level))
            {
                Log.Level = level;
            }

            List<string> filterlist = new List<string>();
            foreach (var item in FilterCheckedListBox.CheckedItems)
            {
                filterlist.Add(item as string);
            }
            Log.Filter = filterlist.ToArray();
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LogSettingForm));
            this.EncryptCheckBox = new CheckBox();
            this.LevelListBox = new ListBox();
            this.FilterCheckedListBox = new CheckedListBox();
            this.CancelButton = new Button();
            this.OKButton = new Button();
            this.label1 = new Label();
            this.label2 = new Label();
            this.SuspendLayout();
            // 
            // EncryptCheckBox
            // 
            resources.ApplyResources(this.EncryptCheckBox, StringDecryptor.D(""));
            this.EncryptCheckBox.Name = StringDecryptor.D("");
            this.EncryptCheckBox.UseVisualStyleBackColor = true;
            // 
            // LevelListBox
            // 
            this.LevelListBox.FormattingEnabled = true;
            resources.ApplyResources(this.LevelListBox, StringDecryptor.D(""));
            this.LevelListBox.Name = StringDecryptor.D("");
            // 
            // FilterCheckedListBox
            // 
            this.FilterCheckedListBox.FormattingEnabled = true;
            resources.ApplyResources(this.FilterCheckedListBox, StringDecryptor.D(""));
            this.FilterCheckedListBox.Name = StringDecryptor.D("");
            // 
            // CancelButton
            // 
            resources.ApplyResources(this.CancelButton, StringDecryptor.D(""));
            this.CancelButton.Name = StringDecryptor.D("");
            this.CancelButton.UseVisualStyleBackColor = true;
            this.CancelButton.Click += new EventHandler(this.CancelButton_Click);
            // 
            // OKButton
            // 
            resources.ApplyResources(this.OKButton, StringDecryptor.D(""));
            this.OKButton.Name = StringDecryptor.D("");
            this.OKButton.UseVisualStyleBackColor = true;
            this.OKButton.Click += new EventHandler(this.OKButton_Click);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, StringDecryptor.D(""));
            this.label1.Name = StringDecryptor.D("");
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, StringDecryptor.D(""));
            this.label2.Name = StringDecryptor.D("");
            // 
            // LogSettingForm
            // 
            resources.ApplyResources(this, StringDecryptor.D(""));
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.OKButton);
            this.Controls.Add(this.CancelButton);
            this.Controls.Add(this.FilterCheckedListBox);
            this.Controls.Add(this.LevelListBox);
            this.Controls.Add(this.EncryptCheckBox);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Name = StringDecryptor.D("");
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
