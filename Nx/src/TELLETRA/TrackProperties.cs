/*
 * Shows the addresses of the tile held in Form1.MouseTrack and writes edited values back to it.
 * The constructor fills one text box per address and one grid row per signal head. OK first parses
 * every box and row into locals. Only then does it assign them to the tile, set
 * Form1.layoutChanged and close with DialogResult.OK. Point values go to and from text as "X, Y"
 * through PointText and ParsePoint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TELLETRA
{
    /// <summary>
    /// Edits the addresses of the tile under the mouse (Form1.MouseTrack): DCC and CBUS addresses of
    /// the point, its 3-way motor and crossover partner, its track circuits and its signal heads.
    /// Point values are typed as "node, event", as in the Sensor form.
    /// </summary>
    public partial class TrackProperties : Form
    {
        public TrackProperties()
        {
            InitializeComponent();

            Form1.TrackData t = Form1.MouseTrack;
            blockLabel.Text = t.blocknumber.ToString();
            typeLabel.Text = t.tracktype.ToString();
            locationLabel.Text = t.location.X + ", " + t.location.Y;
            dccBox.Text = t.dccaddress.ToString();
            dcc3wayBox.Text = t.dcc3way.ToString();
            dccCrossoverBox.Text = t.dccCrossover.ToString();
            // CBUS addresses and the CBUS track circuit are Points shown as "node, event". For
            // example, (12, 3) becomes "12, 3", which ParsePoint reads back as the same Point.
            cbusBox.Text = PointText(t.cbusaddress);
            cbus3wayBox.Text = PointText(t.cbus3way);
            cbusCrossoverBox.Text = PointText(t.cbusCrossover);
            trackCircuitBox.Text = PointText(t.trackcircuit);
            rsBox.Text = t.rstrackcircuit.ToString();
            // A tile without heads has SignalHeads null and gets an empty grid.
            if (t.SignalHeads != null)
            {
                foreach (Form1.SignalHead h in t.SignalHeads)
                    signalGrid.Rows.Add(h.DccAdr.ToString(), PointText(h.CbusAdr), h.Main.ToString(), h.Destination.ToString());
            }
        }

        private static string PointText(Point p)
        {
            return p.X + ", " + p.Y;
        }

        /// <summary>
        /// Splits on commas and converts the first two parts. Convert.ToInt32 accepts the space
        /// left after the comma. Text with no comma throws IndexOutOfRangeException on xy[1], and
        /// empty parts throw FormatException; OK reports both as a bad number. Any parts after the
        /// second are ignored, so "1, 2, 3" gives (1, 2).
        /// </summary>
        private static Point ParsePoint(string text)
        {
            string[] xy = text.Split(',');
            return new Point(Convert.ToInt32(xy[0]), Convert.ToInt32(xy[1]));
        }

        /// <summary>
        /// Null or blank cells count as 0, so a partly filled row still parses. For example, a row
        /// holding only DCC 5 gives Main 0 and Destination 0.
        /// </summary>
        private static string CellText(DataGridViewRow row, int i)
        {
            object v = row.Cells[i].Value;
            return v == null || v.ToString().Trim() == "" ? "0" : v.ToString();
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            int dcc, dcc3way, dccCrossover, rs;
            Point cbus, cbus3way, cbusCrossover, trackCircuit;
            List<Form1.SignalHead> heads = new List<Form1.SignalHead>();

            // Everything is parsed before anything changes, so a bad number leaves the tile as it was
            // and the form open.
            try
            {
                dcc = Convert.ToInt32(dccBox.Text);
                dcc3way = Convert.ToInt32(dcc3wayBox.Text);
                dccCrossover = Convert.ToInt32(dccCrossoverBox.Text);
                cbus = ParsePoint(cbusBox.Text);
                cbus3way = ParsePoint(cbus3wayBox.Text);
                cbusCrossover = ParsePoint(cbusCrossoverBox.Text);
                trackCircuit = ParsePoint(trackCircuitBox.Text);
                rs = Convert.ToInt32(rsBox.Text);
                foreach (DataGridViewRow row in signalGrid.Rows)
                {
                    // The grid's trailing placeholder row is skipped so it never becomes a head of
                    // zeros.
                    if (row.IsNewRow)
                        continue;
                    // Only a null CBUS cell defaults to (0, 0); any other text in that cell must
                    // contain a comma.
                    heads.Add(new Form1.SignalHead
                    {
                        DccAdr = Convert.ToInt32(CellText(row, 0)),
                        CbusAdr = ParsePoint(row.Cells[1].Value?.ToString() ?? "0, 0"),
                        Main = Convert.ToInt32(CellText(row, 2)),
                        Destination = Convert.ToInt32(CellText(row, 3))
                    });
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is IndexOutOfRangeException)
            {
                // Only the three parse exceptions are caught; the message goes to errorLabel and
                // the form stays open for correction.
                errorLabel.Text = "Bad number: " + ex.Message;
                return;
            }

            Form1.TrackData t = Form1.MouseTrack;
            t.dccaddress = dcc;
            t.dcc3way = dcc3way;
            t.dccCrossover = dccCrossover;
            t.cbusaddress = cbus;
            t.cbus3way = cbus3way;
            t.cbusCrossover = cbusCrossover;
            t.trackcircuit = trackCircuit;
            t.rstrackcircuit = rs;
            // An empty list is stored as null, the same form the constructor accepts for a tile
            // without heads.
            t.SignalHeads = heads.Count == 0 ? null : heads;
            // Set only after every field has been assigned; Cancel leaves it as it was.
            Form1.layoutChanged = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Closes without touching the tile; the designer also gives this button
        /// DialogResult.Cancel.
        /// </summary>
        private void cancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
