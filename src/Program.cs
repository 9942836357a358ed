/*
 * Starts the Windows Forms message loop with a single MainForm.
 */
using System;
using System.Windows.Forms;

namespace DigiLightConf
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}
	}
}
