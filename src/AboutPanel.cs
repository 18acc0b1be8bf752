/*
 * Shows a fixed-size, centered dialog with the program name and the executing assembly's version,
 * closed by its OK button.
 */
using System.Reflection;
using System.Windows.Forms;

namespace TattleTale
{
	/// <summary>
	/// About dialog: the program's name and the executing assembly's version.
	/// </summary>
	public class AboutPanel : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label nameLabel;
		private System.Windows.Forms.Label versionLabel;
		private System.Windows.Forms.Button okButton;

		public AboutPanel()
		{
			InitializeComponent();

			this.versionLabel.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.nameLabel = new System.Windows.Forms.Label();
			this.versionLabel = new System.Windows.Forms.Label();
			this.okButton = new System.Windows.Forms.Button();
			// 
			// nameLabel
			// 
			this.nameLabel.Font = new System.Drawing.Font(this.Font.FontFamily, 12, System.Drawing.FontStyle.Bold);
			this.nameLabel.Location = new System.Drawing.Point(12, 12);
			this.nameLabel.Size = new System.Drawing.Size(216, 24);
			this.nameLabel.Text = "TattleTale";
			// 
			// versionLabel
			// 
			this.versionLabel.Location = new System.Drawing.Point(12, 40);
			this.versionLabel.Size = new System.Drawing.Size(216, 16);
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(153, 66);
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.Text = "OK";
			// 
			// AboutPanel
			// 
			this.AcceptButton = this.okButton;
			this.ClientSize = new System.Drawing.Size(240, 101);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.nameLabel,
																		  this.versionLabel,
																		  this.okButton});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutPanel";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "About TattleTale";
		}
		#endregion
	}
}
