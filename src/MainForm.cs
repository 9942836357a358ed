/*
 * Configures a device reached over a serial port: it lists the ports that can be opened, connects
 * to the one picked, reads the device's current scene and its colour, time, auto and output
 * values, and shows them in linked track bars, numeric boxes and radio buttons. Every change to a
 * value is sent to the device at once as a line made of one letter and a number, and a
 * value-changed handler sets isDirty. A store command ('S' plus the scene index) saves the values
 * into a scene, and a dialog offers to do this when the user leaves a scene with unsaved changes.
 * A per-user registry value remembers the last port, and the Load handler reconnects to it.
 * InitializeComponent must run before the port settings and the port probe in the constructor.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DigiLightConf
{
	public class MainForm : Form
	{
		#region Form elements
		/// <summary>
		/// Container that owns serialPort and toolTip, so that Dispose releases them together.
		/// </summary>
		private IContainer components;
		/// <summary>
		/// One shared port object serves both the startup probe and the live connection, and its
		/// PortName is only changed while it is closed.
		/// </summary>
		private SerialPort serialPort;
		private Label label10;

		private ToolTip toolTip;

		private ComboBox comCombo;
		private ComboBox sceneCombo;
		private NumericUpDown autoValue;

		private TrackBar redTrack;
		private TrackBar greenTrack;
		private TrackBar blueTrack;
		private TrackBar whiteTrack;

		private NumericUpDown greenValue;
		private NumericUpDown redValue;
		private NumericUpDown blueValue;
		private NumericUpDown whiteValue;

		private Button reloadButton;
		private Button storeButton;
		private NumericUpDown timeValue;
		private PictureBox lorlatraLogo;
		private Button defaultButton;
		private Label label12;
		private Panel panelPreview;
		private Label labelTransparent;
		
		private CheckBox checkSceneStart;
		private RadioButton radioSceneStartOn;
		private RadioButton radioSceneStartOff;
		private CheckBox checkSceneDone;
		private RadioButton radioSceneDoneOff;
		private RadioButton radioSceneDoneOn;
		private Panel panel1;
		private Panel panel2;
		#endregion

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Wires every value control's ValueChanged event, so any value set from code (device
		/// replies, defaults) is also sent back to the device; track bars and colour boxes span
		/// 0–255, timeValue 1–255, autoValue 1–254.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
			this.label10 = new System.Windows.Forms.Label();
			this.serialPort = new System.IO.Ports.SerialPort(this.components);
			this.comCombo = new System.Windows.Forms.ComboBox();
			this.sceneCombo = new System.Windows.Forms.ComboBox();
			this.redTrack = new System.Windows.Forms.TrackBar();
			this.greenTrack = new System.Windows.Forms.TrackBar();
			this.blueTrack = new System.Windows.Forms.TrackBar();
			this.whiteTrack = new System.Windows.Forms.TrackBar();
			this.greenValue = new System.Windows.Forms.NumericUpDown();
			this.redValue = new System.Windows.Forms.NumericUpDown();
			this.blueValue = new System.Windows.Forms.NumericUpDown();
			this.whiteValue = new System.Windows.Forms.NumericUpDown();
			this.reloadButton = new System.Windows.Forms.Button();
			this.storeButton = new System.Windows.Forms.Button();
			this.timeValue = new System.Windows.Forms.NumericUpDown();
			this.lorlatraLogo = new System.Windows.Forms.PictureBox();
			this.autoValue = new System.Windows.Forms.NumericUpDown();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.defaultButton = new System.Windows.Forms.Button();
			this.checkSceneStart = new System.Windows.Forms.CheckBox();
			this.radioSceneStartOn = new System.Windows.Forms.RadioButton();
			this.radioSceneStartOff = new System.Windows.Forms.RadioButton();
			this.checkSceneDone = new System.Windows.Forms.CheckBox();
			this.radioSceneDoneOff = new System.Windows.Forms.RadioButton();
			this.radioSceneDoneOn = new System.Windows.Forms.RadioButton();
			this.label12 = new System.Windows.Forms.Label();
			this.panelPreview = new System.Windows.Forms.Panel();
			this.labelTransparent = new System.Windows.Forms.Label();
			this.panel1 = new System.Windows.Forms.Panel();
			this.panel2 = new System.Windows.Forms.Panel();
			Label label1 = new System.Windows.Forms.Label();
			Label label2 = new System.Windows.Forms.Label();
			Label label3 = new System.Windows.Forms.Label();
			Label label4 = new System.Windows.Forms.Label();
			Label label5 = new System.Windows.Forms.Label();
			Label label6 = new System.Windows.Forms.Label();
			Label label7 = new System.Windows.Forms.Label();
			Label label8 = new System.Windows.Forms.Label();
			Label label9 = new System.Windows.Forms.Label();
			Label label11 = new System.Windows.Forms.Label();
			Label label13 = new System.Windows.Forms.Label();
			Label label14 = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.redTrack)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.greenTrack)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.blueTrack)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.whiteTrack)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.greenValue)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.redValue)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.blueValue)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.whiteValue)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.timeValue)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.lorlatraLogo)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.autoValue)).BeginInit();
			this.panelPreview.SuspendLayout();
			this.panel1.SuspendLayout();
			this.panel2.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			resources.ApplyResources(label1, "label1");
			label1.BackColor = System.Drawing.SystemColors.ControlDark;
			label1.ForeColor = System.Drawing.Color.Firebrick;
			label1.Name = "label1";
			// 
			// label2
			// 
			resources.ApplyResources(label2, "label2");
			label2.BackColor = System.Drawing.SystemColors.ControlDark;
			label2.ForeColor = System.Drawing.Color.ForestGreen;
			label2.Name = "label2";
			// 
			// label3
			// 
			resources.ApplyResources(label3, "label3");
			label3.BackColor = System.Drawing.SystemColors.ControlDark;
			label3.ForeColor = System.Drawing.Color.RoyalBlue;
			label3.Name = "label3";
			// 
			// label4
			// 
			resources.ApplyResources(label4, "label4");
			label4.BackColor = System.Drawing.SystemColors.ControlDark;
			label4.ForeColor = System.Drawing.Color.LemonChiffon;
			label4.Name = "label4";
			// 
			// label5
			// 
			resources.ApplyResources(label5, "label5");
			label5.Name = "label5";
			// 
			// label6
			// 
			resources.ApplyResources(label6, "label6");
			label6.Name = "label6";
			// 
			// label7
			// 
			resources.ApplyResources(label7, "label7");
			label7.Name = "label7";
			// 
			// label8
			// 
			resources.ApplyResources(label8, "label8");
			label8.Name = "label8";
			// 
			// label9
			// 
			resources.ApplyResources(label9, "label9");
			label9.Name = "label9";
			// 
			// label11
			// 
			label11.BackColor = System.Drawing.SystemColors.ControlDark;
			label11.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			resources.ApplyResources(label11, "label11");
			label11.Name = "label11";
			// 
			// label13
			// 
			resources.ApplyResources(label13, "label13");
			label13.Name = "label13";
			// 
			// label14
			// 
			resources.ApplyResources(label14, "label14");
			label14.Name = "label14";
			// 
			// label10
			// 
			resources.ApplyResources(this.label10, "label10");
			this.label10.Name = "label10";
			// 
			// comCombo
			// 
			this.comCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comCombo.FormattingEnabled = true;
			resources.ApplyResources(this.comCombo, "comCombo");
			this.comCombo.Name = "comCombo";
			this.toolTip.SetToolTip(this.comCombo, resources.GetString("comCombo.ToolTip"));
			this.comCombo.SelectionChangeCommitted += new System.EventHandler(this.comCombo_SelectionChangeCommitted);
			// 
			// sceneCombo
			// 
			this.sceneCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			resources.ApplyResources(this.sceneCombo, "sceneCombo");
			this.sceneCombo.FormattingEnabled = true;
			this.sceneCombo.Items.AddRange(new object[] {
            resources.GetString("sceneCombo.Items"),
            resources.GetString("sceneCombo.Items1"),
            resources.GetString("sceneCombo.Items2"),
            resources.GetString("sceneCombo.Items3")});
			this.sceneCombo.Name = "sceneCombo";
			this.toolTip.SetToolTip(this.sceneCombo, resources.GetString("sceneCombo.ToolTip"));
			this.sceneCombo.SelectionChangeCommitted += new System.EventHandler(this.sceneCombo_SelectionChangeCommitted);
			// 
			// redTrack
			// 
			resources.ApplyResources(this.redTrack, "redTrack");
			this.redTrack.BackColor = System.Drawing.Color.Firebrick;
			this.redTrack.Maximum = 255;
			this.redTrack.Name = "redTrack";
			this.redTrack.TickFrequency = 8;
			this.redTrack.Scroll += new System.EventHandler(this.redTrack_Scroll);
			// 
			// greenTrack
			// 
			resources.ApplyResources(this.greenTrack, "greenTrack");
			this.greenTrack.BackColor = System.Drawing.Color.ForestGreen;
			this.greenTrack.Maximum = 255;
			this.greenTrack.Name = "greenTrack";
			this.greenTrack.TickFrequency = 8;
			this.greenTrack.Scroll += new System.EventHandler(this.greenTrack_Scroll);
			// 
			// blueTrack
			// 
			resources.ApplyResources(this.blueTrack, "blueTrack");
			this.blueTrack.BackColor = System.Drawing.Color.RoyalBlue;
			this.blueTrack.Maximum = 255;
			this.blueTrack.Name = "blueTrack";
			this.blueTrack.TickFrequency = 8;
			this.blueTrack.Scroll += new System.EventHandler(this.blueTrack_Scroll);
			// 
			// whiteTrack
			// 
			resources.ApplyResources(this.whiteTrack, "whiteTrack");
			this.whiteTrack.BackColor = System.Drawing.Color.LemonChiffon;
			this.whiteTrack.Maximum = 255;
			this.whiteTrack.Name = "whiteTrack";
			this.whiteTrack.TickFrequency = 8;
			this.whiteTrack.Scroll += new System.EventHandler(this.whiteTrack_Scroll);
			// 
			// greenValue
			// 
			resources.ApplyResources(this.greenValue, "greenValue");
			this.greenValue.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
			this.greenValue.Name = "greenValue";
			this.greenValue.ValueChanged += new System.EventHandler(this.greenValue_ValueChanged);
			// 
			// redValue
			// 
			resources.ApplyResources(this.redValue, "redValue");
			this.redValue.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
			this.redValue.Name = "redValue";
			this.redValue.ValueChanged += new System.EventHandler(this.redValue_ValueChanged);
			// 
			// blueValue
			// 
			resources.ApplyResources(this.blueValue, "blueValue");
			this.blueValue.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
			this.blueValue.Name = "blueValue";
			this.blueValue.ValueChanged += new System.EventHandler(this.blueValue_ValueChanged);
			// 
			// whiteValue
			// 
			resources.ApplyResources(this.whiteValue, "whiteValue");
			this.whiteValue.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
			this.whiteValue.Name = "whiteValue";
			this.whiteValue.ValueChanged += new System.EventHandler(this.whiteValue_ValueChanged);
			// 
			// reloadButton
			// 
			resources.ApplyResources(this.reloadButton, "reloadButton");
			this.reloadButton.Name = "reloadButton";
			this.toolTip.SetToolTip(this.reloadButton, resources.GetString("reloadButton.ToolTip"));
			this.reloadButton.UseVisualStyleBackColor = true;
			this.reloadButton.Click += new System.EventHandler(this.reloadButton_Click);
			// 
			// storeButton
			// 
			resources.ApplyResources(this.storeButton, "storeButton");
			this.storeButton.Name = "storeButton";
			this.toolTip.SetToolTip(this.storeButton, resources.GetString("storeButton.ToolTip"));
			this.storeButton.UseVisualStyleBackColor = true;
			this.storeButton.Click += new System.EventHandler(this.storeButton_Click);
			// 
			// timeValue
			// 
			resources.ApplyResources(this.timeValue, "timeValue");
			this.timeValue.Maximum = new decimal(new int[] {
            255,
            0,
            0,
            0});
			this.timeValue.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.timeValue.Name = "timeValue";
			this.toolTip.SetToolTip(this.timeValue, resources.GetString("timeValue.ToolTip"));
			this.timeValue.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.timeValue.ValueChanged += new System.EventHandler(this.timeValue_ValueChanged);
			// 
			// lorlatraLogo
			// 
			resources.ApplyResources(this.lorlatraLogo, "lorlatraLogo");
			this.lorlatraLogo.Name = "lorlatraLogo";
			this.lorlatraLogo.TabStop = false;
			// 
			// autoValue
			// 
			resources.ApplyResources(this.autoValue, "autoValue");
			this.autoValue.Maximum = new decimal(new int[] {
            254,
            0,
            0,
            0});
			this.autoValue.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.autoValue.Name = "autoValue";
			this.toolTip.SetToolTip(this.autoValue, resources.GetString("autoValue.ToolTip"));
			this.autoValue.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.autoValue.ValueChanged += new System.EventHandler(this.autoValue_ValueChanged);
			// 
			// defaultButton
			// 
			resources.ApplyResources(this.defaultButton, "defaultButton");
			this.defaultButton.Name = "defaultButton";
			this.toolTip.SetToolTip(this.defaultButton, resources.GetString("defaultButton.ToolTip"));
			this.defaultButton.UseVisualStyleBackColor = true;
			this.defaultButton.Click += new System.EventHandler(this.defaultButton_Click);
			// 
			// checkSceneStart
			// 
			resources.ApplyResources(this.checkSceneStart, "checkSceneStart");
			this.checkSceneStart.Name = "checkSceneStart";
			this.toolTip.SetToolTip(this.checkSceneStart, resources.GetString("checkSceneStart.ToolTip"));
			this.checkSceneStart.UseVisualStyleBackColor = true;
			this.checkSceneStart.CheckedChanged += new System.EventHandler(this.checkSceneStart_CheckedChanged);
			// 
			// radioSceneStartOn
			// 
			resources.ApplyResources(this.radioSceneStartOn, "radioSceneStartOn");
			this.radioSceneStartOn.Name = "radioSceneStartOn";
			this.radioSceneStartOn.TabStop = true;
			this.toolTip.SetToolTip(this.radioSceneStartOn, resources.GetString("radioSceneStartOn.ToolTip"));
			this.radioSceneStartOn.UseVisualStyleBackColor = true;
			this.radioSceneStartOn.CheckedChanged += new System.EventHandler(this.radioScene_CheckedChanged);
			// 
			// radioSceneStartOff
			// 
			resources.ApplyResources(this.radioSceneStartOff, "radioSceneStartOff");
			this.radioSceneStartOff.Name = "radioSceneStartOff";
			this.radioSceneStartOff.TabStop = true;
			this.toolTip.SetToolTip(this.radioSceneStartOff, resources.GetString("radioSceneStartOff.ToolTip"));
			this.radioSceneStartOff.UseVisualStyleBackColor = true;
			this.radioSceneStartOff.CheckedChanged += new System.EventHandler(this.radioScene_CheckedChanged);
			// 
			// checkSceneDone
			// 
			resources.ApplyResources(this.checkSceneDone, "checkSceneDone");
			this.checkSceneDone.Name = "checkSceneDone";
			this.toolTip.SetToolTip(this.checkSceneDone, resources.GetString("checkSceneDone.ToolTip"));
			this.checkSceneDone.UseVisualStyleBackColor = true;
			this.checkSceneDone.CheckedChanged += new System.EventHandler(this.checkSceneDone_CheckedChanged);
			// 
			// radioSceneDoneOff
			// 
			resources.ApplyResources(this.radioSceneDoneOff, "radioSceneDoneOff");
			this.radioSceneDoneOff.Name = "radioSceneDoneOff";
			this.radioSceneDoneOff.TabStop = true;
			this.toolTip.SetToolTip(this.radioSceneDoneOff, resources.GetString("radioSceneDoneOff.ToolTip"));
			this.radioSceneDoneOff.UseVisualStyleBackColor = true;
			this.radioSceneDoneOff.CheckedChanged += new System.EventHandler(this.radioScene_CheckedChanged);
			// 
			// radioSceneDoneOn
			// 
			resources.ApplyResources(this.radioSceneDoneOn, "radioSceneDoneOn");
			this.radioSceneDoneOn.Name = "radioSceneDoneOn";
			this.radioSceneDoneOn.TabStop = true;
			this.toolTip.SetToolTip(this.radioSceneDoneOn, resources.GetString("radioSceneDoneOn.ToolTip"));
			this.radioSceneDoneOn.UseVisualStyleBackColor = true;
			this.radioSceneDoneOn.CheckedChanged += new System.EventHandler(this.radioScene_CheckedChanged);
			// 
			// label12
			// 
			resources.ApplyResources(this.label12, "label12");
			this.label12.Name = "label12";
			// 
			// panelPreview
			// 
			this.panelPreview.BackColor = System.Drawing.Color.Black;
			this.panelPreview.Controls.Add(this.labelTransparent);
			resources.ApplyResources(this.panelPreview, "panelPreview");
			this.panelPreview.Name = "panelPreview";
			// 
			// labelTransparent
			// 
			this.labelTransparent.BackColor = System.Drawing.Color.Transparent;
			this.labelTransparent.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			resources.ApplyResources(this.labelTransparent, "labelTransparent");
			this.labelTransparent.Name = "labelTransparent";
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.radioSceneStartOn);
			this.panel1.Controls.Add(this.radioSceneStartOff);
			this.panel1.Controls.Add(this.checkSceneStart);
			resources.ApplyResources(this.panel1, "panel1");
			this.panel1.Name = "panel1";
			// 
			// panel2
			// 
			this.panel2.Controls.Add(this.radioSceneDoneOff);
			this.panel2.Controls.Add(this.checkSceneDone);
			this.panel2.Controls.Add(this.radioSceneDoneOn);
			resources.ApplyResources(this.panel2, "panel2");
			this.panel2.Name = "panel2";
			// 
			// MainForm
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(label14);
			this.Controls.Add(label13);
			this.Controls.Add(this.panelPreview);
			this.Controls.Add(this.label12);
			this.Controls.Add(this.defaultButton);
			this.Controls.Add(this.autoValue);
			this.Controls.Add(this.label10);
			this.Controls.Add(label9);
			this.Controls.Add(label8);
			this.Controls.Add(label7);
			this.Controls.Add(label6);
			this.Controls.Add(this.timeValue);
			this.Controls.Add(label5);
			this.Controls.Add(label4);
			this.Controls.Add(label3);
			this.Controls.Add(label2);
			this.Controls.Add(label1);
			this.Controls.Add(this.storeButton);
			this.Controls.Add(this.reloadButton);
			this.Controls.Add(this.whiteValue);
			this.Controls.Add(this.blueValue);
			this.Controls.Add(this.redValue);
			this.Controls.Add(this.greenValue);
			this.Controls.Add(this.whiteTrack);
			this.Controls.Add(this.blueTrack);
			this.Controls.Add(this.greenTrack);
			this.Controls.Add(this.redTrack);
			this.Controls.Add(this.sceneCombo);
			this.Controls.Add(this.comCombo);
			this.Controls.Add(this.lorlatraLogo);
			this.Controls.Add(label11);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.panel2);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
			this.Load += new System.EventHandler(this.MainForm_Load);
			((System.ComponentModel.ISupportInitialize)(this.redTrack)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.greenTrack)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.blueTrack)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.whiteTrack)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.greenValue)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.redValue)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.blueValue)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.whiteValue)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.timeValue)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.lorlatraLogo)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.autoValue)).EndInit();
			this.panelPreview.ResumeLayout(false);
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.panel2.ResumeLayout(false);
			this.panel2.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// Bit flags packed into one 'O' value: start-on plus done-off gives 1 | 8 = 9.
		/// </summary>
		private const int OUT_ON_START = 1;
		private const int OUT_ON_DONE = 2;
		private const int OUT_OFF_START = 4;
		private const int OUT_OFF_DONE = 8;

		/// <summary>
		/// The field initializer runs before the constructor body; OpenSubKey yields null when the
		/// key does not exist yet, and the constructor then creates it.
		/// </summary>
		private RegistryKey regkey = Registry.CurrentUser.OpenSubKey(KEY_DigiLEDs, true);
		private const string KEY_DigiLEDs = "SOFTWARE\\VelteTix\\DigiLEDs";

		public MainForm()
		{
			this.InitializeComponent();

			// 115200 baud, 8N1 and no handshake; the one-second read timeout is what readPort
			// relies on to detect a silent device.
			serialPort.BaudRate = 115200;
			serialPort.DataBits = 8;
			serialPort.StopBits = StopBits.One;
			serialPort.Parity = Parity.None;
			serialPort.Handshake = Handshake.None;
			serialPort.RtsEnable = false;
			serialPort.DtrEnable = false;
			serialPort.ReadTimeout = 1000;
			serialPort.WriteTimeout = 1000;

			// A port is listed only if opening, draining and closing it throws nothing; a failing
			// port is silently skipped.
			string[] portnames = SerialPort.GetPortNames();
			foreach(string name in portnames) {
				try {
					serialPort.PortName = name;
					serialPort.Open();
					drainPort();
					serialPort.Close();
					comCombo.Items.Add(name);
				}
				catch(Exception) { /* ignore */ }
			}

			// Create registry entry
			if (regkey == null) {
				// The key is kept per user, which a user without administrator rights may write.
				regkey = Registry.CurrentUser.CreateSubKey(KEY_DigiLEDs);
				// An empty lastCommPort makes MainForm_Load skip reconnecting.
				regkey.SetValue("lastCommPort", "");
			}
		}

		/// <summary>
		/// The panel shows the RGB mix, and a white overlay's alpha stands in for brightness; with
		/// R=G=B=255 and W=255, alpha = 765/6 + 255/2 = 127 + 127 = 254.
		/// </summary>
		private void setPreview()
		{
			int alpha = (redTrack.Value + greenTrack.Value + blueTrack.Value) / 6 + whiteTrack.Value / 2;
			labelTransparent.BackColor = Color.FromArgb(Math.Min(alpha, 255), 255, 255, 255);
			panelPreview.BackColor = Color.FromArgb(redTrack.Value, greenTrack.Value, blueTrack.Value);
		}

		/// <summary>
		/// Also runs when askForValues or defaultButton_Click set the value, so loaded values are
		/// echoed to the device and isDirty is set; those callers clear isDirty afterwards where
		/// needed.
		/// </summary>
		private void redValue_ValueChanged(object sender, EventArgs e)
		{
			redTrack.Value = (int)redValue.Value;
			sendValue('R', redValue.Value);
			setPreview();
			isDirty = true;
		}

		private void greenValue_ValueChanged(object sender, EventArgs e)
		{
			greenTrack.Value = (int)greenValue.Value;
			sendValue('G', greenValue.Value);
			setPreview();
			isDirty = true;
		}

		private void blueValue_ValueChanged(object sender, EventArgs e)
		{
			blueTrack.Value = (int)blueValue.Value;
			sendValue('B', blueValue.Value);
			setPreview();
			isDirty = true;
		}

		private void whiteValue_ValueChanged(object sender, EventArgs e)
		{
			whiteTrack.Value = (int)whiteValue.Value;
			sendValue('W', whiteValue.Value);
			setPreview();
			isDirty = true;
		}

		/// <summary>
		/// Time and auto have no track bar and play no part in the preview.
		/// </summary>
		private void timeValue_ValueChanged(object sender, EventArgs e)
		{
			sendValue('T', timeValue.Value);
			isDirty = true;
		}

		private void autoValue_ValueChanged(object sender, EventArgs e)
		{
			sendValue('A', autoValue.Value);
			isDirty = true;
		}
		
		/// <summary>
		/// Routes the slider through the numeric box so that sending and marking dirty happen only
		/// in the ValueChanged handlers.
		/// </summary>
		private void redTrack_Scroll(object sender, EventArgs e)
		{
			redValue.Value = redTrack.Value;
		}

		private void greenTrack_Scroll(object sender, EventArgs e)
		{
			greenValue.Value = greenTrack.Value;
		}

		private void blueTrack_Scroll(object sender, EventArgs e)
		{
			blueValue.Value = blueTrack.Value;
		}

		private void whiteTrack_Scroll(object sender, EventArgs e)
		{
			whiteValue.Value = whiteTrack.Value;
		}

		/// <summary>
		/// Unchecking the box clears both radios, and clearing a checked radio fires
		/// radioScene_CheckedChanged, which sends the new 'O' value.
		/// </summary>
		private void checkSceneStart_CheckedChanged(object sender, EventArgs e)
		{
			if (checkSceneStart.Checked) {
				radioSceneStartOff.Enabled = true;
				radioSceneStartOn.Enabled = true;
			} else {
				radioSceneStartOff.Enabled = false;
				radioSceneStartOn.Enabled = false;
				radioSceneStartOff.Checked = false;
				radioSceneStartOn.Checked = false;
			}
		}

		private void checkSceneDone_CheckedChanged(object sender, EventArgs e)
		{
			if (checkSceneDone.Checked) {
				radioSceneDoneOff.Enabled = true;
				radioSceneDoneOn.Enabled = true;
			} else {
				radioSceneDoneOff.Enabled = false;
				radioSceneDoneOn.Enabled = false;
				radioSceneDoneOff.Checked = false;
				radioSceneDoneOn.Checked = false;
			}
		}

		/// <summary>
		/// Example: only radioSceneDoneOn checked gives output 2, sent as "O2".
		/// </summary>
		private void sendOutputRadios()
		{
			int output = 0;
			if (radioSceneStartOn.Checked) output |= OUT_ON_START;
			if (radioSceneStartOff.Checked) output |= OUT_OFF_START;
			if (radioSceneDoneOn.Checked) output |= OUT_ON_DONE;
			if (radioSceneDoneOff.Checked) output |= OUT_OFF_DONE;
			sendValue('O', output);
			isDirty = true;
		}

		/// <summary>
		/// The group check boxes are set first, because their handlers clear the radios when
		/// unchecked; only then are the radios set from the bits, and each radio that changes sends
		/// an 'O' line.
		/// </summary>
		private void setOutputRadios(int output)
		{
			checkSceneStart.Checked = ((output & (OUT_ON_START + OUT_OFF_START)) != 0);
			checkSceneDone.Checked = ((output & (OUT_ON_DONE + OUT_OFF_DONE)) != 0);
			radioSceneStartOn.Enabled = radioSceneStartOff.Enabled = checkSceneStart.Checked;
			radioSceneDoneOn.Enabled = radioSceneDoneOff.Enabled = checkSceneDone.Checked;
			radioSceneStartOn.Checked = ((output & OUT_ON_START) != 0);
			radioSceneStartOff.Checked = ((output & OUT_OFF_START) != 0);
			radioSceneDoneOn.Checked = ((output & OUT_ON_DONE) != 0);
			radioSceneDoneOff.Checked = ((output & OUT_OFF_DONE) != 0);
		}

		/// <summary>
		/// Shared by all four radios; switching within a group fires twice (uncheck then check), so
		/// two 'O' lines can be sent.
		/// </summary>
		private void radioScene_CheckedChanged(object sender, EventArgs e)
		{
			sendOutputRadios();
		}

		/// <summary>
		/// Closes any current connection, disables the controls, opens the new port, waits for the
		/// device, then loads scene and values before enabling the controls again.
		/// </summary>
		private void comCombo_SelectionChangeCommitted(object sender, EventArgs e)
		{
			// Get rid of connection first
			if (serialPort.IsOpen) {
				sendValue('P', 1);  // Disconnect
				Thread.Sleep(100);
				serialPort.Close();
			}

			serialPort.PortName = (string)comCombo.SelectedItem;

			// Disable everything until connection has been established
			sceneCombo.Enabled = false;
			redTrack.Enabled = false;
			greenTrack.Enabled = false;
			blueTrack.Enabled = false;
			whiteTrack.Enabled = false;
			greenValue.Enabled = false;
			redValue.Enabled = false;
			blueValue.Enabled = false;
			whiteValue.Enabled = false;
			timeValue.Enabled = false;
			autoValue.Enabled = false;
			checkSceneStart.Enabled = false;
			checkSceneDone.Enabled = false;
			radioSceneStartOn.Enabled = false;
			radioSceneStartOff.Enabled = false;
			radioSceneDoneOn.Enabled = false;
			radioSceneDoneOff.Enabled = false;
			checkSceneDone.Enabled = false;
			reloadButton.Enabled = false;
			storeButton.Enabled = false;
			defaultButton.Enabled = false;

			try {
				serialPort.Open();

				// The USB serial connection might need to wake up, so repeat this loop
				// several times until we get an answer (or time out).
				int tries = 200;
				// Up to 200 tries of about 5 ms each, roughly one second; stops as soon as any
				// byte arrives, and askForScene drains those bytes.
				do {
					serialPort.Write(" ");   // Connection check
					Thread.Sleep(5);
					--tries;
				} while ((tries != 0) && (serialPort.BytesToRead == 0));

				// Request current scene
				askForScene();

				// Request current values
				askForValues();

				// Make sure current values are applied for local lamps
				sendValue('R', redValue.Value);
				// Values were just loaded from the device; resending them makes the device apply
				// them as current.
				sendValue('G', greenValue.Value);
				sendValue('B', blueValue.Value);
				sendValue('W', whiteValue.Value);

				// Enable everything
				sceneCombo.Enabled = true;
				redTrack.Enabled = true;
				greenTrack.Enabled = true;
				blueTrack.Enabled = true;
				whiteTrack.Enabled = true;
				greenValue.Enabled = true;
				redValue.Enabled = true;
				blueValue.Enabled = true;
				whiteValue.Enabled = true;
				timeValue.Enabled = true;
				autoValue.Enabled = true;
				checkSceneStart.Enabled = true;
				checkSceneDone.Enabled = true;
				reloadButton.Enabled = true;
				storeButton.Enabled = true;
				defaultButton.Enabled = true;

				// Loading and resending set isDirty, but nothing differs from the device yet.
				isDirty = false;

				if (regkey != null) {
					regkey.SetValue("lastCommPort", serialPort.PortName);
				}
			}
			catch (TimeoutException) {
				// ReadLine timed out: the controls stay disabled until a later connect succeeds.
				MessageBox.Show(this, string.Format(Properties.Resources.errorNoDigiLightsPresent, serialPort.PortName), string.Format(Properties.Resources.errorCannotCommunicate, serialPort.PortName));
			}
			catch (Exception ex) {
				MessageBox.Show(this, ex.Message, string.Format(Properties.Resources.errorCannotOpen, serialPort.PortName));
			}
		}

		/// <summary>
		/// By the time this runs SelectedIndex already points to the new scene, so unsaved values
		/// are stored under lastSelectedScene.
		/// </summary>
		private void sceneCombo_SelectionChangeCommitted(object sender, EventArgs e)
		{
			// First check if we need to store current setting
			if (isDirty) {
				if (MessageBox.Show(this, Properties.Resources.messageStoreValues, Properties.Resources.messageValuesChanged, MessageBoxButtons.YesNo) == DialogResult.Yes) {
					sendValue('S', lastSelectedScene);
					Thread.Sleep(100);
				}
			}

			try {
				// Reads the values for the newly selected index; setting them marks dirty, so
				// isDirty is cleared after.
				askForValues();
				lastSelectedScene = sceneCombo.SelectedIndex;
				isDirty = false;
			}
			catch (TimeoutException) {
				// The values shown still belong to the scene left, so that scene stays selected.
				sceneCombo.SelectedIndex = lastSelectedScene;
				MessageBox.Show(this, string.Format(Properties.Resources.errorNoDigiLightsPresent, serialPort.PortName), string.Format(Properties.Resources.errorCannotCommunicate, serialPort.PortName));
			}
		}

		/// <summary>
		/// Replaces the shown values with those the device holds for the current scene.
		/// </summary>
		private void reloadButton_Click(object sender, EventArgs e)
		{
			try {
				askForValues();
				isDirty = false;
			}
			catch (TimeoutException) {
				MessageBox.Show(this, string.Format(Properties.Resources.errorNoDigiLightsPresent, serialPort.PortName), string.Format(Properties.Resources.errorCannotCommunicate, serialPort.PortName));
			}
		}

		private void storeButton_Click(object sender, EventArgs e)
		{
			// Stores the values the device currently holds under the selected scene index.
			sendValue('S', sceneCombo.SelectedIndex);
			isDirty = false;
		}

		/// <summary>
		/// One entry per scene index 0–3, matching the four sceneCombo items; every entry lies
		/// within its control's range.
		/// </summary>
		private static readonly int[] redDefaults = { 76, 0, 243, 255 };
		private static readonly int[] greenDefaults = { 93, 0, 62, 56 };
		private static readonly int[] blueDefaults = { 79, 40, 4, 20 };
		private static readonly int[] whiteDefaults = { 214, 3, 20, 52 };
		private static readonly int[] timeDefaults = { 250, 250, 250, 250 };
		private static readonly int[] autoDefaults = { 7, 3, 1, 1 };
		private static readonly int[] outDefaults = { 0, 0, OUT_OFF_DONE, OUT_ON_DONE };

		/// <summary>
		/// Each assignment fires a ValueChanged handler, so the defaults go to the device at once
		/// but are only kept once Store is pressed.
		/// </summary>
		private void defaultButton_Click(object sender, EventArgs e)
		{
			redValue.Value = redDefaults[sceneCombo.SelectedIndex];
			greenValue.Value = greenDefaults[sceneCombo.SelectedIndex];
			blueValue.Value = blueDefaults[sceneCombo.SelectedIndex];
			whiteValue.Value = whiteDefaults[sceneCombo.SelectedIndex];
			timeValue.Value = timeDefaults[sceneCombo.SelectedIndex];
			autoValue.Value = autoDefaults[sceneCombo.SelectedIndex];
			setOutputRadios(outDefaults[sceneCombo.SelectedIndex]);
		}

		private void MainForm_Load(object sender, EventArgs e)
		{
			if (regkey != null) {
				// Get last com-port setting
				string lastCommPort = (string)regkey.GetValue("lastCommPort");

				if (!string.IsNullOrEmpty(lastCommPort)) {
					// Set this to the combobox but only if it is found in the combobox.
					if (comCombo.Items.Contains(lastCommPort)) {
						// On a DropDownList, setting Text selects the matching item; the handler
						// is called directly because SelectionChangeCommitted fires only for user
						// choices.
						comCombo.Text = lastCommPort;
						comCombo_SelectionChangeCommitted(comCombo, EventArgs.Empty);
					}
				}
			}
		}

		/// <summary>
		/// Tells a connected device to disconnect before closing; errors are ignored so closing the
		/// form is never blocked.
		/// </summary>
		private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (serialPort.IsOpen) {
				try {
					sendValue('P', 1);  // Disconnect
					Thread.Sleep(100);
					serialPort.Close();
				}
				catch (Exception) { /* ignore */ }
			}

			if (regkey != null) {
				regkey.Close();
			}
		}

		/// <summary>
		/// Read all outstanding characters from stream.
		/// </summary>
		private bool drainPort()
		{
			// Returns false when the port is closed; callers use this to do nothing when no
			// connection exists.
			if (!serialPort.IsOpen) return false;
			Thread.Sleep(1);    // Other end may have to wake up
			while (serialPort.BytesToRead != 0) {
				serialPort.ReadByte();
			}
			return true;
		}

		/// <summary>
		/// Send a command and wait for the response.
		/// </summary>
		private string readPort(string command)
		{
			// The reply is one line; a carriage return in it becomes a space, so the parsers see
			// only an extra separator or trailing space.
			serialPort.WriteLine(command);
			// ReadLine throws TimeoutException after one second with no reply. The connect, scene and
			// reload handlers report that as no device being present.
			return serialPort.ReadLine().Replace('\r', ' ');
		}

		private void askForScene()
		{
			if (!drainPort())
				return;

			// A reply such as "P2" selects index 1; a number outside 1–4 falls back to index 0.
			string reply = readPort("P0");
			if (!string.IsNullOrEmpty(reply)) {
				int scene;
				switch (reply[0]) {
					case 'P':
						scene = int.Parse(reply.Substring(1)) - 1;
						if (scene < 0 || scene > 3) {
							scene = 0;
						}
						// Keeps lastSelectedScene in step, so the store prompt in
						// sceneCombo_SelectionChangeCommitted targets the right scene.
						sceneCombo.Text = sceneCombo.Items[scene] as string;
						lastSelectedScene = scene;
						break;
					default:
						// Any other reply selects the first scene too.
						sceneCombo.SelectedIndex = lastSelectedScene = 0;
						break;
				}
			}
		}

		/// <summary>
		/// Set by every send that comes from a control, and cleared after values are loaded or
		/// stored.
		/// </summary>
		bool isDirty = false;
		/// <summary>
		/// The scene whose values the controls currently show.
		/// </summary>
		int lastSelectedScene;

		private void askForValues()
		{
			if (!drainPort())
				return;

			// Sends e.g. "V1"; the reply's first character is skipped and the rest is split on
			// spaces into tokens such as "R76" or "O8".
			string reply = readPort("V" + sceneCombo.SelectedIndex);
			try {
				foreach (string elem in reply.Substring(1).Split(' ')) {
					// Empty tokens, from double spaces or a trailing carriage return, are skipped.
					if (!string.IsNullOrEmpty(elem)) {
						try {
							switch (elem[0]) {
								case 'R':
									redValue.Value = redTrack.Value = int.Parse(elem.Substring(1));
									break;
								case 'G':
									greenValue.Value = greenTrack.Value = int.Parse(elem.Substring(1));
									break;
								case 'B':
									blueValue.Value = blueTrack.Value = int.Parse(elem.Substring(1));
									break;
								case 'W':
									whiteValue.Value = whiteTrack.Value = int.Parse(elem.Substring(1));
									break;
								case 'T':
									timeValue.Value = int.Parse(elem.Substring(1));
									break;
								case 'A':
									autoValue.Value = int.Parse(elem.Substring(1));
									break;
								case 'O':
									setOutputRadios(int.Parse(elem.Substring(1)));
									break;
							}
						}
						catch(ArgumentOutOfRangeException) {}
						catch(FormatException) {}
					}
				}
			}
			catch(ArgumentOutOfRangeException) {}
		}

		/// <summary>
		/// Send a value to the device. Interface is half-duplex so it will also drain the port.
		/// </summary>
		private void sendValue(char type, decimal value)
		{
			if (!drainPort())
				return;

			// Writes e.g. 'R' and 76 as the line "R76"; the drain after writing discards whatever
			// the device answers.
			serialPort.WriteLine(type + value.ToString());
			drainPort();
		}
	}
}
