using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using MELMENEX.RCPDeviceImage.RCPImageCommunication;

namespace MELMENEX.RCPDeviceImage
{
	/// <summary>
	/// A hidden form whose message loop keeps the COM server process alive.
	/// </summary>
	public class RCPDeviceImage : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public RCPDeviceImage()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// RCPDeviceImage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(360, 213);
			this.Name = "RCPDeviceImage";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "RCPDeviceImage";
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
		}
		#endregion

		#region Main [STAThread]
		private static void RegisterCom()
		{
			RegistrationServices regServices = new RegistrationServices();
			Guid rcpDevImgGuid = typeof(RCPImageCommunication.RCPImageCommunication).GUID;
			regServices.RegisterTypeForComClients(typeof(RCPImageCommunication.RCPImageCommunication), ref rcpDevImgGuid);
		}

		/// <summary>
		/// COM calls to the registered object run on this single-threaded apartment through the
		/// form's message loop.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// Registered before the form starts, so clients can connect as soon as the message
			// loop runs.
			RegisterCom();
			RCPDeviceImage form = new RCPDeviceImage();

			form.ShowInTaskbar = false;
			// No taskbar entry and zero opacity keep the window invisible. ShowDialog blocks until
			// Exit is called.
			form.Opacity = 0;
			System.Diagnostics.Trace.WriteLine(String.Format("[{0}: RCPDEVICEIMAG::Main()]",
				System.DateTime.Now.ToString()));
			form.ShowDialog();
		}
		#endregion Main [STAThread]

	}
}
