/*
 * Asks the user for a new item name in a small modal form, pre-filled with an 8.3-style guess
 * built from the old name. GetGuess resets a static field, shows the dialog, and returns that
 * field. Apply or Enter fill the field from the text box; Cancel or closing the window leaves it
 * null.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace DuinoClient
{
	public class RenameDialog : Form
	{
        private static string newName;
        private TextBox entry;
        private Button btn_apply;
        
        public static string GetGuess(FormMain main, string name)
        {
            newName = null;
            
            RenameDialog diag = new RenameDialog(main, MakeGuess(name));
            diag.ShowDialog(main);
            
            return newName;
        }
        
        /// <summary>
        /// Splits off the folder part up to the last '/' and trims dots at both ends, then
        /// uppercases and shortens the rest. "dir/longfilename.html" gives "dir/LONGFI~1.HTM", and
        /// "readme" gives "README". A base of more than eight characters keeps six plus "~1", and
        /// the part after the first dot is cut to three characters.
        /// </summary>
        public static string MakeGuess(string name)
        {
            if(string.IsNullOrEmpty(name))
                return null;
            
            string folder = null;
            int i = name.LastIndexOf('/');
            // A slash at index 0 is not split off.
            if(i > 0)
            {
                folder = name.Substring(0, i+1);
                name = name.Substring(i+1);
            }
            
            name = name.Trim(new char[] { '.' });
            i = name.IndexOf('.');
            
            if(i > 0)
            {
                string left = name.Substring(0, i > 8 ? 6 : i).ToUpper();
                if(i > 8) left += "~1";
                
                string right = name.Substring(i+1).ToUpper();
                if(right.Length > 3) right = right.Substring(0, 3);
                
                name = left + '.' + right;
            }
            else
            {
                int len = name.Length;
                name = name.Substring(0, len > 8 ? 6 : len).ToUpper();
                if(len > 8) name += "~1";
            }
            
            return folder + name;
        }
        
        public RenameDialog(FormMain main, string name)
        {
            SuspendLayout();
            
            // Set before Center runs, because the text box position is computed from this size.
            Size = new Size(350, 200);
                        
            Controls.Add(Center(name));
            Controls.Add(Buttons());
            
            Text = "Rename";
        
            ResumeLayout();
            
            // With this anchor the text box stretches with its container's width and keeps its
            // distance from the bottom.
            entry.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        }
        
        private Control Center(string name)
        {
            Control center = new Control();
            center.SuspendLayout();
            
            Label info = new Label();
            info.Dock = DockStyle.Fill;
            info.TextAlign = ContentAlignment.MiddleCenter;
            info.Text = "A 8.3 Name is necessary.\nEnter a new Name:";
            
            entry = new TextBox();
            
            entry.Width = 150;
            entry.Location = new Point(Size.Width/2 - 75, Size.Height-100);
            entry.Text = name;
            entry.KeyPress += new KeyPressEventHandler(entry_KeyPress);
            
            center.Controls.Add(entry);
            center.Controls.Add(info);
            
            center.Dock = DockStyle.Fill;
            center.TabStop = false;
            
            center.ResumeLayout();
            return center;
        }

        private void entry_KeyPress(object sender, KeyPressEventArgs e) 
        {
        	// Enter accepts the typed name the same way Apply does.
        	if(e.KeyChar == '\r')
        	{
                newName = entry.Text;
                Close();
        	}
        }

        private Control Buttons()
        {           
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.AutoSize = true;
            cancel.Dock = DockStyle.Right;
            cancel.Click += delegate { Close(); };
            
            btn_apply = new Button();
            btn_apply.Text = "Apply";
            btn_apply.AutoSize = true;
            btn_apply.Dock = DockStyle.Right;
            btn_apply.Click += delegate 
            {
                newName = entry.Text;
                Close();
            };
            
            return new Control() 
            { 
                Controls = { btn_apply, cancel }, 
                Dock = DockStyle.Bottom, 
                Height = 30,
                TabStop = false 
            };
        }
        
        /// <summary>
        /// The form disposes itself once closed. GetGuess reads only the static field afterward,
        /// never the instance.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
        	base.OnClosed(e);
        	Dispose();
        }
	}
}
