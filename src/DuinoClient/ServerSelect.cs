/*
 * Shows a dialog that finds servers by sending a one-byte broadcast probe to port 8221 through
 * UsidClient and listing each reply as a name and a URL. Replies come in through DataReceived,
 * which deserializes a ResponseMessage, builds the URL and hands it to AppendServer on the UI
 * thread. Reload clears the list and sends three probes one second apart using a WinForms timer.
 * Apply or a double-click passes the selected URL to FormMain.SetPath and closes the form. Closing
 * stops the client and any running timer, then disposes the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using MonoMobile.Dialogs.Remote.Discovery;
using HttpExplorer.Properties;
using System.Net;

namespace DuinoClient
{
    public class ServerSelect : Form
    {
        ListView listView;
        FormMain _main;
        UsidClient uclient;
        Button btn_apply;
        Button btn_reload;

        public ServerSelect(FormMain main)
        {
            _main = main;
            listView = new ListView();
            listView.Dock = DockStyle.Fill;
            listView.View = System.Windows.Forms.View.Details;
            listView.FullRowSelect = true;
            listView.Sorting = System.Windows.Forms.SortOrder.None;
            listView.MultiSelect = false;
            listView.Columns.Add("Name", 150, System.Windows.Forms.HorizontalAlignment.Left);
            listView.Columns.Add("IP Address", 150, System.Windows.Forms.HorizontalAlignment.Left);
            base.Controls.Add(listView);
            base.Controls.Add(Buttons());

            listView.SelectedIndexChanged += new EventHandler(listView_SelectedIndexChanged);
            listView.DoubleClick += new EventHandler(listView_DoubleClick);

            this.Size = new System.Drawing.Size(350, 200);
            this.Text = "Server found:";
            this.uclient = new UsidClient();
            this.uclient.EnableBroadcast = true;
            this.uclient.DataReceived += new DataReceivedHandler(DataReceived);
            this.uclient.Start();

            // One probe is sent as soon as the form is built; after that, only Reload sends more.
            uclient.SendTo(Settings.Default.BroadcastAddress, 8221, new byte[1]);
        }

        void listView_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Apply needs exactly one selected row; with MultiSelect off, this means any selection
            // at all.
            btn_apply.Enabled = (listView.SelectedIndices.Count == 1);
        }

        Control Buttons()
        {
            Button btn = new Button();
            btn.Text = "Cancel";
            btn.AutoSize = true;
            btn.Dock = DockStyle.Right;
            btn.Click += (s, e) => { Close(); };

            btn_apply = new Button();
            btn_apply.Text = "Apply";
            btn_apply.AutoSize = true;
            btn_apply.Dock = DockStyle.Right;
            btn_apply.Enabled = false;
            // Apply reuses the double-click handler, so both ways of confirming commit the same
            // selected row.
            btn_apply.Click += listView_DoubleClick;

            btn_reload = new Button();
            btn_reload.Text = "reload";
            btn_reload.AutoSize = true;
            btn_reload.Dock = DockStyle.Left;
            btn_reload.Click += btn_reload_Click;

            return new Control()
            { 
                Controls = { btn_apply, btn, btn_reload}, 
                Dock = DockStyle.Bottom,
                Height = 30,
                IsAccessible = false
            };
        }

        private void btn_reload_Click(object sender, EventArgs e)
        {
            listView.Items.Clear();
            // The immediate call below takes tickCount from 3 to 2, and the ticks at one and two
            // seconds take it to 1 and then 0. That makes three probes in all before the timer
            // stops and Reload is enabled again.
            tickCount = 3;

            btn_reload.Enabled = false;
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 1000;
            timer.Tick += new EventHandler(timer_Tick);
            timer_Tick(null, null);
            timer.Start();
        }

        int tickCount;
        System.Windows.Forms.Timer timer;

        private void timer_Tick(object sender, EventArgs e)
        {
            uclient.SendTo(Settings.Default.BroadcastAddress, 8221, new byte[1]);
            // Once timer is null, this method only sends a probe and touches no timer state.
            if (timer != null)
            {
                if (--tickCount <= 0)
                {
                    timer.Stop();
                    timer.Dispose();
                    timer = null;
                    btn_reload.Enabled = true;
                }
            }
        }

        void listView_DoubleClick(object sender, EventArgs e)
        {
            if (listView.SelectedItems.Count > 0)
            {
                ListViewItem item = listView.SelectedItems[0];
                // Column 1 holds the URL built in DataReceived, not the description.
                _main.SetPath(item.SubItems[1].Text);
                Close();
            }
        }

        public void DataReceived(object sender, DataReceivedEventArgs e)
        {
            ResponseMessage msg = (ResponseMessage)SerializerHelpers.Deserialize(e.Data, typeof(ResponseMessage));
            string url = "http://" + msg.IPAddress + ((msg.IPPort != 80) ? (":" + msg.IPPort) : "") + "/";
            // UsidClient can raise this off the UI thread, so the ListView update is marshalled
            // with Invoke.
            if (this.InvokeRequired)
            {
                Action<string, string> act = AppendServer;
                this.Invoke(act, msg.Description, url);
            }
            else
            {
                AppendServer(msg.Description, url);
            }
        }

        private void AppendServer(string description, string url)
        {
            // Repeated probes bring repeated replies, so a row whose description and URL both
            // match is skipped.
            foreach (ListViewItem item in listView.Items)
            {
                var sub = item.SubItems;
                if (sub[0].Text == description && sub[1].Text == url)
                    return;
            }

            ListViewItem lvitem = new ListViewItem(new string[] { description, url });
            listView.Items.Add(lvitem);
            // The first row added is selected automatically, which raises SelectedIndexChanged and
            // so enables Apply.
            if (listView.SelectedIndices.Count == 0)
            {
                lvitem.Selected = true;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Finish();
        }

        private void Finish()
        {
            // The client is stopped before the form is disposed, so no further replies are
            // appended.
            this.uclient.Stop();
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }
            Dispose();
        }
    }
}
