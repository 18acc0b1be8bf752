/*
 * Edits the poll interval in whole minutes and the two display flags, starting from the settings
 * it is given. On OK, okButton_Click copies those settings, writes the control values into the
 * copy, raises OnSettingsUpdated with it and closes. Cancel only closes the dialog, so no event is
 * raised.
 */
using System;
using System.Windows.Forms;

namespace TattleTale
{
	/// <summary>
	/// Preferences dialog. OK hands a changed copy of the settings to OnSettingsUpdated; the
	/// settings it was given are never changed.
	/// </summary>
	public class PreferencesPanel : System.Windows.Forms.Form
	{
		public delegate void SettingsUpdatedEventHandler(object sender, SettingsUpdatedEventArgs e);

		public event SettingsUpdatedEventHandler OnSettingsUpdated;

		private System.Windows.Forms.Label intervalLabel;
		private System.Windows.Forms.NumericUpDown intervalUpDown;
		private System.Windows.Forms.CheckBox showSourceCheckBox;
		private System.Windows.Forms.CheckBox trimTitleCheckBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;

		private ApplicationSettings settings;

		public PreferencesPanel( ApplicationSettings settings )
		{
			InitializeComponent();

			// The reference is kept only as the source of the copy made on OK.
			this.settings = settings;
			// The interval is shown in whole minutes; zero or less turns polling off.
			this.intervalUpDown.Value = Math.Max( 0, settings.DataInterval / 60000 );
			this.showSourceCheckBox.Checked = settings.ShowSource;
			this.trimTitleCheckBox.Checked = settings.TrimTitle;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.intervalLabel = new System.Windows.Forms.Label();
			this.intervalUpDown = new System.Windows.Forms.NumericUpDown();
			this.showSourceCheckBox = new System.Windows.Forms.CheckBox();
			this.trimTitleCheckBox = new System.Windows.Forms.CheckBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			// 
			// intervalLabel
			// 
			this.intervalLabel.Location = new System.Drawing.Point(12, 14);
			this.intervalLabel.Size = new System.Drawing.Size(170, 16);
			this.intervalLabel.Text = "Poll every (minutes, 0 is off):";
			// 
			// intervalUpDown
			// 
			this.intervalUpDown.Location = new System.Drawing.Point(188, 12);
			this.intervalUpDown.Maximum = int.MaxValue / 60000;
			this.intervalUpDown.Minimum = 0;
			this.intervalUpDown.Size = new System.Drawing.Size(80, 20);
			// 
			// showSourceCheckBox
			// 
			this.showSourceCheckBox.Location = new System.Drawing.Point(12, 42);
			this.showSourceCheckBox.Size = new System.Drawing.Size(256, 20);
			this.showSourceCheckBox.Text = "Show source";
			// 
			// trimTitleCheckBox
			// 
			this.trimTitleCheckBox.Location = new System.Drawing.Point(12, 66);
			this.trimTitleCheckBox.Size = new System.Drawing.Size(256, 20);
			this.trimTitleCheckBox.Text = "Trim long titles";
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(112, 98);
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(193, 98);
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.Text = "Cancel";
			// 
			// PreferencesPanel
			// 
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(280, 133);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.intervalLabel,
																		  this.intervalUpDown,
																		  this.showSourceCheckBox,
																		  this.trimTitleCheckBox,
																		  this.okButton,
																		  this.cancelButton});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PreferencesPanel";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "TattleTale Preferences";
		}
		#endregion

		private void okButton_Click(object sender, System.EventArgs e)
		{
			// The copy starts unchanged, so its SettingsChanged becomes true only if a value below
			// differs.
			ApplicationSettings newSettings = new ApplicationSettings( this.settings );
			// For example, 5 minutes becomes 300000 ms. The control's Maximum of int.MaxValue /
			// 60000 keeps this product within int.
			newSettings.DataInterval = (int) this.intervalUpDown.Value * 60000;
			newSettings.ShowSource = this.showSourceCheckBox.Checked;
			newSettings.TrimTitle = this.trimTitleCheckBox.Checked;

			if ( OnSettingsUpdated != null )
				OnSettingsUpdated( this, new SettingsUpdatedEventArgs( newSettings ) );

			this.Close();
		}
	}
}
