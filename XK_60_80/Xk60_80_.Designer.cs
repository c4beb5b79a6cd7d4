namespace XK_60_80
{
	partial class Xk60_80_
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			UnregisterDeviceNotification(deviceNotificationHandle);
			deviceNotificationHandle = System.IntPtr.Zero;
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			this.timer1 = new System.Windows.Forms.Timer(components);
			timer1.Enabled = true;
			timer1.Interval = 50;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
		}

		#endregion

		private System.Windows.Forms.Timer timer1;
	}
}
