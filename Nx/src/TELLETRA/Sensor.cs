/*
 * Edits the track circuit numbers of the selected tracks: a CBUS pair shown as "X, Y" and a single
 * RS number, both seeded from Form1.MouseTrack. OK applies them to every track whose state is
 * nonzero, clears that state, then redraws and marks the layout changed.
 */
using System;
using System.Windows.Forms;

namespace TELLETRA
{
    public partial class Sensor : Form
    {
        public Sensor()
        {
            InitializeComponent();

            // A track under the mouse with state 0 is given state 1, the nonzero state OK treats
            // as selected.
            if (Form1.MouseTrack.state == 0)
                Form1.MouseTrack.state = 1;
            textBox1.Text = Form1.MouseTrack.trackcircuit!.X + ", " + Form1.MouseTrack.trackcircuit.Y;

            textBox2.Text = Form1.MouseTrack.rstrackcircuit!.ToString();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            string value = textBox1.Text;
            bool f = true;

            try
            {
                string[]? xy;
                System.Drawing.Point xy2;
                int rs;

                // "12, 3" gives Point(12, 3). Without a comma, xy[1] throws and the catch leaves
                // the form open. Parts after a second comma are ignored.
                xy = value.Split(',');
                xy2 = new System.Drawing.Point(Convert.ToInt32(xy[0]), Convert.ToInt32(xy[1]));
                rs = Convert.ToInt32(textBox2.Text);

                foreach (Form1.TrackData d in Form1.layoutdata.trackdata)
                    if (d.state != 0)
                    {
                        d.trackcircuit = xy2;
                        d.rstrackcircuit = rs;
                        d.state = 0;
                    }
            }
            catch
            {
                f = false;
            }

            if (f)
            {
                Form1.frm1?.DrawTrack();       // show track in track and command window
                Form1.layoutChanged = true;    // show we have made a change
                Close();    // close the form
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            Close();    // close the form
        }

    }
}
