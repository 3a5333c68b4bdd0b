/*
 * A file explorer window that browses local folders or a remote server through FSReader, with a
 * folder tree on the left and the selected folder's contents in a list on the right. The
 * constructor wires the reader's callbacks, and every child control is built later in the Load
 * handler. Navigation runs from the path combo box to a fresh tree root, whose selection asks the
 * reader for a listing. The reader answers through its Result delegate, and _nodeToExp and _setLV
 * decide whether that answer fills a tree node, the list, or both. Rename, new folder, paste and
 * delete swap Result for their own handler and put DefaultResultHandle back when it fires, while
 * _skipReload suppresses the reload that the code's own text changes and expansions would start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Drawing;
using System.Collections.Specialized;

namespace DuinoClient
{
    public class FormMain : Form
    {
        ListView listView;
        TreeView treeView;
        ToolStripProgressBar progress;
        ToolStripStatusLabel label;
        Button stop;
        /// <summary>
        /// Does the listing, rename, new-folder, copy, paste and delete work and reports back
        /// through the delegates set in the constructor and createStatusBar; only one Result
        /// handler is assigned at a time.
        /// </summary>
        FSReader reader;
        ComboBox pathSelect;

        /// <summary>
        /// Tree node that the next DefaultResultHandle call fills with subfolders; it is reset to
        /// null once used, so a result with no pending node leaves the tree alone.
        /// </summary>
        TreeNode _nodeToExp;
        /// <summary>
        /// List item created by StartInsertNewFolder whose name has not yet been confirmed by the
        /// reader; null when no new folder is pending.
        /// </summary>
        ListViewItem newItem;
        /// <summary>
        /// _isWaiting records that BeginWait has locked the UI; _setLV asks the next default result
        /// to refill the list; _skipReload makes pathSelect_SelectedIndexChanged and
        /// treeView_BeforeExpand return without loading while the code itself changes the path text
        /// or expands a node.
        /// </summary>
        bool _isWaiting, _setLV, _skipReload;
        /// <summary>
        /// Name sent with the last rename or new-folder request, kept so Upload_8_3_Name can offer
        /// a replacement for it when the server rejects it.
        /// </summary>
        string _newName;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets only size, title and the Load hook; all child controls are created afterwards in
        /// frmMain_Load.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(700, 400);
            this.Name = "Form1";
            this.Text = "DuinoExplorer";
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.ResumeLayout(false);
        }

        private System.ComponentModel.IContainer components = null;

        public FormMain()
        {
            InitializeComponent();

            // The reader must exist before Load runs, because createAddressInp reads the history
            // from it and createStatusBar assigns its DoStep delegate.
            reader = new FSReader();
            // The reader calls IsRemote with an expected count to lock the UI and size the
            // progress bar, and Result receives each answer until a command swaps the handler.
            reader.IsRemote = BeginWait;
            reader.Exceptions = HandleExceptions;
            reader.Result = DefaultResultHandle;
            reader.SetClipboardFileList = Clipboard.SetFileDropList;
        }

        //Event handlers

        private void frmMain_Load(object sender, System.EventArgs e)
        {
            this.SuspendLayout();

            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            Control fileView = createFileView(resources);
            Control addressInp = createAddressInp(resources);
            ToolStrip mainMenu = createMainMenu();
            Control statusBar = createStatusBar();

            addressInp.Dock = DockStyle.Top;
            fileView.Dock = DockStyle.Fill;
            statusBar.Dock = DockStyle.Bottom;

            // The filling view is added first because WinForms docks later-added controls first,
            // so the menu, address row and status bar claim their edges and the file view gets the
            // space left over.
            this.Controls.Add(fileView);
            this.Controls.Add(mainMenu);
            this.Controls.Add(addressInp);
            this.Controls.Add(statusBar);

            this.ResumeLayout(false);
            // Picks the second history entry, or the first when there is only one: three entries
            // give index 1, one entry gives 0, none gives -1. Moving the index off -1 raises
            // pathSelect_SelectedIndexChanged, which loads the first listing.
            pathSelect.SelectedIndex = Math.Min(1, pathSelect.Items.Count - 1);
        }

        private Control createFileView(System.ComponentModel.ComponentResourceManager resources)
        {
            SplitContainer content = new SplitContainer();
            content.BorderStyle = BorderStyle.Fixed3D;

            treeView = new TreeView();
            treeView.Dock = DockStyle.Fill;
            treeView.HideSelection = false;
            treeView.AfterSelect += treeView_AfterSelect;
            treeView.BeforeExpand += treeView_BeforeExpand;

            ImageList treeImg = new ImageList();
            // Image 0 is the folder icon used by every node; image 1 is the server icon that
            // pathSelect_SelectedIndexChanged gives a remote root.
            treeImg.Images.Add((Bitmap)resources.GetObject("dir"));
            treeImg.Images.Add((Bitmap)resources.GetObject("web"));
            treeView.ImageList = treeImg;
            treeView.ImageIndex = 0;

            listView = new ListView();
            listView.Dock = DockStyle.Fill;

            listView.View = View.Details;
            listView.FullRowSelect = true;
            listView.Sorting = SortOrder.None;

            // Files fill all three columns and folders only Name and Date; IsDir relies on that
            // sub-item count.
            listView.Columns.Add("Name", 200, HorizontalAlignment.Left);
            listView.Columns.Add("Date", 120, HorizontalAlignment.Left);
            listView.Columns.Add("Size", 80, HorizontalAlignment.Right);

            //ImageList for Large and SmallImageLists
            ImageList img = new ImageList();
            ImageList lvLargeImg = new ImageList();

            // Index 0 is the file image and index 1 the folder image in both lists, matching the
            // indices SetListview and StartInsertNewFolder pass.
            Bitmap bm = (Bitmap)resources.GetObject("file");
            img.Images.Add(bm);
            lvLargeImg.Images.Add(bm);

            bm = (Bitmap)resources.GetObject("dir");
            img.Images.Add(bm);
            lvLargeImg.Images.Add(bm);

            lvLargeImg.ImageSize = new Size(50, 50);
            listView.LargeImageList = lvLargeImg;
            listView.SmallImageList = img;

            // Label edits finish both renaming and naming a new folder; listView_AfterLabelEdit
            // tells the two apart.
            listView.AfterLabelEdit += listView_AfterLabelEdit;
            listView.LabelEdit = true;
            listView.MouseUp += delegate(object s, MouseEventArgs e)
            { if (e.Button == MouseButtons.Right) ShowContextMenu(); };
            listView.KeyDown += listView_KeyDown;
            listView.DoubleClick += listView_DoubleClick;

            content.Panel1.Controls.Add(treeView);
            content.Panel2.Controls.Add(listView);

            return content;
        }

        private Control createStatusBar()
        {
            StatusStrip statusBar = new StatusStrip();

            progress = new ToolStripProgressBar();
            progress.Alignment = ToolStripItemAlignment.Right;
            progress.Visible = false;
            progress.Step = 1;
            // The reader advances the bar by one step per call; BeginWait resets it to zero and
            // sets its maximum.
            reader.DoStep = progress.PerformStep;

            label = new ToolStripStatusLabel();
            label.Width = 350;
            label.AutoSize = false;
            label.BorderSides = ToolStripStatusLabelBorderSides.All;
            label.BorderStyle = Border3DStyle.Sunken;
            label.TextAlign = ContentAlignment.MiddleLeft;

            statusBar.Items.Add(label);
            statusBar.Items.Add(progress);
            statusBar.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;

            return statusBar;
        }

        private Control createAddressInp(System.ComponentModel.ComponentResourceManager resources)
        {
            Control pathInput = new Control();

            //back-Button
            Button goBack = new Button();
            goBack.Image = (Bitmap)resources.GetObject("back");
            goBack.AutoSize = true;
            goBack.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            goBack.Dock = System.Windows.Forms.DockStyle.Left;
            goBack.Click += new System.EventHandler(this.goBack_Click);

            //up-Button
            Button goUp = new Button();
            goUp.Image = (Bitmap)resources.GetObject("up");
            goUp.AutoSize = true;
            goUp.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            goUp.Dock = System.Windows.Forms.DockStyle.Left;
            goUp.Click += new System.EventHandler(this.goUp_Click);

            //pathInput
            pathSelect = new ComboBox();
            pathSelect.Dock = System.Windows.Forms.DockStyle.Fill;
            // Falls back to the reader's default paths when it returns no saved history.
            pathSelect.Items.AddRange(reader.ReadHistory() ?? FSReader.DefaultPathes);
            pathSelect.Font = new System.Drawing.Font(pathSelect.Font.FontFamily, 12F);
            pathSelect.KeyDown += new System.Windows.Forms.KeyEventHandler(this.pathSelect_KeyDown);
            pathSelect.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.pathSelect_KeyPress);
            pathSelect.Dock = System.Windows.Forms.DockStyle.Fill;
            pathSelect.SelectedIndexChanged += new System.EventHandler(this.pathSelect_SelectedIndexChanged);

            //redo-Button
            Button reDo = new Button();
            reDo.Image = (Bitmap)resources.GetObject("reload");
            reDo.AutoSize = true;
            reDo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            reDo.Dock = System.Windows.Forms.DockStyle.Right;
            reDo.Click += new System.EventHandler(this.redo_Click);

            //stop-Button
            stop = new Button();
            stop.Image = (Bitmap)resources.GetObject("stop");
            stop.Click += stop_Click;
            stop.Enabled = false;
            stop.AutoSize = true;
            stop.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            stop.Dock = System.Windows.Forms.DockStyle.Right;

            //server selector
            Button serverSelect = new Button();
            serverSelect.Image = (Bitmap)resources.GetObject("web");
            serverSelect.AutoSize = true;
            serverSelect.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            serverSelect.Dock = System.Windows.Forms.DockStyle.Right;
            // The dialog is shown modeless with this form as owner, so the main window stays
            // usable while it is open.
            serverSelect.Click += (e, l) => {
                ServerSelect dlg = new ServerSelect(this);
                dlg.Show(this);
            };

            // pathSelect is added first so it fills whatever width the left- and right-docked
            // buttons leave.
            pathInput.Controls.Add(pathSelect);
            pathInput.Controls.Add(goUp);
            pathInput.Controls.Add(goBack);
            pathInput.Controls.Add(reDo);
            pathInput.Controls.Add(stop);
            pathInput.Controls.Add(serverSelect);

            pathInput.Height = 30;
            return pathInput;
        }

        private void goUp_Click(object sender, EventArgs e)
        {
            // A null parent means there is nothing above the current path, and the button then
            // does nothing.
            string parent = reader.GetParentDir(pathSelect.Text);
            if (parent != null)
            {
                // The text is set with _skipReload on so the change handler returns early, and the
                // handler is then called directly, giving exactly one reload whether or not the
                // text change raised the event.
                _skipReload = true;
                pathSelect.Text = parent;
                _skipReload = false;
                pathSelect_SelectedIndexChanged(pathSelect, null);
            }
        }

        private void goBack_Click(object sender, EventArgs e)
        {
            // LastUrl gives the previous location; null leaves the view unchanged, otherwise the
            // reload is done as in goUp_Click.
            string url = reader.LastUrl();
            if (url != null)
            {
                _skipReload = true;
                pathSelect.Text = url;
                _skipReload = false;
                pathSelect_SelectedIndexChanged(pathSelect, null);
            }
        }

        private ToolStrip createMainMenu()
        {
            //View
            ToolStripDropDownButton view = new ToolStripDropDownButton("View");

            // These texts must match the cases in menu_view_ItemClicked.
            string[] lvStyle = new string[] { "Tile", "LargeIcon", "SmallIcon", "List", "Details" };
            foreach (string style in lvStyle)
                view.DropDownItems.Add(style);

            view.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.menu_view_ItemClicked);

            //Edit
            ToolStripDropDownButton edit = new ToolStripDropDownButton("Edit");

            ToolStripButton cop = new ToolStripButton("Copy", null, DoCopy);
            ToolStripButton ins = new ToolStripButton("Paste", null, DoPaste);
            ToolStripButton cut = new ToolStripButton("Cut", null, DoCut);
            ToolStripButton del = new ToolStripButton("Delete", null, DoDelete);
            ToolStripButton newFolder = new ToolStripButton("New Folder", null, StartInsertNewFolder);
            // Starts an in-place edit of the first selected item; the new name is handled in
            // listView_AfterLabelEdit.
            ToolStripButton ren = new ToolStripButton("Rename", null, (s, e) =>
             { listView.SelectedItems[0].BeginEdit(); });

            edit.DropDownItems.AddRange(new ToolStripItem[]{
            cop, cut, ins, del, new ToolStripSeparator(), newFolder, ren
            });

            // Enabled states are recomputed every time the menu opens, from the current selection
            // and clipboard; Cut stays disabled because DoCut only offers a copy.
            edit.DropDownOpening += delegate(object s, EventArgs e)
            {
                EditArgs args = GetMenuArgs();
                cop.Enabled = args.Copy;
                ins.Enabled = args.FilesAvailable;
                cut.Enabled = false;
                del.Enabled = args.Delete;
                ren.Enabled = args.Rename;
            };
            //Commands
            ToolStripDropDownButton commands = new ToolStripDropDownButton("Commands");

            //JSON-editor
            ToolStripButton jsedit = new ToolStripButton("Json Editor");
            jsedit.Click += (e, l) => {
                string path = reader.IsRemotePath(pathSelect.Text) ? pathSelect.Text : "http://";
                JSEditor dlg = new JSEditor(this, path);
                dlg.Show(this);
            };
            commands.DropDownItems.Add(jsedit);
            jsedit.Size = new System.Drawing.Size(70, 20);

            //about
            ToolStripButton about = new ToolStripButton("About");
            about.Click += menu_about_Click;

            return new ToolStrip(new ToolStripItem[] { view, edit, commands, about });
        }

        private void menu_about_Click(object sender, EventArgs e)
        {
            // A small modeless dialog built by hand; its OK button both closes and disposes it.
            Form dlg = new Form();
            Button bt = new Button();
            bt.Text = "OK";
            bt.Location = new Point(180, 230);
            Label lb = new Label();
            lb.Dock = DockStyle.Top;
            lb.AutoSize = true;
            lb.TextAlign = ContentAlignment.MiddleCenter;
            lb.Text = "\n\n\n\nDuinoExplorer\n\n\n" +
                "         Copyright (C) 2013 by Jan Example && Max Sample\n\n\n";

            var ll = new LinkLabel();
            ll.Text = "http://duinoexplorer.example/";
            ll.TextAlign = ContentAlignment.MiddleCenter;
            ll.Dock = DockStyle.Top;
            ll.LinkClicked += (s1, e1) =>
            {
                // The link text is handed to the shell, which opens it with its default handler.
                System.Diagnostics.Process.Start(ll.Text);
            };

            dlg.Controls.Add(bt);
            dlg.Controls.Add(ll);
            dlg.Controls.Add(lb);
            dlg.AcceptButton = bt;
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.Text = "About DuinoExplorer";
            dlg.MaximizeBox = false;
            dlg.Show();
            bt.Click += (s1, e1) =>
            {
                dlg.Close();
                dlg.Dispose();
            };
        }

        private void pathSelect_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_skipReload) return;
            //set TreeView
            treeView.BeginUpdate();
            // The tree is rebuilt from scratch with the path text as its only root.
            treeView.Nodes.Clear();
            string path = pathSelect.Text;
            bool remote = reader.IsRemotePath(path);
            // Remote paths use '/' and local ones the platform separator; TreeNode.FullPath joins
            // node texts with it, so a local root D:\data with child old gives D:\data\old.
            char seps = remote ? '/' : Path.DirectorySeparatorChar;
            treeView.PathSeparator = seps.ToString();

            // A bare drive such as D: (length 2) becomes D:\ so it names the drive root; any
            // longer or remote path has trailing separators trimmed so FullPath does not double
            // them.
            if (!remote && path.Length <= 3)
            {
                if (path.Last() == ':') path += '\\';
            }
            else path = path.TrimEnd('/', '\\');

            _nodeToExp = treeView.Nodes.Add(path);

            if (remote)
            {
                _nodeToExp.ImageIndex = 1;
                _nodeToExp.SelectedImageIndex = 1;
            }
            // An empty child gives the root an expand arrow before its contents are known;
            // IsNodeLoaded reads this single empty child as not loaded.
            _nodeToExp.Nodes.Add("");
            treeView.EndUpdate();

            // Selecting the root raises treeView_AfterSelect, which requests the listing and marks
            // both root and list to be filled. The following expand runs with _skipReload on, so
            // treeView_BeforeExpand does not request the same folder again.
            treeView.SelectedNode = _nodeToExp;
            _skipReload = true;
            treeView.SelectedNode.Expand();
            _skipReload = false;
        }

        private void treeView_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            if (!_skipReload)
            {
                // Expanding any other node requests only its subfolders: _nodeToExp is set but
                // _setLV is left unchanged, so the list is not refilled for this expansion.
                _nodeToExp = e.Node;
                reader.GetDirInfo(_nodeToExp.FullPath);
            }
        }

        private void treeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            e.Node.EnsureVisible();
            // The list is emptied at once, and _setLV and _nodeToExp make the coming result
            // refresh both the list and this node's children. The path text is written with
            // _skipReload on so the combo box does not rebuild the tree around the node just
            // selected.
            listView.Items.Clear();
            _setLV = true;
            _nodeToExp = e.Node;
            _skipReload = true;
            pathSelect.Text = e.Node.FullPath;
            _skipReload = false;

            reader.GetDirInfo(pathSelect.Text);
        }

        private void redo_Click(object sender, EventArgs e)
        {
            // Reloads the current folder into the list and the selected tree node; rename, paste
            // and 422 handling call it to bring the view back in line after a change.
            listView.Items.Clear();
            _setLV = true;
            _nodeToExp = treeView.SelectedNode;
            reader.GetDirInfo(pathSelect.Text);
        }

        private void stop_Click(object sender, EventArgs e)
        {
            // Stops the reader and unlocks the UI at once instead of waiting for a result.
            reader.Cancel();
            EndWait();
        }

        //Path stringsCollection&input event handlers:
        private void pathSelect_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Enter commits the typed text only while the drop-down is closed; with it open the
            // key is left to the combo box for picking an entry.
            if (e.KeyChar == '\r' && !pathSelect.DroppedDown)
            {
                SetPath(pathSelect.Text);
                e.Handled = true;
            }
        }

        private void pathSelect_KeyDown(object sender, KeyEventArgs e)
        {
            // Delete inside the open drop-down removes the highlighted history entry. _skipReload
            // keeps the index change from loading a folder, the index is pulled back if it now
            // points past the end, the list reopens if entries remain, and the shortened history
            // is saved.
            if (e.KeyCode == Keys.Delete && pathSelect.DroppedDown && pathSelect.SelectedIndex >= 0)
            {
                _skipReload = true;
                pathSelect.Items.RemoveAt(pathSelect.SelectedIndex);
                _skipReload = false;
                e.Handled = true;
                pathSelect.DroppedDown = false;
                if (pathSelect.SelectedIndex >= pathSelect.Items.Count)
                    pathSelect.SelectedIndex -= 1;
                if (pathSelect.Items.Count > 0)
                    pathSelect.DroppedDown = true;
                reader.SaveHistory(GetHistory());
            }
        }

        private void menu_view_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            switch (e.ClickedItem.Text)
            {
                case "Tile":
                    listView.View = View.Tile;
                    break;
                case "LargeIcon":
                    listView.View = View.LargeIcon;
                    break;
                case "SmallIcon":
                    listView.View = View.SmallIcon;
                    break;
                case "List":
                    listView.View = View.List;
                    break;
                case "Details":
                    listView.View = View.Details;
                    break;
                default:
                    break;
            }
        }

        private void listView_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+C, Ctrl+V and Ctrl+X run the same commands as the menus; Delete and Enter act
            // with or without Ctrl, and Enter behaves like a double click.
            if (e.Control)
            {
                if (e.KeyCode == Keys.C) DoCopy(sender, null);
                if (e.KeyCode == Keys.V) DoPaste(sender, null);
                if (e.KeyCode == Keys.X) DoCut(sender, null);
            }
            if (e.KeyCode == Keys.Delete) DoDelete(sender, null);
            if (e.KeyCode == Keys.Return) listView_DoubleClick(listView, null);
        }

        private void listView_DoubleClick(object sender, EventArgs e)
        {
            // Acts on the focused item, which need not be among the selected ones.
            ListViewItem item = listView.FocusedItem;
            if (item != null)
            {
                if (IsDir(item))
                {
                    // The expand runs with _skipReload on, so treeView_BeforeExpand requests
                    // nothing; the children shown are those put there by the selected node's last
                    // listing.
                    if (!treeView.SelectedNode.IsExpanded)
                    {
                        _skipReload = true;
                        treeView.SelectedNode.Expand();
                        _skipReload = false;
                    }
                    // Selecting the matching child raises treeView_AfterSelect, which loads it; if
                    // no child has that name nothing happens.
                    TreeNode node = TopChildNode(treeView.SelectedNode, item.Text);

                    if (node != null)
                        treeView.SelectedNode = node;
                }
                else
                {
                    // Files are opened by the shell with their default handler, and any exception
                    // from starting them is swallowed.
                    var path = treeView.SelectedNode.FullPath + treeView.PathSeparator + item.Text;
                    try
                    {
                        System.Diagnostics.Process.Start(path);
                    }
                    catch (Exception) { /* this is no error */ }
                }
            }
        }

        //NewFolder and Rename
        private void listView_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            // A pending new-folder item is forgotten when a different item is edited with an
            // actual label, so that edit is treated as a rename.
            if (newItem != null && listView.Items[e.Item] != newItem && e.Label != null)
                newItem = null;

            if (newItem != null && listView.Items[e.Item] == newItem) InsertNewFolder(e);
            else
            {
                // The edit is cancelled so the item keeps its old text; RenameResultHandle writes
                // the new name only once the reader answers.
                e.CancelEdit = true;
                RenameItem(e);
            }
        }

        private void InsertNewFolder(LabelEditEventArgs e)
        {
            // An empty label drops the new item. A null label, which WinForms passes when the text
            // was left unchanged or the edit was cancelled, keeps the default name NewFolder.
            if (e.Label == "")
            {
                listView.Items.RemoveAt(e.Item);
                newItem = null;
            }
            else
            {
                _newName = e.Label ?? newItem.Text;
                // The target path is built from the selected tree node, e.g. node D:\data with
                // name New gives D:\data\New.
                string url = treeView.SelectedNode.FullPath + treeView.PathSeparator + _newName;
                // RenameResultHandle takes the answer and restores the default handler afterwards.
                reader.Result = RenameResultHandle;
                reader.InsertNewFolder(url);
            }
        }

        private void RenameItem(LabelEditEventArgs e)
        {
            // An empty or unchanged name starts no request, and the cancelled edit leaves the item
            // as it was.
            if (!string.IsNullOrEmpty(e.Label))
            {
                string old_name = listView.Items[e.Item].Text;

                if (old_name != e.Label)
                {
                    old_name = treeView.SelectedNode.FullPath + treeView.PathSeparator + old_name;
                    reader.Result = RenameResultHandle;
                    _newName = e.Label;
                    reader.Rename(old_name, e.Label);
                }
            }
        }

        /// <summary>
        /// Result handler for both new folder and rename: a string answer is the new name or path,
        /// any other value counts as failure.
        /// </summary>
        private void RenameResultHandle(object obj)
        {
            string str = obj as string;
            if (str == null)
            {
                // On failure a pending new-folder item is taken out of the list; a renamed item
                // needs nothing, since its edit was cancelled.
                if (newItem != null)
                    listView.Items.Remove(newItem);
            }
            else
            {
                TreeNode node = treeView.SelectedNode;
                if (newItem != null)
                {
                    // str is the whole path
                    str = str.Substring(str.LastIndexOf(treeView.PathSeparator) + 1);

                    // The Substring above keeps the text after the last separator, so D:\data\New
                    // gives New. A node still holding only its placeholder is left alone and gets
                    // the folder from the reader when it is next expanded.
                    if (IsNodeLoaded(node))
                        node.Nodes.Add(str);

                    newItem = null;
                }
                else
                {
                    // A rename sets the first selected item, and the tree child carrying the same
                    // old text, to the returned name.
                    var itm = listView.SelectedItems[0];
                    var nd = TopChildNode(node, itm.Text);
                    if (nd != null) nd.Text = str;
                    itm.Text = str;
                    _newName = null;
                }
            }
            // The default handler goes back before the reload so the listing from redo_Click
            // passes through DefaultResultHandle.
            reader.Result = DefaultResultHandle;

            EndWait();
            // A non-null answer reloads the current folder; a failed one does not.
            if (obj != null)
                redo_Click(null, null);
        }

        //Result Handle:
        private void DefaultResultHandle(object obj)
        {
            // A result that is not a list becomes null: the pending tree node is then emptied and
            // the list stays as it is.
            List<FileSystemItem> res = obj as List<FileSystemItem>;

            //Treeview
            if (_nodeToExp != null)
            {
                SetTreeview(_nodeToExp, res);
                _nodeToExp = null;
            }

            //File list
            if (_setLV)
            {
                SetListview(res);
                _setLV = false;
            }

            if (_isWaiting) EndWait();
        }

        private void SetTreeview(TreeNode node, List<FileSystemItem> res)
        {
            treeView.BeginUpdate();

            // Old children, placeholder included, are replaced by one node per folder, each with
            // its own empty placeholder so it can be expanded and loaded later; files never enter
            // the tree.
            node.Nodes.Clear();
            if (res != null)
                foreach (FileSystemItem di in res)
                {
                    if (di.IsDir)
                    {
                        var x = node.Nodes.Add(di.Name);
                        x.Nodes.Add("");
                    }
                }
            treeView.EndUpdate();
        }

        private void SetListview(List<FileSystemItem> res)
        {
            if (res != null)
            {
                listView.BeginUpdate();
                foreach (FileSystemItem fi in res)
                {
                    ListViewItem item;
                    // Files get three sub-items and image 0, folders two sub-items and image 1;
                    // IsDir depends on that difference.
                    if (!fi.IsDir)
                        item = new ListViewItem(
                            new string[] { fi.Name, fi.Date, fi.Size }, 0);
                    else
                        item = new ListViewItem(
                            new string[] { fi.Name, fi.Date }, 1);
                    listView.Items.Add(item);
                }
                listView.EndUpdate();
            }
        }

        /// <summary>
        /// For folders, the tree child with the same name under the selected node is removed too,
        /// so the tree stays consistent with the list.
        /// </summary>
        private void RemoveItems(ListView.SelectedListViewItemCollection items)
        {
            listView.BeginUpdate();
            foreach (ListViewItem item in items)
            {
                listView.Items.Remove(item);
                if (IsDir(item))
                {
                    TreeNode node = TopChildNode(treeView.SelectedNode, item.Text);
                    if (node != null)
                        treeView.SelectedNode.Nodes.Remove(node);
                }
            }
            listView.EndUpdate();
        }

        private TreeNode TopChildNode(TreeNode parent, string text)
        {
            // Searches direct children only; the first exact, case-sensitive text match wins, and
            // null comes back when none matches.
            foreach (TreeNode nd in parent.Nodes)
            {
                if (nd.Text == text)
                {
                    return nd;
                }
            }
            return null;
        }

        private void HandleExceptions(Exception ex)
        {
            // Web errors are handled here: a cancelled request only changes the status text, and
            // HTTP 422 is treated as a rejected name. Every other exception, other web errors
            // included, falls through to a message box with message and stack trace.
            bool handled = false;
            if (ex is WebException)
            {
                handled = true;
                if ((ex as WebException).Status == WebExceptionStatus.RequestCanceled)
                    label.Text = "cancelled";
                else if ((ex as WebException).Response is HttpWebResponse &&
                    ((ex as WebException).Response as HttpWebResponse).StatusCode ==
                        (HttpStatusCode)422)
                {
                    label.Text = "bad filename";
                    // When the reader attached the offending path in Data, the user is told and
                    // the folder reloaded; otherwise the rejected name is retried under a new one.
                    if (ex.Data.Contains("Path"))
                    {
                        var path = ex.Data["Path"].ToString();
                        System.Windows.Forms.MessageBox.Show("A part of the path:\n" + path +
                            "\nis an invalid name",
                            "Exception",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // reload to put back
                        redo_Click(null, null);
                    }
                    else
                        Upload_8_3_Name();
                }
                else handled = false;
            }
            if (!handled)
            {
                MessageBox.Show(ex.Message + ex.StackTrace, "Exception",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        //From ServerRes422 Exception
        private void Upload_8_3_Name()
        {
            // RenameDialog proposes a replacement for the rejected _newName; a blank or null
            // answer ends the attempt.
            _newName = RenameDialog.GetGuess(this, _newName);
            if (!string.IsNullOrWhiteSpace(_newName))
            {
                // With no pending new folder and exactly one selected item, the request is
                // repeated as a rename of that item; otherwise it is repeated as creating a folder
                // with the new name.
                if (newItem == null && listView.SelectedItems.Count == 1)
                {
                    var path = treeView.SelectedNode.FullPath + treeView.PathSeparator + listView.SelectedItems[0].Text;
                    reader.Result = RenameResultHandle;
                    reader.Rename(path, _newName);
                }
                else
                {
                    var fn = treeView.SelectedNode.FullPath + treeView.PathSeparator + _newName;
                    reader.Result = RenameResultHandle;
                    reader.InsertNewFolder(fn);
                }
            }
        }

        /// <summary>
        /// Called by the reader through IsRemote. A count above zero becomes the progress maximum,
        /// and zero or less keeps the previous one. The tree and path box are disabled so no new
        /// navigation starts while waiting, and Stop is enabled.
        /// </summary>
        public void BeginWait(int cnt)
        {
            _isWaiting = true;
            stop.Enabled = true;
            label.Text = "loading ...";
            progress.Value = 0;
            if (cnt > 0) progress.Maximum = cnt;
            progress.Visible = true;
            treeView.UseWaitCursor = true;
            listView.UseWaitCursor = true;
            treeView.Enabled = false;
            pathSelect.Enabled = false;
        }

        /// <summary>
        /// Undoes BeginWait once; further calls do nothing until BeginWait runs again.
        /// </summary>
        public void EndWait()
        {
            if (_isWaiting)
            {
                _isWaiting = false;
                progress.Visible = false;
                stop.Enabled = false;
                label.Text = "";
                treeView.UseWaitCursor = false;
                listView.UseWaitCursor = false;
                treeView.Enabled = true;
                pathSelect.Enabled = true;
            }
        }

        /// <summary>
        /// A fresh menu is built on each right click, with the same items and enabling rules as the
        /// Edit menu; listView_KeyDown handles the matching keys.
        /// </summary>
        private void ShowContextMenu()
        {
            //Edit & New Folder
            EditArgs args = GetMenuArgs();
            ToolStripMenuItem cop = new ToolStripMenuItem("Copy", null, DoCopy, Keys.C | Keys.Control);
            cop.Enabled = args.Copy;

            ToolStripMenuItem ins = new ToolStripMenuItem("Paste", null, DoPaste, Keys.V | Keys.Control);
            ins.Enabled = args.FilesAvailable;

            ToolStripMenuItem cut = new ToolStripMenuItem("Cut", null, DoCut, Keys.X | Keys.Control);
            cut.Enabled = false;

            ToolStripMenuItem del = new ToolStripMenuItem("Delete", null, DoDelete, Keys.Delete);
            del.Enabled = args.Delete;

            ToolStripMenuItem newFolder = new ToolStripMenuItem("New Folder", null, StartInsertNewFolder);

            ToolStripMenuItem ren = new ToolStripMenuItem("Rename", null, (s, e) =>
            { listView.SelectedItems[0].BeginEdit(); });
            ren.Enabled = args.Rename;

            ContextMenuStrip menu = new ContextMenuStrip()
            {
                Items = { cop, cut, ins, del, new ToolStripSeparator(), newFolder, ren }
            };

            // The mouse position is converted to form coordinates because the menu is shown
            // relative to this form.
            menu.Show(this, PointToClient(Control.MousePosition));
        }

        private void DoCopy(object sender, EventArgs e)
        {
            // Nothing is copied when the list has no selection.
            var col = SelectionToFiles();
            if (col != null) reader.DoCopy(col);
        }

        private void DoPaste(object sender, EventArgs e)
        {
            // Pastes the clipboard's file list into the selected node's folder, given with a
            // trailing separator; the temporary handler restores the default one, ends the wait
            // and reloads on a non-null answer.
            var col = Clipboard.GetFileDropList();
            if (col.Count > 0)
            {
                reader.Result = delegate(object obj)
                {
                    reader.Result = DefaultResultHandle;
                    EndWait();
                    if (obj != null)
                        redo_Click(null, null);
                };
                reader.DoPaste(treeView.SelectedNode.FullPath + treeView.PathSeparator, col);
            }
        }

        private void DoCut(object sender, EventArgs e)
        {
            DialogResult res = MessageBox.Show(this,
                "Cut is not supported.\nUse Copy and Delete instead.\n" +
                "Do Copy now?",
                "Cut",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information);
            // Only OK goes on to copy the selection; Cancel does nothing.
            if (res == System.Windows.Forms.DialogResult.OK)
                DoCopy(sender, null);
        }

        private void DoDelete(object sender, EventArgs e)
        {
            var col = SelectionToFiles();
            if (col != null)
            {
                var res = MessageBox.Show(this,
                    DeleteMessage(col),
                    "Delete",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Warning);
                if (res == System.Windows.Forms.DialogResult.OK)
                {
                    reader.Result = delegate(object obj)
                    {
                        // The items removed are those selected when the answer arrives, not when
                        // Delete was confirmed.
                        if (obj != null)
                            RemoveItems(listView.SelectedItems);
                        reader.Result = DefaultResultHandle;
                        EndWait();
                    };
                    reader.DoDelete(col);
                }
            }
        }

        private string DeleteMessage(StringCollection fs)
        {
            // Several entries give a count. A single entry counts as a folder when it ends with
            // the separator, which SelectionToFiles appends to folders: D:\data\old\ is a folder,
            // D:\data\a.txt a file.
            if (fs.Count > 1) return "You want delete these " + fs.Count + " items?";
            var isdir = fs[0].Last() == treeView.PathSeparator[0];
            return "You want delete the " + (isdir ? "Folder:\n" : "File: \n") + fs[0] + " ?";
        }

        private void StartInsertNewFolder(object sender, EventArgs e)
        {
            // Only name and date are given, so IsDir treats the item as a folder; its name is set
            // in the label edit that follows.
            ListViewItem newFolder = new ListViewItem(new string[] { "NewFolder", DateTime.Now.ToString() }, 1);
            newItem = listView.Items.Add(newFolder);
            newItem.EnsureVisible();
            newItem.BeginEdit();
        }

        private StringCollection SelectionToFiles()
        {
            ListView.SelectedListViewItemCollection items = listView.SelectedItems;
            // Returns null, not an empty collection, when nothing is selected; callers check for
            // it.
            if (items.Count == 0) return null;

            // With node D:\data this yields D:\data\a.txt for a file and D:\data\old\ for a
            // folder.
            string url = treeView.SelectedNode.FullPath + treeView.PathSeparator;
            StringCollection col = new StringCollection();
            string path;
            foreach (ListViewItem itm in items)
            {
                path = url + itm.Text;
                if (IsDir(itm)) path += treeView.PathSeparator;
                col.Add(path);
            }
            return col;
        }

        private string[] GetHistory()
        {
            // Copies entries in display order, so the most recently added path comes first.
            var his = new string[pathSelect.Items.Count];
            for (int i = 0; i < his.Length; i++) his[i] = pathSelect.Items[i].ToString();
            return his;
        }

        private bool IsDir(ListViewItem itm)
        {
            // Folders are the items with exactly two sub-items, name and date; files also carry a
            // size.
            return itm.SubItems.Count == 2;
        }

        private bool IsNodeLoaded(TreeNode node)
        {
            // A node counts as unloaded only while its sole child is the empty placeholder; a node
            // with no children counts as loaded.
            return node.Nodes.Count != 1 || !(node.Nodes[0].Text == "");
        }

        public void SetPath(string url)
        {
            // A known path is shown again: the text is changed if it differs, and if it is already
            // shown the tree is rebuilt by calling the change handler directly.
            if (pathSelect.Items.Contains(url))
            {
                if (pathSelect.Text != url)
                    pathSelect.Text = url;
                else
                    pathSelect_SelectedIndexChanged(pathSelect, null);
            }
            else if (!string.IsNullOrEmpty(url))
            {
                // A new path goes to the top of the history; selecting index 0 loads it, and the
                // history is saved.
                pathSelect.Items.Insert(0, url);
                pathSelect.SelectedIndex = 0;
                reader.SaveHistory(GetHistory());
            }
        }

        /// <summary>
        /// EditArgs derives the menu states from the number of selected items and whether the
        /// clipboard holds a file list.
        /// </summary>
        public EditArgs GetMenuArgs()
        {
            int cnt = listView.SelectedIndices.Count;
            bool available = Clipboard.ContainsFileDropList();
            return new EditArgs(cnt, available);
        }
    }
}
