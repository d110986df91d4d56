/*
 * User control that shows and saves three preferences, quality, preview and save-to location, in
 * combo boxes on a scrolling panel. The constructor runs its steps in a fixed order: designer
 * setup, label texts, then a header and the combo items read from
 * ConfigurationManager.personalization. After that it repositions the controls, reads the stored
 * preferences and selects them. SavePersonalization writes the current selections back through
 * ConfigurationManager, but only when MediaManager reports enough storage.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Alreno.Properties;
using Alreno.Classes;
using Alreno.Classes.Configuration;
using Alreno.Classes.Media;

namespace Alreno.Controls
{
	/// <summary>
	/// Options for rendering quality and preview
	/// </summary>
	public class Ctl_SetOptions : System.Windows.Forms.UserControl
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Panel pnlOptions;
		private System.Windows.Forms.ComboBox cboMemory;
		private System.Windows.Forms.ComboBox cboPreview;
		private System.Windows.Forms.ComboBox cboQuality;
		private System.Windows.Forms.Label lblMemory;
		private System.Windows.Forms.Label lblPreview;
		private System.Windows.Forms.Label lblQuality;
		private delegate void SetPersonalizationEvent();
		/// <summary>
		/// Replaced in LoadControls by the label that Helper.AddHeader builds.
		/// </summary>
		private System.Windows.Forms.Label lblHeader = new Label();

		public Ctl_SetOptions()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			LocalizeScreen();
			// Must run before LoadPersonalization, because SetPersonalization searches the combo
			// items and falls back to Items[0], which throws if a list is empty.
			LoadControls();
			// Overrides the designer locations set in InitializeComponent.
			PlaceControls();
			LoadPersonalization();
		}

		/// <summary>
		/// Localize the controls
		/// </summary>
		private void LocalizeScreen()
		{
			lblQuality.Text = Resources.Quality;
			lblPreview.Text = Resources.Preview;
			lblMemory.Text = Resources.SaveTo;
		}

		/// <summary>
		/// Layout the controls in view
		/// </summary>
		private void PlaceControls()
		{
			// Serves as both the left margin and the first top offset. With the designer's label
			// height of 20, the rows land at Y = 5, 25, 52, 72, 99 and 119 (for example 25 + 6 * 2
			// + 15 = 52).
			int lbl_top_pos = 5;
			int lbl_offset = 6;

			this.lblQuality.Location = new System.Drawing.Point(lbl_top_pos, lbl_top_pos);
			this.cboQuality.Location = new System.Drawing.Point(lbl_top_pos, this.lblQuality.Location.Y + this.lblQuality.Height);

			this.lblPreview.Location = new System.Drawing.Point(lbl_top_pos, this.cboQuality.Location.Y + lbl_offset * 2 + 15);
			this.cboPreview.Location = new System.Drawing.Point(lbl_top_pos, this.lblPreview.Location.Y + this.lblPreview.Height);

			this.lblMemory.Location = new System.Drawing.Point(lbl_top_pos, this.cboPreview.Location.Y + lbl_offset*2 + 15);
			this.cboMemory.Location = new System.Drawing.Point(lbl_top_pos, this.lblMemory.Location.Y + this.lblMemory.Height);
		}

		/// <summary>
		/// Load the controls with options
		/// </summary>
		private void LoadControls()
		{
			// The cursor is saved here and restored in finally, so an exception while filling the
			// lists still clears the wait cursor.
			Cursor cur = Cursor.Current;
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				lblHeader = Helper.AddHeader(Resources.ChangeOptions);
				// The header is added to the control itself, not the scrolling panel, so it stays
				// in place while the panel scrolls.
				this.Controls.Add(lblHeader);

				foreach (string qualityOption in ConfigurationManager.personalization.prefQuality.QualityOptions())
				{
					cboQuality.Items.Add(qualityOption);
				}
				foreach (string previewOption in ConfigurationManager.personalization.prefPreview.PreviewOptions())
				{
					cboPreview.Items.Add(previewOption);
				}

				foreach (string memoryOption in ConfigurationManager.personalization.prefMemory.MemoryOptions())
				{
					cboMemory.Items.Add(memoryOption);
				}

				pnlOptions.Controls.Add(cboQuality);
				pnlOptions.Controls.Add(cboPreview);
				pnlOptions.Controls.Add(cboMemory);
			}
			finally
			{
				Cursor.Current = cur;
			}
		}

		/// <summary>
		/// Display Options personalization on form
		/// </summary>
		private void SetPersonalization()
		{
			// Selects the stored value only when it is one of the listed options; otherwise the
			// first option is chosen. A stored quality missing from the list therefore shows as
			// the first entry.
			if ((cboQuality.Items.Contains(ConfigurationManager.personalization.prefQuality.Quality)))
			{
				cboQuality.SelectedItem = ConfigurationManager.personalization.prefQuality.Quality;
			}
			else
			{
				cboQuality.SelectedItem = cboQuality.Items[0];
			}

			if ((cboPreview.Items.Contains(ConfigurationManager.personalization.prefPreview.Preview)))
			{
				cboPreview.SelectedItem = ConfigurationManager.personalization.prefPreview.Preview;
			}
			else
			{
				cboPreview.SelectedItem = cboPreview.Items[0];
			}
			if ((cboMemory.Items.Contains(ConfigurationManager.personalization.prefMemory.Memory)))
			{
				cboMemory.SelectedItem = ConfigurationManager.personalization.prefMemory.Memory;
			}
			else
			{
				cboMemory.SelectedItem = cboMemory.Items[0];
			}
		}

		/// <summary>
		/// Read from registry and return the preferences
		/// </summary>
		private void LoadPersonalization()
		{
			ConfigurationManager.ConfigurationManagerInstance.ReadPreferences();
			// Called from the constructor, on the thread that creates the control, so the combos
			// are changed on the UI thread.
			SetPersonalization();

		}

		/// <summary>
		/// Save the preferences in Registry
		/// </summary>
		/// <returns></returns>
		public bool SavePersonalization()
		{
			Cursor cur = Cursor.Current;
			try
			{
				bool writeSuccess = false;
				// With too little storage the user sees a message, nothing is written, and the
				// method returns false.
				if (!MediaManager.MediaManagerInstance().HasMinStorage)
				{
					MessageBox.Show(Resources.InsufficientStorage, Resources.SaveTalmedor);
				}
				else
				{
					Cursor.Current = Cursors.WaitCursor;
					// Passes the selected display strings, the same ones the option lists
					// supplied, and returns whatever ConfigurationManager reports.
					writeSuccess = ConfigurationManager.ConfigurationManagerInstance.SetPersonalization(cboQuality.SelectedItem.ToString(),
														cboPreview.SelectedItem.ToString(),
														cboMemory.SelectedItem.ToString());
				}
				return writeSuccess;
			}
			finally
			{
				Cursor.Current = cur;
			}
		}

		#region Event_Handler
		/// <summary>
		/// Scrolls the panel back to its top-left corner when the first combo gets focus.
		/// </summary>
		private void cboQuality_GotFocus(object sender, System.EventArgs e)
		{
			this.ScrollPosition = new Point(0,0);
		}


		#endregion

		#region Properties
		/// <summary>
		/// Write-only; setting it forwards the point straight to the panel's AutoScrollPosition.
		/// </summary>
		public System.Drawing.Point ScrollPosition
		{
			set
			{
				this.pnlOptions.AutoScrollPosition = value;
			}
		}
		#endregion
		#region Dispose
		/// <summary>
		/// Disposes the designer component container only on an explicit dispose, then lets the
		/// base class dispose the child controls.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Component_Designer_generated_code
		private void InitializeComponent()
		{
			this.pnlOptions = new System.Windows.Forms.Panel();
			this.cboMemory = new System.Windows.Forms.ComboBox();
			this.cboPreview = new System.Windows.Forms.ComboBox();
			this.cboQuality = new System.Windows.Forms.ComboBox();
			this.lblMemory = new System.Windows.Forms.Label();
			this.lblPreview = new System.Windows.Forms.Label();
			this.lblQuality = new System.Windows.Forms.Label();
			this.pnlOptions.SuspendLayout();
			this.SuspendLayout();
			// 
			// pnlOptions
			// 
			this.pnlOptions.AutoScroll = true;
			this.pnlOptions.Controls.Add(this.cboMemory);
			this.pnlOptions.Controls.Add(this.cboPreview);
			this.pnlOptions.Controls.Add(this.cboQuality);
			this.pnlOptions.Controls.Add(this.lblMemory);
			this.pnlOptions.Controls.Add(this.lblPreview);
			this.pnlOptions.Controls.Add(this.lblQuality);
			this.pnlOptions.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlOptions.Location = new System.Drawing.Point(0, 0);
			this.pnlOptions.Name = "pnlOptions";
			this.pnlOptions.Size = new System.Drawing.Size(240, 268);
			// 
			// cboMemory
			// 
			this.cboMemory.Location = new System.Drawing.Point(12, 163);
			this.cboMemory.Name = "cboMemory";
			this.cboMemory.Size = new System.Drawing.Size(100, 22);
			this.cboMemory.TabIndex = 5;
			// 
			// cboPreview
			// 
			this.cboPreview.Location = new System.Drawing.Point(12, 104);
			this.cboPreview.Name = "cboPreview";
			this.cboPreview.Size = new System.Drawing.Size(100, 22);
			this.cboPreview.TabIndex = 4;
			// 
			// cboQuality
			// 
			this.cboQuality.Location = new System.Drawing.Point(12, 46);
			this.cboQuality.Name = "cboQuality";
			this.cboQuality.Size = new System.Drawing.Size(100, 22);
			this.cboQuality.TabIndex = 3;
			this.cboQuality.GotFocus += new System.EventHandler(this.cboQuality_GotFocus);
			// 
			// lblMemory
			// 
			this.lblMemory.Location = new System.Drawing.Point(12, 140);
			this.lblMemory.Name = "lblMemory";
			this.lblMemory.Size = new System.Drawing.Size(100, 20);
			// 
			// lblPreview
			// 
			this.lblPreview.Location = new System.Drawing.Point(12, 81);
			this.lblPreview.Name = "lblPreview";
			this.lblPreview.Size = new System.Drawing.Size(100, 20);
			// 
			// lblQuality
			// 
			this.lblQuality.Location = new System.Drawing.Point(12, 13);
			this.lblQuality.Name = "lblQuality";
			this.lblQuality.Size = new System.Drawing.Size(100, 20);
			// 
			// Ctl_SetOptions
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.Color.Transparent;
			this.Controls.Add(this.pnlOptions);
			this.Name = "Options";
			this.Size = new System.Drawing.Size(240, 268);
			this.pnlOptions.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
