/*
 * A small HTTP test window: the URL combo box and method box pick the request, and the editable
 * upper pane holds the body to send. The read-only lower pane shows the response. GET downloads
 * the text and also copies it into the upper pane, so it can be edited and sent back with PUT or
 * POST. The shared WebClient reports back through its completion events. Send stays disabled from
 * BeginWait until CheckArgs runs EndWait in one of those events, or until a synchronous failure is
 * caught.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Net;

namespace DuinoClient {
	public class JSEditor : Form {
		private FormMain _main;
		private Button btn_apply;
		private TextBox text_out;
		private TextBox text_in;
		private ComboBox pathSelect;
		private ComboBox methodSelect;
		private WebClient client;

		public JSEditor(FormMain main, string initAddr) {
			_main = main;

			text_out = new TextBox();
			text_out.Multiline = true;
			text_out.WordWrap = false;
			text_out.AcceptsTab = true;
			text_out.ScrollBars = ScrollBars.Both;
			text_out.Dock = DockStyle.Fill;

			text_in = new TextBox();
			text_in.ReadOnly = true;
			text_in.Multiline = true;
			text_in.WordWrap = false;
			text_in.ScrollBars = ScrollBars.Both;
			text_in.Dock = DockStyle.Fill;

			SplitContainer content = new SplitContainer();
			content.Orientation = Orientation.Horizontal;
			content.BorderStyle = BorderStyle.Fixed3D;
			content.Panel1.Controls.Add(text_out);
			content.Panel2.Controls.Add(text_in);
			content.Panel2.AutoScroll = true;
			content.Dock = DockStyle.Fill;

			Controls.Add(content);

			Controls.Add(createToolbar(string.IsNullOrEmpty(initAddr) ? "http://" : initAddr));

			Controls.Add(Buttons());

			Size = new Size(400,300);
			Text = "JSEditor";

			// One client serves all requests, and its two completion handlers are the only places
			// where a sent request ends the wait state.
			client = new WebClient();
			client.DownloadStringCompleted += client_DownloadStringCompleted;
			client.UploadStringCompleted += client_UploadStringCompleted;
		}

		private Control Buttons() {
			Button btn_cancel = new Button();
			btn_cancel.Text = "Cancel";
			btn_cancel.AutoSize = true;
			btn_cancel.Dock = DockStyle.Right;
			btn_cancel.Click += (object e, EventArgs l) => {
				this.Close();
			};

			btn_apply = new Button();
			btn_apply.Text = "Send";
			btn_apply.AutoSize = true;
			btn_apply.Dock = DockStyle.Right;
			btn_apply.Click += apply_clicked;

			return new Control() { Controls = { btn_apply, btn_cancel }, Dock = DockStyle.Bottom, Height = 30 };
		}

		private Control createToolbar(string addr) {
			Control res = new Control();

			pathSelect = new ComboBox();
			pathSelect.Text = addr;
			pathSelect.Font = new Font(pathSelect.Font.FontFamily, 10);
			pathSelect.KeyPress += pathSelect_KeyPress;


			methodSelect = new ComboBox();
			methodSelect.ImeMode = ImeMode.Disable;
			methodSelect.Items.AddRange(new string[] { "GET", "PUT", "POST" });
			// Index 0 (GET) is the one apply_clicked treats as a download. Any other entry uploads
			// text_out.
			methodSelect.SelectedIndex = 0;
			methodSelect.Font = new Font(pathSelect.Font.FontFamily, 10);
			methodSelect.FlatStyle = FlatStyle.Popup;
			methodSelect.BackColor = Color.LightGray;
			methodSelect.Dock = DockStyle.Right;

			pathSelect.Dock = DockStyle.Fill;
			
			res.Controls.Add(pathSelect);
			res.Controls.Add(methodSelect);
			res.Height = 25;
			res.Dock = DockStyle.Top;
			return res;
		}

		private void pathSelect_KeyPress(object sender, KeyPressEventArgs e) {
			// Enter sends the request, unless the drop-down is open, where Enter picks an item.
			// Handled stops the key from reaching the box.
			if (e.KeyChar == '\r' && !pathSelect.DroppedDown) {
				apply_clicked(null, null);
				e.Handled = true;
			}
		}

		private void client_UploadStringCompleted(object sender, UploadStringCompletedEventArgs e) {
			if (CheckArgs(e))
				text_in.Text = e.Result.Replace("\n", Environment.NewLine);
		}

		private void client_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e) {
			if (CheckArgs(e)) {
				text_in.Text = e.Result.Replace("\n", Environment.NewLine);
				// Copying the response into the editable pane makes a fetched script ready to
				// change and send back.
				text_out.Text = text_in.Text;
			}
		}

		/// <summary>
		/// Runs first in every completion, so the button and cursor are restored whether the
		/// request succeeded, failed or was cancelled. It returns false when there is no result to
		/// show.
		/// </summary>
		private bool CheckArgs(System.ComponentModel.AsyncCompletedEventArgs e) {
			EndWait();
			if (e.Error != null || e.Cancelled) {
				HandleExceptions(e.Error);
				return false;
			} else
				return true;
		}

		/// <summary>
		/// Both the Send button and Enter in the address box call this. Errors thrown before the
		/// async call starts, such as a malformed address in new Uri, never raise a completion
		/// event, so the catch block must end the wait itself.
		/// </summary>
		private void apply_clicked(object sender, EventArgs e) {
			try {
				BeginWait();
				if (methodSelect.SelectedIndex != 0) {
					// Uploads go with this content type, and the selected method text is used as
					// the HTTP verb.
					client.Headers.Add("Content-Type: text/js");
					client.UploadStringAsync(new Uri(pathSelect.Text), methodSelect.Text, text_out.Text);
				} else
					client.DownloadStringAsync(new Uri(pathSelect.Text));
			} catch (Exception exc) {
				EndWait();
				HandleExceptions(exc);
			}
		}

		private void BeginWait() {
			btn_apply.Enabled = false;
			Cursor = Cursors.WaitCursor;
		}

		private void EndWait() {
			btn_apply.Enabled = true;
			Cursor = Cursors.Default;
		}

		private void HandleExceptions(Exception ex) {
			MessageBox.Show(ex.Message, "an error occured:", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}

		protected override void OnClosed(EventArgs e) {
			base.OnClosed(e);
			// Disposes the form once it has closed, so each editor window is used only once.
			Finish();
		}

		private void Finish() {
			Dispose();
		}
	}
}
