/*
 * Drives TELLETRA's forms directly: tests open the main form on a small XML layout, call private
 * handlers and read private controls through reflection, then check Form1's static layout data.
 * ExampleLayout holds five tiles in a row and one route from block 1 to block 5 through them. The
 * tiles are two buttons at the ends, a straight with a track circuit, a point with DCC and CBUS
 * addresses, and a signal. Because Form1 keeps the layout and its flags in statics, the assembly
 * attribute turns off parallel test runs, and Open clears layoutChanged before each new form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TELLETRA;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELLETRA.Tests
{
    /// <summary>Drives TELLETRA through its own forms and classes, on the layout of the README's example.</summary>
    public class TelletraTests
    {
        /// <summary>
        /// The route's inuse is true in this text, but opening the layout clears it, as the first
        /// test checks.
        /// </summary>
        internal const string ExampleLayout = @"<?xml version=""1.0"" encoding=""utf-8""?>
<LayoutData>
  <operatemode>2</operatemode><FormWidth>900</FormWidth><FormHeight>600</FormHeight><scale>100</scale>
  <trackdata>
    <TrackData><blocknumber>1</blocknumber><tracktype>BUTTON</tracktype><location><X>1</X><Y>1</Y></location><angle>0</angle></TrackData>
    <TrackData><blocknumber>2</blocknumber><tracktype>STRAIGHT</tracktype><location><X>2</X><Y>1</Y></location><angle>0</angle><trackcircuit><X>18</X><Y>5</Y></trackcircuit><rstrackcircuit>17</rstrackcircuit></TrackData>
    <TrackData><blocknumber>3</blocknumber><tracktype>LEFT</tracktype><location><X>3</X><Y>1</Y></location><angle>0</angle><dccaddress>10</dccaddress><cbusaddress><X>258</X><Y>7</Y></cbusaddress></TrackData>
    <TrackData><blocknumber>4</blocknumber><tracktype>SIGNALOFF</tracktype><location><X>4</X><Y>1</Y></location><angle>0</angle><SignalHeads><SignalHead><DccAdr>0</DccAdr><CbusAdr><X>258</X><Y>8</Y></CbusAdr><Main>1</Main><Destination>0</Destination></SignalHead></SignalHeads></TrackData>
    <TrackData><blocknumber>5</blocknumber><tracktype>BUTTON</tracktype><location><X>5</X><Y>1</Y></location><angle>0</angle></TrackData>
  </trackdata>
  <routedata>
    <RouteData><inuse>true</inuse><from>1</from><to>5</to><pointsnormal><int>3</int></pointsnormal><pointsreversed /><p3WayLeft /><signals><int>4</int></signals><trackblocks><int>2</int></trackblocks></RouteData>
  </routedata>
  <textdata><TextData><location><X>1</X><Y>0</Y></location><text>Test</text><center>false</center></TextData></textdata>
</LayoutData>";

        /// <summary>
        /// Writes content to a uniquely named .xml file in the temp folder and returns its path;
        /// the file is left in place afterwards.
        /// </summary>
        public static string TempFile(string content)
        {
            string path = Path.Combine(Path.GetTempPath(), "telletra-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>A fresh main window with the example layout loaded.</summary>
        public static Form1 Open(string layout = ExampleLayout)
        {
            // Cleared before the form is built, so a flag left by an earlier test cannot affect
            // the new form.
            Form1.layoutChanged = false;
            var form = new Form1();
            form.OpenLayout(TempFile(layout));
            return form;
        }

        public static object Call(object target, string method, params object[] args)
        {
            // Finds an instance method by name on the runtime type, public or not, and invokes it;
            // an unknown name throws MissingMethodException naming the type and method.
            MethodInfo m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                ?? throw new MissingMethodException(target.GetType().Name, method);
            return m.Invoke(target, args);
        }

        /// <summary>
        /// Reads an instance field by name, public or not, such as a designer-created control, and
        /// casts it to T.
        /// </summary>
        public static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

        [Fact]
        public void Layout_saved_and_opened_again_keeps_tiles_routes_and_texts()
        {
            using (Form1 form = Open())
            {
                Assert.Equal(5, Form1.layoutdata.trackdata.Count);
                Assert.False(Form1.layoutdata.routedata[0].inuse);
                // The status box ends with a summary of the open; its last comma-separated part
                // must report that nothing was removed from the example.
                Assert.Equal("Routes removed 0 block removed 0", Field<TextBox>(form, "textBox1").Text.Split(',').Last().Trim().TrimEnd('\r', '\n'));
                Form1.FindbyBlock(3).dccaddress = 11;
                Form1.layoutdata.textdata[0].text = "Changed";
                string saved = Path.Combine(Path.GetTempPath(), "telletra-" + Guid.NewGuid().ToString("N") + ".xml");
                // Saving must clear layoutChanged, while New empties the tiles and sets it.
                form.SaveLayout(saved);
                Assert.False(Form1.layoutChanged);

                Call(form, "newToolStripMenuItem_Click", form, EventArgs.Empty);
                Assert.Empty(Form1.layoutdata.trackdata);
                Assert.True(Form1.layoutChanged);

                // Reopening the saved file must bring back both edits, the signal head's CBUS
                // address and the route's blocks, with the menu showing NX mode.
                form.OpenLayout(saved);
                Assert.Equal(11, Form1.FindbyBlock(3).dccaddress);
                Assert.Equal("Changed", Form1.layoutdata.textdata[0].text);
                Assert.Equal(new Point(258, 8), Form1.FindbyBlock(4).SignalHeads[0].CbusAdr);
                Assert.Equal(new List<int> { 2 }, Form1.layoutdata.routedata[0].trackblocks);
                Assert.Equal("NX mode", Field<ToolStripMenuItem>(form, "editToolStripMenuItem").Text);
            }
        }

        [Fact]
        public void Open_rewrites_legacy_signal_names_in_the_file()
        {
            // Old tile names are put into the layout: SMAINOFF on the signal and SHUNTOFF on the
            // straight.
            string legacy = ExampleLayout.Replace("<tracktype>SIGNALOFF</tracktype>", "<tracktype>SMAINOFF</tracktype>")
                .Replace("<tracktype>STRAIGHT</tracktype>", "<tracktype>SHUNTOFF</tracktype>");
            string path = TempFile(legacy);
            using (var form = new Form1())
            {
                form.OpenLayout(path);
                Assert.Equal(Form1.TrackType.MAIN_POSITION_OFFON, Form1.FindbyBlock(4).tracktype);
                Assert.Equal(Form1.TrackType.POSITIONOFF, Form1.FindbyBlock(2).tracktype);
                // Opening maps the old names to the current ones and also rewrites the file on
                // disk.
                string rewritten = File.ReadAllText(path);
                Assert.Contains("MAIN_POSITION_OFFON", rewritten);
                Assert.DoesNotContain("SMAINOFF", rewritten);
            }
        }

        [Fact]
        public void NX_route_is_set_and_cleared()
        {
            using (Form1 form = Open())
            {
                Form1.RouteData route = Form1.layoutdata.routedata[0];
                // After the route is set, the image shown before must be disposed; System.Drawing
                // throws ArgumentException when Width is read on a disposed image.
                Image shown = Field<PictureBox>(form, "pictureBox1").Image;
                form.SetNXRoute(route);
                Assert.Throws<ArgumentException>(() => shown.Width);
                Assert.True(route.inuse);
                // Bit 1 of state marks the blocks on a set route: here the straight, the point and
                // the signal, with the point set to normal.
                foreach (int block in new[] { 2, 3, 4 })
                    Assert.Equal(1, Form1.FindbyBlock(block).state & 1);
                Assert.Equal(Form1.Direction.NORMAL, Form1.FindbyBlock(3).pointdata);

                form.ClearNXRoute(route);
                Assert.False(route.inuse);
                // Clearing the route must drop bit 1 on every tile.
                Assert.All(Form1.layoutdata.trackdata, t => Assert.Equal(0, t.state & 1));
            }
        }

        [Fact]
        public void Track_circuit_is_assigned_with_the_sensor_form_and_follows_feedback()
        {
            using (Form1 form = Open())
            {
                Form1.MouseTrack = Form1.FindbyBlock(3);
                using (var sensor = new Sensor())
                {
                    // The sensor form takes the track circuit as 'X, Y' and the second circuit as
                    // a plain number; its button writes both to MouseTrack and marks the layout
                    // changed.
                    Field<TextBox>(sensor, "textBox1").Text = "20, 6";
                    Field<TextBox>(sensor, "textBox2").Text = "33";
                    Call(sensor, "button1_Click", sensor, EventArgs.Empty);
                }
                Assert.Equal(new Point(20, 6), Form1.FindbyBlock(3).trackcircuit);
                Assert.Equal(33, Form1.FindbyBlock(3).rstrackcircuit);
                Assert.True(Form1.layoutChanged);

                // Feedback for circuit (18, 5) toggles bit 2 on block 2, and RSfeedback with these
                // arguments sets the same bit.
                Form1.trackcircuitChange(new Point(18, 5), true);
                Assert.Equal(2, Form1.FindbyBlock(2).state & 2);
                Form1.trackcircuitChange(new Point(18, 5), false);
                Assert.Equal(0, Form1.FindbyBlock(2).state & 2);

                Form1.RSfeedback(2, 0x01);
                Assert.Equal(2, Form1.FindbyBlock(2).state & 2);

                // A background thread calls both feedback paths in a loop while the UI thread
                // reopens the layout up to 20 times. Any exception the thread hits is kept in seen
                // and fails the test, so feedback must cope with the layout being replaced while
                // it runs.
                Exception seen = null;
                var stop = new System.Threading.ManualResetEventSlim();
                var feedback = new System.Threading.Thread(() =>
                {
                    try
                    {
                        for (; !stop.IsSet; Form1.LenzInputLog = "")
                        {
                            Form1.RSfeedback(2, 0x01);
                            Form1.trackcircuitChange(new Point(18, 5), false);
                        }
                    }
                    catch (Exception ex) { seen = ex; }
                });
                feedback.Start();
                string layout = TempFile(ExampleLayout);
                for (int i = 0; i < 20 && seen == null; i++)
                    form.OpenLayout(layout);
                // Stops the loop and waits for the thread to end before seen is checked.
                stop.Set();
                feedback.Join();
                Assert.Null(seen);
            }
        }

        [Fact]
        public void Route_and_text_tables_save_what_the_grid_holds()
        {
            using (Form1 form = Open())
            {
                using (var routes = new RouteTable())
                {
                    routes.Show();
                    DataGridView grid = Field<DataGridView>(routes, "dataGridView1");
                    // The grid shows the route's start block as text; on save a trailing comma in
                    // the blocks cell is ignored, and the window stays open after saving.
                    Assert.Equal("1", grid.Rows[0].Cells["from"].Value);
                    grid.Rows[0].Cells["blocks"].Value = "2,";
                    Call(routes, "saveBtn_Click", routes, EventArgs.Empty);
                    Assert.True(routes.Visible);
                    Assert.Equal(new List<int> { 2 }, Form1.layoutdata.routedata.Single().trackblocks);
                    // This second save happens just before the table is disposed; the assertion
                    // after the using block checks that it took effect.
                    grid.Rows[0].Cells["blocks"].Value = "2, 3";
                    Call(routes, "saveBtn_Click", routes, EventArgs.Empty);
                }
                Assert.Equal(new List<int> { 2, 3 }, Form1.layoutdata.routedata[0].trackblocks);

                Form1.layoutChanged = false;
                using (var texts = new TextTable())
                {
                    texts.Show();
                    DataGridView grid = Field<DataGridView>(texts, "dataGridView1");
                    grid.Rows[1].Selected = true;
                    Call(texts, "DeleteBtn_Click", texts, EventArgs.Empty);
                    Assert.Equal(2, grid.Rows.Count);
                    // A non-numeric X makes save keep the old text and leave layoutChanged false;
                    // valid values, with '1' for Center, are then saved and set the flag.
                    grid.Rows[0].Cells["X"].Value = "x";
                    Call(texts, "SaveBtn_Click", texts, EventArgs.Empty);
                    Assert.True(texts.Visible);
                    Assert.Equal("Test", Form1.layoutdata.textdata.Single().text);
                    Assert.False(Form1.layoutChanged);
                    grid.Rows[0].Cells["X"].Value = "1";
                    grid.Rows[0].Cells["Text"].Value = "Platform 1";
                    grid.Rows[0].Cells["Center"].Value = "1";
                    Call(texts, "SaveBtn_Click", texts, EventArgs.Empty);
                }
                Assert.Equal("Platform 1", Form1.layoutdata.textdata[0].text);
                Assert.True(Form1.layoutdata.textdata[0].center);
                Assert.True(Form1.layoutChanged);
            }
        }

        [Fact]
        public void Track_properties_write_the_addresses_and_keep_the_tile_on_a_bad_number()
        {
            using (Form1 form = Open())
            {
                Form1.MouseTrack = Form1.FindbyBlock(4);
                Form1.layoutChanged = false;
                using (var properties = new TrackProperties())
                {
                    string seen = null;
                    // The dialog is modal, so the test drives it from its Shown event and submits
                    // a bad DCC number first. A 300 ms Forms timer on the UI thread then records
                    // whether the dialog stayed open, its error text and layoutChanged, enters
                    // valid values and submits again.
                    properties.Shown += (s, e) =>
                    {
                        Field<TextBox>(properties, "dccBox").Text = "x";
                        Field<Button>(properties, "okButton").PerformClick();
                        var later = new Timer { Interval = 300, Enabled = true };
                        later.Tick += (t, a) =>
                        {
                            later.Dispose();
                            seen = properties.Visible + " " + Field<Label>(properties, "errorLabel").Text + " " + Form1.layoutChanged;
                            Field<TextBox>(properties, "dccBox").Text = "12";
                            Field<TextBox>(properties, "cbusBox").Text = "300, 4";
                            // Column 2 of the signal grid holds the head's Main value, written
                            // here as 0.
                            Field<DataGridView>(properties, "signalGrid").Rows[0].Cells[2].Value = "0";
                            Field<Button>(properties, "okButton").PerformClick();
                        };
                    };
                    // ShowDialog returns OK only after the second, valid submission; the recorded
                    // string must show the dialog still visible, a Bad number error and no change
                    // flagged.
                    Assert.Equal(DialogResult.OK, properties.ShowDialog());
                    Assert.StartsWith("True Bad number", seen);
                    Assert.EndsWith("False", seen);
                }
                Form1.TrackData t = Form1.FindbyBlock(4);
                // DCC 12 and CBUS '300, 4' must be stored on the signal tile.
                Assert.Equal((12, new Point(300, 4)), (t.dccaddress, t.cbusaddress));
                Assert.Equal(0, t.SignalHeads.Single().Main);
                Assert.True(Form1.layoutChanged);
            }
        }

        [Fact]
        public void Edit_actions_mark_changes_and_showing_routes_leaves_no_entrance()
        {
            using (Form1 form = Open())
            {
                Form1.layoutChanged = false;
                // Rotating by 180 degrees moves block 1 from (1, 1) to (5, 1), the other end of
                // the row, and marks the layout changed.
                Call(form, "rotate180ToolStripMenuItem_Click", form, EventArgs.Empty);
                Assert.True(Form1.layoutChanged);
                Assert.Equal(new Point(5, 1), Form1.FindbyBlock(1).location);

                Form1.MouseTrack = Form1.FindbyBlock(1);
                // from starts at -1; showing routes to block 1 or routes from block 5 must leave
                // it at -1, so neither action starts a route entrance.
                form.from = -1;
                Call(form, "showRoutesToToolStripMenuItem_Click", form, EventArgs.Empty);
                Assert.Equal(-1, form.from);
                Form1.MouseTrack = Form1.FindbyBlock(5);
                Call(form, "showRoutesFromToolStripMenuItem_Click", form, EventArgs.Empty);
                Assert.Equal(-1, form.from);

                // The selection covers column 5, rows 0 to 1, which now holds block 1 and the
                // moved text; shifting by (1, 0) moves both one column right.
                Form1.layoutdata.textdata[0].location = new Point(5, 0);
                Form1.MoveTopLeft = new Point(5, 0);
                Form1.MoveBottomRight = new Point(5, 1);
                Call(form, "MoveTrackBlocks", 1, 0);
                Assert.Equal(new Point(6, 1), Form1.FindbyBlock(1).location);
                Assert.Equal(new Point(6, 0), Form1.layoutdata.textdata[0].location);

                // Overlap removal writes to the log only while LogFile is set and the log menu
                // item is checked.
                string log = Path.Combine(Path.GetTempPath(), "telletra-" + Guid.NewGuid().ToString("N") + ".log");
                Form1.LogFile = new StreamWriter(log);
                Field<ToolStripMenuItem>(form, "logFileToolStripMenuItem").Checked = true;
                // Two extra straights are placed on block 2's cell; removing overlaps must take
                // away two tiles, leaving five.
                Form1.layoutdata.trackdata.Add(new Form1.TrackData(6, Form1.TrackType.STRAIGHT, Form1.FindbyBlock(2).location, 0, 0));
                Form1.layoutdata.trackdata.Add(new Form1.TrackData(7, Form1.TrackType.STRAIGHT, Form1.FindbyBlock(2).location, 0, 0));
                Call(form, "DeleteOverlapTrackIcons");
                Field<ToolStripMenuItem>(form, "logFileToolStripMenuItem").Checked = false;
                Form1.LogFile.Close();
                Form1.LogFile = null;
                Assert.Equal(5, Form1.layoutdata.trackdata.Count);
                Assert.Contains("2 overlaps removed.", File.ReadAllText(log));
            }
        }
    }
}
