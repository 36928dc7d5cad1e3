using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using VideoMotionDetectionLibrary;

namespace Tests
{
	/// <summary>
	/// Drives forms as a user does: pumps the message loop, and answers the modal forms
	/// (the trial dialog, message boxes) that a call opens.
	/// </summary>
	static class Ui
	{
		public static bool PumpUntil(Func<bool> condition, int milliseconds = 3000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while (!condition())
			{
				if (DateTime.Now > end)
					return false;
				Application.DoEvents();
				Thread.Sleep(5);
			}
			return true;
		}

		public static void Pump(int milliseconds)
		{
			PumpUntil(() => false, milliseconds);
		}

		// Runs the call while each open modal form is handed to answer, every 50 ms.
		public static void Answering(Action<Form> answer, Action call)
		{
			using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
			{
				timer.Interval = 50;
				timer.Tick += delegate
				{
					Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal);
					if (form != null)
						answer(form);
				};
				timer.Start();
				call();
			}
		}

		public static Button Button(Form form, string text)
		{
			return form.Controls.OfType<Button>().Single(b => b.Text == text);
		}

		// The text of a message box; Mono keeps it in a field of its MessageBoxForm.
		public static string MessageText(Form form)
		{
			return (string)form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
		}

		// A detection object past the trial dialog, by its Try button.
		public static VideoMotionDetection NewDetection()
		{
			VideoMotionDetection detection = null;
			Answering(form => Button(form, "Try").PerformClick(), () => detection = new VideoMotionDetection("", ""));
			return detection;
		}
	}
}
