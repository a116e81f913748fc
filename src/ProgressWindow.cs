namespace MWA.Progress {
	using System;
	using System.Drawing;
	using System.Threading;
	using System.Windows.Forms;
	using FlexibleMessageBoxNS;

	/// <summary>What a long operation reports its progress to, from any thread.</summary>
	public interface IProgressCallback {
		void Begin(int minimum, int maximum);
		void End();
		void SetText(string text);
		void StepTo(int value);
		/// <summary>A file of fileSize bytes starts after done of total bytes.</summary>
		void StepOneFile(long done, long total, long fileSize);
		/// <summary>fileBytesCopied bytes of the current file are done, on top of done.</summary>
		void StepFileTo(long fileBytesCopied);
		bool IsAborting { get; }
		bool OpenPerformsTransfer { get; set; }
		bool ClosePerformsTransfer { get; set; }
		DialogResult MsgBox(string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton);
	}

	/// <summary>
	/// A window that follows an operation running on a worker thread: its text, its status and
	/// its progress, as a bar and in the title. The worker's calls only store what they report;
	/// a timer on the window's thread shows it, and End closes the window.
	/// </summary>
	public class ProgressWindow : Form, IProgressCallback {
		/// <summary>The title, followed by the percentage once the operation has begun.</summary>
		public string titleRoot;
		/// <summary>The window stays hidden until Begin.</summary>
		public bool bStartAsInvisible;
		public bool Aborted { get; private set; }
		public bool IsAborting { get; private set; }
		public bool OpenPerformsTransfer { get; set; }
		public bool ClosePerformsTransfer { get; set; }

		readonly object sync = new object();
		readonly ManualResetEvent handleCreated = new ManualResetEvent(false);
		string text = "", status = "";
		int minimum = 0, maximum = 100, value = 0;
		long done, total;
		volatile bool bBegun, bEnded;

		Label statusLabel = new Label { Location = new Point(12, 12), Size = new Size(396, 18) };
		Label textLabel = new Label { Location = new Point(12, 34), Size = new Size(396, 18) };
		ProgressBar bar = new ProgressBar { Location = new Point(12, 58), Size = new Size(396, 20) };
		Button cancelButton = new Button { Text = "Cancel", Location = new Point(333, 88), Size = new Size(75, 24) };
		System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };

		public ProgressWindow() {
			ClientSize = new Size(420, 124);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			ControlBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			Controls.AddRange(new Control[] { statusLabel, textLabel, bar, cancelButton });
			cancelButton.Click += (s, e) => {
				Aborted = IsAborting = true;
				cancelButton.Enabled = false;
			};
			timer.Tick += (s, e) => UpdateView();
			FormClosed += (s, e) => timer.Dispose();
		}

		public void SetStatusText(string status) {
			lock (sync)
				this.status = status;
		}

		public void Begin(int minimum, int maximum) {
			lock (sync) {
				this.minimum = minimum;
				this.maximum = maximum;
				value = minimum;
			}
			bBegun = true;
		}

		public void End() {
			bEnded = true;
		}

		public void SetText(string text) {
			lock (sync)
				this.text = text;
		}

		public void StepTo(int value) {
			lock (sync)
				this.value = value;
		}

		public void StepOneFile(long done, long total, long fileSize) {
			lock (sync) {
				this.done = done;
				this.total = total;
			}
			StepFileTo(0);
		}

		public void StepFileTo(long fileBytesCopied) {
			lock (sync)
				value = total <= 0 ? maximum : minimum + (int)((maximum - minimum) * Math.Min(done + fileBytesCopied, total) / total);
		}

		/// <summary>Shows the box over this window on the window's thread and returns the answer.</summary>
		public DialogResult MsgBox(string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton) {
			handleCreated.WaitOne();
			Func<DialogResult> show = () => FlexibleMessageBox.Show(this, text, title, buttons, icon, defaultButton);
			return InvokeRequired ? (DialogResult)Invoke(show) : show();
		}

		protected override void OnHandleCreated(EventArgs e) {
			base.OnHandleCreated(e);
			if (titleRoot == null)
				titleRoot = Text;
			Text = titleRoot;
			timer.Start();
			handleCreated.Set();
		}

		protected override void SetVisibleCore(bool visible) {
			if (visible && bStartAsInvisible) {
				if (!IsHandleCreated)
					CreateHandle();
				visible = false;
			}
			base.SetVisibleCore(visible);
		}

		void UpdateView() {
			if (bEnded) {
				Close();
				return;
			}
			if (bBegun && bStartAsInvisible) {
				bStartAsInvisible = false;
				Visible = true;
			}
			lock (sync) {
				statusLabel.Text = status;
				textLabel.Text = text;
				bar.Minimum = minimum;
				bar.Maximum = maximum;
				bar.Value = Math.Max(minimum, Math.Min(maximum, value));
				if (bBegun && maximum > minimum)
					Text = titleRoot + (100 * (bar.Value - minimum) / (maximum - minimum)) + " %";
			}
		}
	}
}
