/*
 * Tests MainForm end to end against a Python controller process that creates a serial device file
 * and prints each command it receives. StartController launches that process and collects its
 * output lines on a background thread into a locked list. The tests then read that list through
 * Sent. Start builds and shows the form, and the tests drive its controls directly or invoke
 * private handlers by reflection. Answer closes any message box an action opens and reports its
 * caption, so error paths can be checked without a person. Every test begins with the form's
 * registry key removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DigiLightConf.Tests
{
	/// <summary>
	/// Each test starts stubs/controller.py on a link of its own and drives MainForm as Program
	/// creates it; the test command runs them under Xvfb with a fresh home folder.
	/// </summary>
	public class MainFormTests : IDisposable
	{
		private const string Port = "/dev/ttyUSB7";
		private const string Key = "SOFTWARE\\VelteTix\\DigiLEDs";
		/// <summary>
		/// Filled from the process's output thread and read from the test thread, so every access
		/// takes the lock.
		/// </summary>
		private readonly List<string> received = new List<string>();
		private Process controller;
		private MainForm form;

		public MainFormTests()
		{
			// Removes any remembered port so each test starts from an empty key; false means no
			// error when the key is absent.
			Registry.CurrentUser.DeleteSubKeyTree(Key, false);
		}

		public void Dispose()
		{
			// The form is closed while the controller still runs, since closing sends a final
			// command (see ClosingDisconnects).
			if (form != null && !form.IsDisposed) {
				form.Close();
			}
			if (controller != null && !controller.HasExited) {
				controller.Kill();
				controller.WaitForExit();
			}
			File.Delete(Port);
		}

		private void StartController(int scene)
		{
			// Removes a leftover device file so the wait below only ends once the new controller
			// has created it.
			File.Delete(Port);
			controller = new Process();
			controller.StartInfo = new ProcessStartInfo("python3", "../../../../stubs/controller.py " + Port + " " + scene) {
				WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
				UseShellExecute = false,
				RedirectStandardOutput = true
			};
			controller.OutputDataReceived += (sender, e) => {
				lock (received) {
					if (e.Data != null) received.Add(e.Data);
				}
			};
			controller.Start();
			controller.BeginOutputReadLine();
			// Waits at most 100 × 50 ms = 5 s, then goes on silently even if the file never
			// appeared.
			for (int tries = 0; tries < 100 && !File.Exists(Port); ++tries) {
				Thread.Sleep(50);
			}
		}

		private void Start(int scene = 2)
		{
			StartController(scene);
			form = new MainForm();
			// Showing the form must open no message box; had one appeared, Answer would close it
			// and return a caption, failing the check.
			Assert.Null(Answer(DialogResult.OK, form.Show));
			// Runs queued window messages so startup work finishes before the test looks at
			// controls.
			Application.DoEvents();
		}

		private T Find<T>(string name) where T : Control
		{
			// Searches nested controls too; indexing throws if no control has that name.
			return (T)form.Controls.Find(name, true)[0];
		}

		/// <summary>
		/// Calls one of the form's event handlers as its control would.
		/// </summary>
		private void Call(string handler)
		{
			typeof(MainForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });
		}

		private void SelectPort()
		{
			// Setting SelectedItem in code does not raise SelectionChangeCommitted, so the handler
			// is invoked explicitly.
			Find<ComboBox>("comCombo").SelectedItem = Port;
			Call("comCombo_SelectionChangeCommitted");
		}

		private void Connect()
		{
			Assert.Null(Answer(DialogResult.OK, SelectPort));
		}

		/// <summary>
		/// Runs action and answers the message box that it opens; returns the box's caption.
		/// </summary>
		private string Answer(DialogResult answer, Action action)
		{
			string caption = null;
			// A Forms timer ticks on the UI thread, so it still fires while the modal box runs its
			// own message loop inside action.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
			timer.Tick += (sender, e) => {
				foreach (Form open in Application.OpenForms) {
					if (open != form) {
						timer.Stop();
						caption = open.Text;
						// Setting DialogResult on a modal form closes it, which lets action
						// return.
						open.DialogResult = answer;
						break;
					}
				}
			};
			timer.Start();
			action();
			// Also stops the timer when no box was opened; caption then stays null.
			timer.Stop();
			return caption;
		}

		/// <summary>
		/// The commands that the stand-in has printed so far.
		/// </summary>
		private List<string> Sent()
		{
			// Gives the controller time to receive and print commands before the list is copied.
			Thread.Sleep(300);
			lock (received) {
				return new List<string>(received);
			}
		}

		private string LastOutput()
		{
			// Null when no output command has been printed yet.
			return Sent().FindLast(command => command.StartsWith("O"));
		}

		private decimal Value(string name)
		{
			return Find<NumericUpDown>(name).Value;
		}

		/// <summary>
		/// Red, green, blue, white, fade time and auto value, as the window shows them.
		/// </summary>
		private decimal[] Values()
		{
			return new[] { Value("redValue"), Value("greenValue"), Value("blueValue"), Value("whiteValue"), Value("timeValue"), Value("autoValue") };
		}

		private bool Checked(string name)
		{
			return Find<CheckBox>(name).Checked;
		}

		private bool Radio(string name)
		{
			return Find<RadioButton>(name).Checked;
		}

		[Fact]
		public void StartListsOpenPortsAndCreatesKey()
		{
			Start();
			Assert.Contains(Port, Find<ComboBox>("comCombo").Items.Cast<string>());
			// Start creates the key with an empty lastCommPort when none is remembered.
			Assert.Equal("", Registry.CurrentUser.OpenSubKey(Key).GetValue("lastCommPort"));
			Assert.False(Find<Button>("defaultButton").Enabled);
		}

		[Fact]
		public void ConnectLoadsCurrentSceneAndRemembersPort()
		{
			Start();
			Connect();
			// Controller scene 2 maps to index 1 here; ControllerSceneNumberSelectsScene checks
			// 4→3 and both 5 and 0 → 0.
			Assert.Equal(1, Find<ComboBox>("sceneCombo").SelectedIndex);
			Assert.Equal(new decimal[] { 200, 100, 0, 5, 100, 2 }, Values());
			Assert.True(Radio("radioSceneStartOn") && Radio("radioSceneDoneOff"));
			Assert.Equal(200, Find<TrackBar>("redTrack").Value);
			Assert.True(Find<Button>("storeButton").Enabled);
			Assert.Equal(Port, Registry.CurrentUser.OpenSubKey(Key).GetValue("lastCommPort"));
			// On connect the only P or V commands are P0 followed by V1, in that order.
			Assert.Equal(new[] { "P0", "V1" }, Sent().FindAll(command => command.StartsWith("P") || command.StartsWith("V")));
		}

		[Fact]
		public void StartReconnectsToRememberedPort()
		{
			// A remembered port makes the form connect on start without a selection.
			Registry.CurrentUser.CreateSubKey(Key).SetValue("lastCommPort", Port);
			Start();
			Assert.Equal(Port, Find<ComboBox>("comCombo").Text);
			Assert.Equal(200, Value("redValue"));
		}

		[Fact]
		public void ColourSendsValueAndPreviewFollows()
		{
			Start();
			Connect();
			Find<TrackBar>("redTrack").Value = 10;
			// Changing a TrackBar value in code does not raise Scroll, whereas NumericUpDown
			// raises ValueChanged itself, so only the track handler is called.
			Call("redTrack_Scroll");
			Find<NumericUpDown>("blueValue").Value = 77;
			Assert.Equal(10, Value("redValue"));
			Assert.Equal(77, Find<TrackBar>("blueTrack").Value);
			List<string> sent = Sent();
			Assert.Contains("R10", sent);
			Assert.Contains("B77", sent);
			Assert.Equal(System.Drawing.Color.FromArgb(10, 100, 77), Find<Panel>("panelPreview").BackColor);
			// White overlay: (10 + 100 + 77) / 6 + 5 / 2 = 31 + 2.
			Assert.Equal(33, Find<Label>("labelTransparent").BackColor.A);
		}

		[Fact]
		public void FadeTimeAndAutoAreSent()
		{
			Start();
			Connect();
			Find<NumericUpDown>("timeValue").Value = 42;
			Find<NumericUpDown>("autoValue").Value = 9;
			List<string> sent = Sent();
			Assert.Contains("T42", sent);
			Assert.Contains("A9", sent);
		}

		[Fact]
		public void OutputsSendBitMask()
		{
			Start();
			Connect();
			// Unchecking an output clears and disables its radios and sends a new output mask.
			Find<CheckBox>("checkSceneDone").Checked = false;
			Assert.False(Radio("radioSceneDoneOff"));
			Assert.False(Find<RadioButton>("radioSceneDoneOn").Enabled);
			Assert.Equal("O1", LastOutput());
			Find<CheckBox>("checkSceneDone").Checked = true;
			Find<RadioButton>("radioSceneDoneOn").Checked = true;
			Find<RadioButton>("radioSceneStartOff").Checked = true;
			Assert.False(Radio("radioSceneStartOn"));
			Assert.Equal("O6", LastOutput());
		}

		[Fact]
		public void ChangingSceneStoresTheSceneLeft()
		{
			Start();
			Connect();
			Find<NumericUpDown>("redValue").Value = 33;
			Find<ComboBox>("sceneCombo").SelectedIndex = 3;
			// Leaving a scene with edited values asks first; Yes stores it before switching.
			Assert.Equal("Values changed", Answer(DialogResult.Yes, () => Call("sceneCombo_SelectionChangeCommitted")));
			List<string> sent = Sent();
			// S1 must come before the last V3, so scene 1 is stored before scene 3 is fetched.
			Assert.True(sent.IndexOf("S1") >= 0 && sent.IndexOf("S1") < sent.LastIndexOf("V3"));
			Assert.Equal(255, Value("redValue"));
			Find<ComboBox>("sceneCombo").SelectedIndex = 1;
			Call("sceneCombo_SelectionChangeCommitted");
			// Returning to scene 1 shows the stored red value 33.
			Assert.Equal(33, Value("redValue"));
			// SIGSTOP freezes the controller without closing its device, so the form's next
			// exchange gets no answer.
			Process.Start("kill", "-STOP " + controller.Id).WaitForExit();
			Find<ComboBox>("sceneCombo").SelectedIndex = 0;
			Assert.Equal("Cannot communicate with " + Port, Answer(DialogResult.OK, () => Call("sceneCombo_SelectionChangeCommitted")));
			// After the failed switch the combo stays on the scene it was on.
			Assert.Equal(1, Find<ComboBox>("sceneCombo").SelectedIndex);
		}

		[Fact]
		public void StoreKeepsValuesAndReloadBringsThemBack()
		{
			Start();
			Connect();
			Find<NumericUpDown>("redValue").Value = 5;
			Find<Button>("storeButton").PerformClick();
			Assert.Contains("S1", Sent());
			Find<NumericUpDown>("redValue").Value = 6;
			Find<Button>("reloadButton").PerformClick();
			Assert.Equal(5, Value("redValue"));
			Process.Start("kill", "-STOP " + controller.Id).WaitForExit();
			// A reload with no answer reports the same error as a failed scene change.
			Assert.Equal("Cannot communicate with " + Port, Answer(DialogResult.OK, Find<Button>("reloadButton").PerformClick));
		}

		[Fact]
		public void DefaultFillsWindowWithoutStoring()
		{
			Start();
			Connect();
			Find<Button>("defaultButton").PerformClick();
			Assert.Equal(new decimal[] { 0, 0, 40, 3, 250, 3 }, Values());
			Assert.False(Checked("checkSceneStart") || Checked("checkSceneDone"));
			// Default only fills the window; no store command is sent.
			Assert.DoesNotContain(Sent(), command => command.StartsWith("S"));
		}

		[Fact]
		public void ClosingDisconnects()
		{
			Start();
			Connect();
			form.Close();
			Assert.Equal("P1", Sent().FindLast(command => true));
			// The port is a private field, so it is read by reflection.
			Assert.False(((SerialPort)typeof(MainForm).GetField("serialPort", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).IsOpen);
		}

		[Fact]
		public void PortErrorsAreShownAndProgramGoesOn()
		{
			Start();
			// With the controller gone the device file is deleted, so opening the port fails.
			controller.Kill();
			controller.WaitForExit();
			Assert.Equal("Cannot open " + Port, Answer(DialogResult.OK, SelectPort));
			StartController(2);
			// A frozen controller leaves the device openable but silent, giving the communication
			// error instead.
			Process.Start("kill", "-STOP " + controller.Id).WaitForExit();
			Assert.Equal("Cannot communicate with " + Port, Answer(DialogResult.OK, SelectPort));
			Assert.True(form.Visible);
			// After failed connections scene selection stays disabled.
			Assert.False(Find<ComboBox>("sceneCombo").Enabled);
		}

		[Theory]
		[InlineData(4, 3)]
		[InlineData(5, 0)]
		[InlineData(0, 0)]
		public void ControllerSceneNumberSelectsScene(int current, int index)
		{
			Start(current);
			Connect();
			Assert.Equal(index, Find<ComboBox>("sceneCombo").SelectedIndex);
			Assert.Contains("V" + index, Sent());
		}

		[Fact]
		public void OutputMaskIsReadBackIntoRadios()
		{
			Start(4);
			Connect();
			// Scene 4's output mask is read back into the radios.
			Assert.True(Radio("radioSceneStartOff") && Radio("radioSceneDoneOn"));
			Assert.False(Radio("radioSceneStartOn") || Radio("radioSceneDoneOff"));
			Find<ComboBox>("sceneCombo").SelectedIndex = 0;
			Call("sceneCombo_SelectionChangeCommitted");
			// Scene index 0 has both outputs unchecked, which also disables their radios.
			Assert.False(Checked("checkSceneStart") || Checked("checkSceneDone"));
			Assert.False(Find<RadioButton>("radioSceneStartOn").Enabled);
		}
	}
}
