/*
 * Modal dialog shown by RegistrationCore.PassOrExit to unregistered users. It shows the remaining
 * trial days as a group box caption and progress bar, and records in Button whether Try or Buy was
 * clicked. Both buttons close the dialog with DialogResult OK; if it closes any other way, Button
 * stays None. Clear resets the choice so the same instance can be shown again.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Registration
{
	public class TryBuyForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button			tryButton;
		private System.Windows.Forms.Button			buyButton;
		private System.Windows.Forms.GroupBox		daysGroupBox;
		private System.Windows.Forms.ProgressBar	daysProgressBar;
		private System.Windows.Forms.TextBox		instructionTextBox;

		public enum Buttons {Try, Buy, None};
		/// <summary>
		/// Stays None until a click handler sets it; PassOrExit reads None as exit.
		/// </summary>
		private Buttons button = Buttons.None;
		public Buttons Button
		{
			get 
			{
				return button;
			}
		}

		/// <summary>
		/// The expired state disables Try and fills the bar. Otherwise used days are clamped to
		/// 0..trial, because a Value outside Minimum..Maximum throws. Example: trial 14 with 20
		/// used gives "0 Days Left"; -3 used gives 0 and "14 Days Left".
		/// </summary>
		public TryBuyForm(string programName, int trialPeriodInDays, int usedPeriodInDays, 
							RegistrationCore.RegistrationStates registrationState )
		{
			InitializeComponent();

			daysProgressBar.Minimum = 0;
			daysProgressBar.Maximum = trialPeriodInDays;
			if(registrationState == RegistrationCore.RegistrationStates.UnregisteredTrialExpired)
			{
				tryButton.Enabled = false;
				daysProgressBar.Value = trialPeriodInDays;
				daysGroupBox.Text = "0 Days " + "Left";
			}
			else
			{
				if(usedPeriodInDays < 0) 
				{
					usedPeriodInDays = 0;
				}				
				if(usedPeriodInDays > trialPeriodInDays)
				{
					usedPeriodInDays = trialPeriodInDays;
				}
				int daysLeftInt = trialPeriodInDays - usedPeriodInDays;
				daysProgressBar.Value = usedPeriodInDays;
				daysGroupBox.Text = daysLeftInt.ToString() + " Days " +	"Left";
			}

			// Appended to whatever text the designer set on the box.
			instructionTextBox.Text +=  "This is unregistered version of ";
			instructionTextBox.Text +=	programName + ". You can try this software for only ";
			instructionTextBox.Text +=  trialPeriodInDays.ToString();
			instructionTextBox.Text +=  " days. If you want to purchase this software please press the Buy button. Afterwards your registration key will be sent to you. When you have the registration key, press Register button and enter the key, then press Register.That's all.";
								  
			// With OK set, ShowDialog returns after the click handler has already stored Button.
			tryButton.DialogResult = DialogResult.OK;
			buyButton.DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// Lets PassOrExit reuse this instance without reading the last choice again.
		/// </summary>
		public void Clear()
		{
			button = Buttons.None;
		}

		#region Windows Form Designer generated code
 
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing ) 
			{
				if ( components != null ) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// The form has no control box, minimize or maximize buttons, or taskbar entry, and opens
		/// centred on the screen.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TryBuyForm));
			this.tryButton = new System.Windows.Forms.Button();
			this.buyButton = new System.Windows.Forms.Button();
			this.daysGroupBox = new System.Windows.Forms.GroupBox();
			this.daysProgressBar = new System.Windows.Forms.ProgressBar();
			this.instructionTextBox = new System.Windows.Forms.TextBox();
			this.daysGroupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// tryButton
			// 
			this.tryButton.Location = new System.Drawing.Point(138, 171);
			this.tryButton.Name = "tryButton";
			this.tryButton.Size = new System.Drawing.Size(68, 25);
			this.tryButton.TabIndex = 0;
			this.tryButton.Text = "Try";
			this.tryButton.UseVisualStyleBackColor = true;
			this.tryButton.Click += new System.EventHandler(this.tryButton_Click);
			// 
			// buyButton
			// 
			this.buyButton.Location = new System.Drawing.Point(212, 171);
			this.buyButton.Name = "buyButton";
			this.buyButton.Size = new System.Drawing.Size(68, 25);
			this.buyButton.TabIndex = 1;
			this.buyButton.Text = "Buy";
			this.buyButton.UseVisualStyleBackColor = true;
			this.buyButton.Click += new System.EventHandler(this.buyButton_Click);
			// 
			// daysGroupBox
			// 
			this.daysGroupBox.Controls.Add(this.daysProgressBar);
			this.daysGroupBox.Location = new System.Drawing.Point(12, 111);
			this.daysGroupBox.Name = "daysGroupBox";
			this.daysGroupBox.Size = new System.Drawing.Size(394, 54);
			this.daysGroupBox.TabIndex = 4;
			this.daysGroupBox.TabStop = false;
			// 
			// daysProgressBar
			// 
			this.daysProgressBar.Anchor = (AnchorStyles.Left | AnchorStyles.Right);
			this.daysProgressBar.Location = new System.Drawing.Point(6, 19);
			this.daysProgressBar.Name = "daysProgressBar";
			this.daysProgressBar.Size = new System.Drawing.Size(382, 21);
			this.daysProgressBar.Style = ProgressBarStyle.Continuous;
			this.daysProgressBar.TabIndex = 0;
			// 
			// instructionTextBox
			// 
			this.instructionTextBox.Location = new System.Drawing.Point(12, 12);
			this.instructionTextBox.Multiline = true;
			this.instructionTextBox.Name = "instructionTextBox";
			this.instructionTextBox.ReadOnly = true;
			this.instructionTextBox.Size = new System.Drawing.Size(394, 93);
			this.instructionTextBox.TabIndex = 6;
			// 
			// TryBuyForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(418, 205);
			this.ControlBox = false;
			this.Controls.Add(this.instructionTextBox);
			this.Controls.Add(this.daysGroupBox);
			this.Controls.Add(this.buyButton);
			this.Controls.Add(this.tryButton);
			this.FormBorderStyle = (FormBorderStyle.FixedSingle);
			this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TryBuyForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Unregistered Version";
			this.daysGroupBox.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
	
		#endregion


		/// <summary>
		/// Runs before the dialog closes, so Button is set when ShowDialog returns.
		/// </summary>
		private void tryButton_Click( object sender, System.EventArgs e) 
		{
			button = Buttons.Try;
		}

		private void buyButton_Click( object sender, System.EventArgs e) 
		{
			button = Buttons.Buy;
		}

	}// End of TryBuyForm class
}
