/*
 * Hosts a full-screen options control under a two-item menu whose Save and Back texts are loaded
 * from resources when the form loads. Save commits the control's personalization, marks it dirty
 * and confirms on success; both items then return to UIManager's back form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Alreno.Controls;
using Alreno.Properties;
using Alreno.Classes.UI;

namespace Alreno.Forms
{
	public class SetOptions : System.Windows.Forms.Form
	{
		#region Fields

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MainMenu mnuMenu;
		private Alreno.Controls.Ctl_SetOptions ctlOptions;
		private System.Windows.Forms.MenuItem mnuSave;
		private System.Windows.Forms.MenuItem mnuBack;

		#endregion

		#region Methods

		public SetOptions()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		private void SetOptions_Load(object sender, System.EventArgs e)
		{
			// The designer leaves both menu texts empty, so they stay blank until Load runs this.
			LocalizeScreen();
		}
		private void LocalizeScreen ()
		{
			mnuSave.Text = Resources.Save;
			mnuBack.Text = Resources.Back;
		}

		private void mnuSave_Click(object sender, System.EventArgs e)
		{
			if (ctlOptions.SavePersonalization())
			{
				// Set only when SavePersonalization returns true; a failed save closes the form
				// without any message.
				Classes.Configuration.Personalization.isDirty = true;
				MessageBox.Show(Resources.OptionsSavedSuccessfully, Resources.Save); 
			}

			DisplayForm();
		}

		private void mnuBack_Click(object sender, System.EventArgs e)
		{
			DisplayForm();
		}
		
		/// <summary>
		/// Shows FormBack before hiding this form and unregistering it from UIManager.
		/// </summary>
		private void DisplayForm()
		{
			UIManager.FormBack.Visible = true;
			this.Visible = false;
			UIManager.RemoveForm(this);			
		}


		#region Dispose

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		#endregion

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mnuMenu = new System.Windows.Forms.MainMenu();
			this.mnuSave = new System.Windows.Forms.MenuItem();
			this.mnuBack = new System.Windows.Forms.MenuItem();
			this.ctlOptions = new Alreno.Controls.Ctl_SetOptions();
			this.SuspendLayout();
			// 
			// mnuMenu
			// 
			this.mnuMenu.MenuItems.Add(this.mnuSave);
			this.mnuMenu.MenuItems.Add(this.mnuBack);
			// 
			// mnuSave
			// 
			this.mnuSave.Text = "";
			this.mnuSave.Click += new System.EventHandler(this.mnuSave_Click);
			// 
			// mnuBack
			// 
			this.mnuBack.Text = "";
			this.mnuBack.Click += new System.EventHandler(this.mnuBack_Click);
			// 
			// ctlOptions
			// 
			this.ctlOptions.Dock = System.Windows.Forms.DockStyle.Fill;
			this.ctlOptions.Location = new System.Drawing.Point(0, 0);
			this.ctlOptions.Name = "ctlOptions";
			this.ctlOptions.Size = new System.Drawing.Size(240, 268);
			this.ctlOptions.TabIndex = 0;
			// 
			// SetOptions
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.ctlOptions);
			this.Menu = this.mnuMenu;
			this.Name = "SetOptions";
			this.Load += new System.EventHandler(this.SetOptions_Load);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
