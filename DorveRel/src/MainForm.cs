/*
 * Builds a small fixed-layout window for choosing a COM port, baud rate and hex file, then hands
 * the open SerialPort to a HexFileHandler whose Download runs on a background thread. The handler
 * reports back through ShowStatus and ShowComplete, which marshal onto the UI thread. The Download
 * button stays disabled and the port stays open from the start of a download until ShowComplete
 * runs.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace DorveRel
{
	/// <summary>
	/// Picks the port and the hex file, downloads it through HexFileHandler off the UI thread and
	/// shows its progress.
	/// </summary>
	public class MainForm : Form
	{
		#region Fields
		/// <summary>
		/// Indexed by the state that ShowStatus receives; slot 0 stays null because state 0 carries
		/// a progress percentage, not a text.
		/// </summary>
		private static readonly string[] stateTexts = { null, "Erase complete", "Programming complete", "CRC check passed" };

		private SerialPort port = new SerialPort();
		private TextBox portBox = new TextBox();
		private TextBox baudBox = new TextBox();
		private TextBox fileBox = new TextBox();
		private Button browseButton = new Button();
		private Button downloadButton = new Button();
		private ProgressBar progressBar = new ProgressBar();
		private Label statusLabel = new Label();
		#endregion

		#region Constructors
		public MainForm()
		{
			Text = "DorveRel";
			ClientSize = new Size(420, 135);
			Place(new Label(), "COM port", 10, 15, 75);
			Place(portBox, "3", 90, 12, 60);
			Place(new Label(), "Baud rate", 170, 15, 75);
			Place(baudBox, "115200", 250, 12, 80);
			Place(new Label(), "Hex file", 10, 45, 75);
			Place(fileBox, "", 90, 42, 240);
			Place(browseButton, "Browse...", 335, 40, 75);
			Place(downloadButton, "Download", 10, 72, 75);
			Place(progressBar, "", 90, 74, 320);
			Place(statusLabel, "", 10, 107, 400);
			browseButton.Click += BrowseClick;
			downloadButton.Click += DownloadClick;
		}
		#endregion

		#region Methods
		private void Place(Control p_control, string p_text, int x, int y, int width)
		{
			p_control.Text = p_text;
			p_control.Location = new Point(x, y);
			p_control.Width = width;
			Controls.Add(p_control);
		}

		private void BrowseClick(object sender, EventArgs e)
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				dialog.Filter = "Hex files (*.hex)|*.hex";
				if (dialog.ShowDialog(this) == DialogResult.OK)
				{
					fileBox.Text = dialog.FileName;
				}
			}
		}

		private void DownloadClick(object sender, EventArgs e)
		{
			int portNum, baud;
			// The conditions short-circuit, so the port is opened only when both numbers parse;
			// for example, a port box holding "COM3" fails the first parse and Open is never
			// called.
			if (!int.TryParse(portBox.Text, out portNum) || !int.TryParse(baudBox.Text, out baud) || !port.Open(portNum, baud))
			{
				MessageBox.Show(this, "COM" + portBox.Text + " could not be opened at " + baudBox.Text + " baud.", Text);
				return;
			}

			HexFileHandler handler = new HexFileHandler(ShowStatus, ShowComplete);
			string problem = null;
			if (!handler.Configure(fileBox.Text, ref port))
			{
				problem = "No hex file is chosen, or its name does not start with the firmware's version prefix.";
			}
			else if (!handler.Analyze())
			{
				problem = "The file holds a line that is not a hex record.";
			}
			// A setup failure after a successful Open must close the port here, since
			// ShowComplete, the other place it is closed, will not run.
			if (problem != null)
			{
				port.Close();
				MessageBox.Show(this, problem, Text);
				return;
			}

			downloadButton.Enabled = false;
			progressBar.Value = 0;
			statusLabel.Text = "Erasing";
			// A background thread does not keep the process alive if the window closes
			// mid-download.
			new Thread(handler.Download) { IsBackground = true }.Start();
		}

		private void ShowStatus(int state, int percent)
		{
			BeginInvoke((MethodInvoker)delegate
			{
				if (state == 0)
				{
					// The ProgressBar's default Maximum is 100, so larger percentages are capped
					// rather than assigned.
					progressBar.Value = Math.Min(percent, 100);
				}
				else
				{
					statusLabel.Text = stateTexts[state];
				}
			});
		}

		private void ShowComplete(bool status)
		{
			BeginInvoke((MethodInvoker)delegate
			{
				statusLabel.Text = status ? "Download passed: CRC check passed" : "Download failed: CRC check failed";
				port.Close();
				downloadButton.Enabled = true;
			});
		}
		#endregion
	}
}
