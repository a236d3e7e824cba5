/*
 * A railway control panel: it draws a grid of track tiles into a picture box, lets the user build
 * and edit the layout, switch points and signals by clicking, and set entry-exit routes between
 * button tiles. All layout data lives in the static layoutdata object, which holds tiles, routes
 * and texts and is loaded and saved as XML. Point and signal commands go out as Lenz frames
 * through LenzWrite, over a serial port or a socket, or as CBUS events through serial.ACOPP.
 * Feedback arrives on background input threads, which change tile state under the trackdata lock,
 * set DrawTrackFlag and append to LenzInputLog. The 100 ms timer then redraws and drains that log
 * on the UI thread. In a tile's state, bit 1 marks route or selection and bit 2 marks
 * track-circuit occupancy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Serialization;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;

namespace TELLETRA
{
    public partial class Form1 : Form
    {

        /// <summary>
        /// Tile kinds. XmlSerializer stores them by member name in the layout file, so renaming a
        /// member makes older files fail to load; OpenLayout rewrites a few older names before it
        /// reads. Paired members such as LEFT and LEFTLEFT, or CROSSING1 and CROSSING1B, are the
        /// two drawn positions of one tile. Operate, SetNXRoute and the edit-mode click cycle
        /// switch a tile between them, and UpdateRoute uses the drawn member to decide which route
        /// list a tile joins.
        /// </summary>
        public enum TrackType {
            NONE,
            STRAIGHT,
            ANGLE,
            LEFT,
            /// <summary>
            /// Drawn form of a left point set away from normal. Operate switches LEFT to this for
            /// any direction other than NORMAL.
            /// </summary>
            LEFTLEFT,
            RIGHT,
            RIGHTRIGHT,
            /// <summary>
            /// Three-way point drawn straight. Operate sets this for NORMAL, P3WAYR for RIGHT and
            /// P3WAYL for LEFT.
            /// </summary>
            P3WAYS,
            P3WAYR,
            P3WAYL,
            CROSSING1,
            CROSSING1B,
            CROSSING2,
            CROSSING2B,
            CROSSING3,
            CROSSING3B,
            /// <summary>
            /// Catch points are never redrawn by Operate. Only their commands and pointdata change.
            /// </summary>
            CATCHLEFT,
            CATCHRIGHT,
            /// <summary>
            /// Signal kinds come in off and on forms. SetNXRoute swaps the drawn form as routes are
            /// set, and IsSignal counts all seven of these members as signals.
            /// </summary>
            SIGNALOFF,
            SIGNALON,
            POSITIONOFF,
            POSITIONON,
            MAIN_POSITION_ONON,
            MAIN_POSITION_OFFON,
            MAIN_POSITION_ONOFF,
            /// <summary>
            /// Entry and exit tiles for routes. Only tiles of this kind are accepted by LayoutNX
            /// and the Route From and Route To menu items.
            /// </summary>
            BUTTON,
            NEXTSB,
        };

        /// <summary>
        /// Last setting sent to a tile, kept in TrackData.pointdata. Operate sends a command only
        /// when the requested setting differs from this, so UNKNOWN forces the next command to go
        /// out. MAINON and POSITIONON are written only by SetNXRoute for signal tiles.
        /// </summary>
        public enum Direction {
            UNKNOWN,
            NORMAL,
            REVERSE,
            LEFT,
            RIGHT,
            MAINON,
            POSITIONON,
        };

        /// <summary>
        /// Grid cell of the last click, in tile units. mouseDown converts it from pixels.
        /// </summary>
        public static Point MousePoint = new Point();

        /// <summary>
        /// Tile under the last click, or null. The context-menu handlers and LayoutNX and
        /// LayoutPoints act on it.
        /// </summary>
        public static TrackData MouseTrack = null;

        /// <summary>
        /// Set by the input threads when tile state changes. The timer clears it and redraws on the
        /// UI thread.
        /// </summary>
        public static bool DrawTrackFlag = false;

        /// <summary>
        /// Track power as last known: -1 unknown, 0 off, 1 on. DrawTrack paints button1 red, green
        /// or gray from it. While it is negative, the timer polls the command station about once a
        /// second.
        /// </summary>
        public static int LenzTrackPower = -1;

        /// <summary>
        /// Open only while the Log file menu item is checked. Every write to it first tests that
        /// check.
        /// </summary>
        public static StreamWriter LogFile = null;

        /// <summary>
        /// OpenLenzComPort replaces this with a new thread each time a port is opened. FormClosing
        /// joins it only if it is alive.
        /// </summary>
        public static Thread Lenzinputtask = new Thread(Lenzinputtaskloop);

        /// <summary>
        /// Lenzinputtaskloop tests this on every pass. Setting it true makes the loop end after its
        /// current read.
        /// </summary>
        public static bool LenzShutdown = false;

        /// <summary>
        /// Set true before CBUSinputtask is joined in FormClosing and OpenCbus, and reset to false
        /// before a new CBUS thread starts.
        /// </summary>
        public static bool CbusShutdown = false;

        /// <summary>
        /// CBUS link. Its com port is opened by OpenCbus, and SendCBUS sends events through its
        /// ACOPP method.
        /// </summary>
        public static Serial serial = new Serial();

        /// <summary>
        /// OpenCbus replaces this with a fresh thread on each port change.
        /// </summary>
        public static Thread CBUSinputtask = new Thread(serial.Inputtaskloop);

        /// <summary>
        /// Unsaved-change flag. Open, New and closing ask before discarding when it is set, and
        /// SaveLayout and OpenLayout reset it.
        /// </summary>
        public static bool layoutChanged = false;

        /// <summary>
        /// Text appended by LenzLog from any thread, always under LenzInputLogLock. timer1_Tick
        /// takes the text and empties it.
        /// </summary>
        public static string LenzInputLog = "";
        private static readonly object LenzInputLogLock = new object();

        /// <summary>
        /// Pixel size of one grid cell. DrawTrack recomputes it from the screen DPI as DpiX*32/96,
        /// giving 32 at 96 dpi and 48 at 144 dpi. Drawing, hit testing and the move rectangle all
        /// multiply cell coordinates by it.
        /// </summary>
        public static int dpiscale = 96;

        /// <summary>
        /// Move-area selection stage: 0 means no corner chosen, 1 means the top-left is chosen, 2
        /// means both corners are chosen and the arrow keys move the area.
        /// </summary>
        public static int MoveTrack = 0;

        /// <summary>
        /// Corners of the move area in grid cells. Both are inclusive in MoveTrackBlocks.
        /// </summary>
        public static Point MoveTopLeft = new Point(0,0);

        public static Point MoveBottomRight = new Point(0,0);

        /// <summary>
        /// Milliseconds to pause after a Lenz or CBUS command, so that commands sent in a row are
        /// spaced apart.
        /// </summary>
        public const int OPDELAY = 200;

        /// <summary>
        /// Log level. Values above 0 let Log and the drained input log reach the text box and file,
        /// 2 also logs clicks and scale changes, and -1 mutes LenzWrite's no-port message during
        /// the timer poll.
        /// </summary>
        public static int logging = 2;

        /// <summary>
        /// TickCount at start-up. TimeStr measures from here.
        /// </summary>
        public static int starttime;

        /// <summary>
        /// Socket for an Ethernet command station. It is used only when LenzInterface is 2.
        /// </summary>
        public static Socket socket = null;

        public static string LenzComPort = "";

        /// <summary>
        /// LenzWrite leaves off the two-byte frame prefix only when this is 1.
        /// </summary>
        public static int LenzInterface = 0; /* 0 = serial, 1 = d104, 2 = ethernet */

        public static string LenzIPadr = "192.168.0.200";

        /// <summary>
        /// Name of the CBUS serial port as last chosen in the combo box.
        /// </summary>
        public static string CbusComPort = "";

        public static string logdata = "";

        /// <summary>
        /// This form, set at the end of the constructor, so code without a form reference can reach
        /// Log.
        /// </summary>
        public static Form1 frm1;

        /// <summary>
        /// Tile kind placed by a left click on an empty cell in edit mode. Its default is NONE,
        /// which places nothing, and the Add submenu handlers change it.
        /// </summary>
        public TrackType tracktype;

        /// <summary>
        /// Lenz serial port, opened by OpenLenzComPort. It is read by the input thread and written
        /// by LenzWrite.
        /// </summary>
        public static SerialPort LenzCom;

        /* use resx file to get images */

        Bitmap none = TELLETRA.Properties.Resources.none;
        /// <summary>
        /// Each resource bitmap is a horizontal strip of 32 by 32 frames. DrawTrack clones the
        /// frame at x = column*32, using column 0 for plain, 1 for marked and 2 for occupied, so
        /// every strip needs at least three frames.
        /// </summary>
        Bitmap track = TELLETRA.Properties.Resources.track;
        Bitmap angle = TELLETRA.Properties.Resources.angle;
        Bitmap leftpoints = TELLETRA.Properties.Resources.leftpoints;
        Bitmap leftleft = TELLETRA.Properties.Resources.leftleft;
        Bitmap rightpoints = TELLETRA.Properties.Resources.rightpoints;
        Bitmap rightright = TELLETRA.Properties.Resources.rightright;
        Bitmap catchleft = TELLETRA.Properties.Resources.catchleft;
        Bitmap catchright = TELLETRA.Properties.Resources.catchright;
        Bitmap p3ways = TELLETRA.Properties.Resources.p3ways;
        Bitmap p3wayr = TELLETRA.Properties.Resources.p3wayr;
        Bitmap p3wayl = TELLETRA.Properties.Resources.p3wayl;
        Bitmap crossing1 = TELLETRA.Properties.Resources.crossing1a;
        Bitmap crossing1b = TELLETRA.Properties.Resources.crossing1b;
        Bitmap crossing2 = TELLETRA.Properties.Resources.crossing2a;
        Bitmap crossing2b = TELLETRA.Properties.Resources.crossing2b;
        Bitmap crossing3 = TELLETRA.Properties.Resources.crossing3a;
        Bitmap crossing3b = TELLETRA.Properties.Resources.crossing3b;
        Bitmap signal = TELLETRA.Properties.Resources.signaloff;
        Bitmap signalon = TELLETRA.Properties.Resources.signalon;
        Bitmap positionoff = TELLETRA.Properties.Resources.positionoff;
        Bitmap positionon = TELLETRA.Properties.Resources.positionon;
        Bitmap MainPositionOnOn = TELLETRA.Properties.Resources.MainPositionOnOn;
        Bitmap MainPositionOffOn = TELLETRA.Properties.Resources.MainPositionOffOn;
        Bitmap MainPositionOnOff = TELLETRA.Properties.Resources.MainPositionOnOff;
        Bitmap button = TELLETRA.Properties.Resources.button;
        Bitmap nextsb = TELLETRA.Properties.Resources.nextsb;

        /// <summary>
        /// True for the seven signal kinds. Catch points and buttons are not signals here, so
        /// LayoutPoints and SetNXRoute handle them another way.
        /// </summary>
        public static bool IsSignal( TrackData t ) {
            if ( t.tracktype == TrackType.SIGNALOFF ||
                 t.tracktype == TrackType.SIGNALON )
                return true;
            
            if ( t.tracktype == TrackType.POSITIONOFF ||
                 t.tracktype == TrackType.POSITIONON )
                return true;
            
            if ( t.tracktype == TrackType.MAIN_POSITION_OFFON ||
                 t.tracktype == TrackType.MAIN_POSITION_ONOFF ||
                 t.tracktype == TrackType.MAIN_POSITION_ONON )
                return true;
        
            return false;
        }

        /// <summary>
        /// Returns the first tile whose block number matches modulo 10000, or null. The modulo lets
        /// route signal entries stored as block+10000 find their tile: 10194 and 194 both find
        /// block 194.
        /// </summary>
        public static TrackData FindbyBlock( int n ) {
            foreach( TrackData t in layoutdata.trackdata ) {
                if( t.blocknumber % 10000 == n % 10000 )
                    return t;
            }
            return null;
        }

        /// <summary>
        /// First tile at the given grid cell, or null. MarkStraight and MarkAngle use it to walk
        /// along runs of track.
        /// </summary>
        public static TrackData FindbyLocation( Point n ) {
            foreach( TrackData t in layoutdata.trackdata ) {
                if( t.location == n )
                    return t;
            }
            return null;
        }

        /// <summary>
        /// Whole layout. OpenLayout replaces it with a new object, so code should read it through
        /// this field each time rather than keep a reference to an older one.
        /// </summary>
        public static LayoutData layoutdata = new LayoutData();

        /// <summary>
        /// Block numbers of the chosen entry and exit buttons, used by NX mode and route editing.
        /// -1 means not chosen.
        /// </summary>
        public int from = -1;
        public int to = -1;

        public List<int>pointsnormal = new List<int>();
        public List<int>pointsreversed = new List<int>();
        public List<int>signals = new List<int>();
        public List<int>trackblocks = new List<int>();

        public Form1()
        {
            // Controls must exist before the picture box image, the timer and DrawTrack are used
            // below.
            InitializeComponent();

            starttime = System.Environment.TickCount;

            lock (layoutdata.trackdata) layoutdata.trackdata.Clear();

            pictureBox1.Image = new Bitmap(pictureBox1.Width, pictureBox1.Height);

            // A 100 ms tick gives timer1_Tick's ten-tick countdown a period of about one second.
            timer1.Interval = 100;
            timer1.Start();

            // The first DrawTrack also sets dpiscale, which mouseDown needs before any click can
            // be mapped to a cell.
            DrawTrack();
            frm1 = this;
        }

         private void Form1_FormClosing(object sender, FormClosingEventArgs e)
              {
                  // Answering Yes cancels the close, so the form stays open and the layout can be
                  // saved. Answering No goes on to shut the links down.
                  if( layoutChanged ) {
                        if( MessageBox.Show("Layout has unsaved changes, do you want to save ?","NX",
                                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes ) {
                            e.Cancel = true;
                            return;
                        }
                  }

                  /* Stop CBUS serial input thread */
                  CbusShutdown = true;
                  // The CBUS flag is set before the join, so that the thread is able to end.
                  if(CBUSinputtask.IsAlive) {
                      CBUSinputtask.Join();
                  }

                  /* Stop Lenz input thread */
                  LenzShutdown = true;
                  // Closing the socket first makes a blocking Receive in the Lenz thread throw.
                  // The thread's catch then ends its loop, so the Join below can return.
                  if(LenzInterface == 2) {
                      if( socket != null) {
                          socket.Close();
                      }
                  }
                  if(Lenzinputtask.IsAlive) {
                    Lenzinputtask.Join();
                  }

                  /* Close Lenz Com port */
                  if( LenzCom != null && LenzCom.IsOpen)
                      LenzCom.Close();

                  /* Close CBUS Com port  */
                  if( serial.com != null && serial.com.IsOpen )
                      serial.com.Close();

                  // The log file is closed only while logging is switched on, because the menu
                  // handler already closed it when logging was switched off.
                  if( LogFile != null && logFileToolStripMenuItem.Checked) {
                      LogFile.Close();
                  }
             }

        private void resizeForm(object sender,EventArgs e)
             {
                  DrawTrack();
                  // The size is stored so that Save writes it and OpenLayout restores it.
                  layoutdata.FormWidth = Size.Width;
                  layoutdata.FormHeight = Size.Height;
             }

        public static string TimeStr() {
            // Elapsed milliseconds are padded to nine digits, and the two leading digits are
            // dropped. For 12345678 ms the text is "012345678", giving "2345.678, ", so the
            // seconds shown wrap every 10000 s.
            string s=(System.Environment.TickCount-starttime).ToString("D9");
            return s.Substring(2,4)+"."+s.Substring(6,3)+", ";
        }

        /// <summary>
        /// Writes to textBox1, so it must run on the UI thread. Input threads call LenzLog instead.
        /// The text box shows only the latest message.
        /// </summary>
        public void Log( string m ) {
            string msg;

            msg = TimeStr() + m;

            if (logging > 0) {
                    if (LogFile != null && logFileToolStripMenuItem.Checked) {
                        LogFile.WriteLine(msg);
                    }
                    textBox1.Text = msg;
            }
        }

        private void PictureBoxPaint(object sender, PaintEventArgs e) {
            // Draws the red move-area outline over the layout image. At dpiscale 32 and scale 100,
            // a top-left of (2,3) gives x 64, y 96 and a 29 pixel square. With corners (2,3) and
            // (4,3) the width becomes 3*32-3 = 93.
            if (moveTrackToolStripMenuItem.Checked ) {
                if( MoveTrack != 0 ) {
                    Pen pen = new Pen( Color.Red, 3);
                    int x;
                    int y;
                    int w;
                    int h;

                    x = MoveTopLeft.X*TELLETRA.Form1.dpiscale*layoutdata.scale/100;
                    y = MoveTopLeft.Y*TELLETRA.Form1.dpiscale*layoutdata.scale/100;
                    w = (TELLETRA.Form1.dpiscale-3)*layoutdata.scale/100;
                    h = (TELLETRA.Form1.dpiscale-3)*layoutdata.scale/100;
                       
                    if( MoveTrack == 2 ) {    
                        w = ((MoveBottomRight.X - MoveTopLeft.X + 1) * TELLETRA.Form1.dpiscale - 3)*layoutdata.scale/100;
                        h = ((MoveBottomRight.Y - MoveTopLeft.Y + 1) * TELLETRA.Form1.dpiscale - 3)*layoutdata.scale/100;
                    }

                    e.Graphics.DrawRectangle(pen, x, y, w, h );
                }
            }
        }

        /// <summary>
        /// Tick countdown for the power poll. It is reset to 10 ticks, which is about one second at
        /// 100 ms.
        /// </summary>
        private static int onesec = 10;

        private void timer1_Tick(object sender, EventArgs e) {
            int save;
            // Worker threads only set DrawTrackFlag. The redraw happens here on the UI thread. The
            // flag is cleared first, so a change set during the redraw is drawn on the next tick.
            if (DrawTrackFlag) {
                    DrawTrackFlag = false;
                    DrawTrack();
            }

            // Input threads add text to LenzInputLog. It is taken and cleared here under its lock,
            // so controls are only touched from the UI thread and no appended line is lost.
            if( LenzInputLog.Length > 0 ) {
                string inputLog;
                lock (LenzInputLogLock) { inputLog = LenzInputLog; LenzInputLog = ""; }
                if (logging > 0) {
                    if (LogFile != null && logFileToolStripMenuItem.Checked) {
                        LogFile.Write(inputLog);
                    }
                    textBox1.Text = inputLog;
                }
            }

            // Flushing every tick puts what was logged on disk within about 100 ms.
            if (LogFile != null && logFileToolStripMenuItem.Checked) {
                LogFile.Flush();
            }

            /* Once every second, check to see if Lenz is powered up */
            save = logging;
            // logging -1 mutes Log and LenzWrite's "No Lenz Com port open" message while polling,
            // so a missing port does not print a line every second. The saved level is put back
            // afterwards.
            logging = -1;
            // The poll runs only while the power state is unknown. A power reply on the input
            // thread sets LenzTrackPower and stops it. LenzWrite waits on this thread for a reply
            // and then OPDELAY ms.
            if (LenzTrackPower < 0 ) {
                if (--onesec < 0) {
                    // LenzWrite writes the checksum over the last byte and adds the frame prefix.
                    byte[] data = { 0x21, 0x24, 0x05 };
                    LenzWrite( data, 3, OPDELAY );
                    onesec = 10;
                }
            }
            logging = save;
        }

        /// <summary>
        /// Redraws the whole layout. It colours the power button, builds a bitmap big enough for
        /// the furthest tile, draws each tile's frame rotated to its angle, draws the texts, and
        /// then sets a copy scaled to layoutdata.scale as the picture box image. Input threads must
        /// not call it directly. They set DrawTrackFlag instead.
        /// </summary>
        public void DrawTrack() {
            int m = 0, n = 0;

            if (LenzTrackPower == 0) {
                button1.BackColor = Color.Red;
            }
            else if( LenzTrackPower == 1) {
                button1.BackColor = Color.LimeGreen;
            }
            else {
                button1.BackColor = Color.Gray;
            }

            foreach (TrackData t in layoutdata.trackdata) {
                if (t.location.X > m)
                    m = t.location.X;
                if (t.location.Y > n)
                    n = t.location.Y;
            }

            // Sizes come from the highest column and row plus one, so tiles reaching column 9 give
            // 10 columns. An empty layout gives a one-cell bitmap.
            m++;
            n++;

            using (Graphics dpiGraphics = CreateGraphics()) dpiscale = (int)dpiGraphics.DpiX*32/96;
            Bitmap b = new Bitmap(m*dpiscale, n*dpiscale);

            Graphics g = Graphics.FromImage(b);

            foreach (TrackData t in layoutdata.trackdata) {
                // Frame column from the state: 0 plain, 1 marked, and 2 or 3 occupied. State 3,
                // marked and occupied, uses the occupied frame at x 64.
                int state = (t.state == 3 ? 2 : t.state) * 32;
                // A blank frame is taken first, so a NONE tile or an unlisted kind draws blank. It
                // is kept as noneFrame so that it can be freed once a real frame replaces it.
                Bitmap bmp = none.Clone(new Rectangle(state, 0, 32, 32), none.PixelFormat);
                Bitmap noneFrame = bmp;
                switch (t.tracktype) {

                    case TrackType.STRAIGHT:
                        bmp = track.Clone(new Rectangle(state, 0, 32, 32), track.PixelFormat);
                        break;

                    case TrackType.ANGLE:
                        bmp = angle.Clone(new Rectangle(state, 0, 32, 32), angle.PixelFormat);
                        break;

                    case TrackType.LEFT:
                        bmp = leftpoints.Clone(new Rectangle(state, 0, 32, 32), leftpoints.PixelFormat);
                        break;

                    case TrackType.LEFTLEFT:
                        bmp = leftleft.Clone(new Rectangle(state, 0, 32, 32), leftleft.PixelFormat);
                        break;

                    case TrackType.RIGHT:
                        bmp = rightpoints.Clone(new Rectangle(state, 0, 32, 32), rightpoints.PixelFormat);
                        break;

                    case TrackType.RIGHTRIGHT:
                        bmp = rightright.Clone(new Rectangle(state, 0, 32, 32), rightright.PixelFormat);
                        break;

                    case TrackType.CATCHLEFT:
                        bmp = catchleft.Clone(new Rectangle(state, 0, 32, 32), catchleft.PixelFormat);
                        break;

                    case TrackType.CATCHRIGHT:
                        bmp = catchright.Clone(new Rectangle(state, 0, 32, 32), catchright.PixelFormat);
                        break;

                    case TrackType.P3WAYS:
                        bmp = p3ways.Clone(new Rectangle(state, 0, 32, 32), p3ways.PixelFormat);
                        break;

                    case TrackType.P3WAYR:
                        bmp = p3wayr.Clone(new Rectangle(state, 0, 32, 32), p3wayr.PixelFormat);
                        break;

                    case TrackType.P3WAYL:
                        bmp = p3wayl.Clone(new Rectangle(state, 0, 32, 32), p3wayl.PixelFormat);
                        break;

                    case TrackType.CROSSING1:
                        bmp = crossing1.Clone(new Rectangle(state, 0, 32, 32), crossing1.PixelFormat);
                        break;

                    case TrackType.CROSSING1B:
                        bmp = crossing1b.Clone(new Rectangle(state, 0, 32, 32), crossing1b.PixelFormat);
                        break;

                    case TrackType.CROSSING2:
                        bmp = crossing2.Clone(new Rectangle(state, 0, 32, 32), crossing2.PixelFormat);
                        break;

                    case TrackType.CROSSING2B:
                        bmp = crossing2b.Clone(new Rectangle(state, 0, 32, 32), crossing2b.PixelFormat);
                        break;

                    case TrackType.CROSSING3:
                        bmp = crossing3.Clone(new Rectangle(state, 0, 32, 32), crossing3.PixelFormat);
                        break;

                    case TrackType.CROSSING3B:
                        bmp = crossing3b.Clone(new Rectangle(state, 0, 32, 32), crossing3b.PixelFormat);
                        break;

                    case TrackType.SIGNALOFF:
                        bmp = signal.Clone(new Rectangle(state, 0, 32, 32), signal.PixelFormat);
                        break;

                    case TrackType.SIGNALON:
						bmp = signalon.Clone(new Rectangle(state, 0, 32, 32), signalon.PixelFormat);
                        break;

                    case TrackType.POSITIONOFF:
                        bmp = positionoff.Clone(new Rectangle(state, 0, 32, 32), positionoff.PixelFormat);
                        break;

                    case TrackType.POSITIONON:
						bmp = positionon.Clone(new Rectangle(state, 0, 32, 32), positionon.PixelFormat);
                        break;

                    case TrackType.MAIN_POSITION_ONON:
						bmp = MainPositionOnOn.Clone(new Rectangle(state, 0, 32, 32), MainPositionOnOn.PixelFormat);
                        break;

                    case TrackType.MAIN_POSITION_OFFON:
						bmp = MainPositionOffOn.Clone(new Rectangle(state, 0, 32, 32), MainPositionOffOn.PixelFormat);
                        break;

                    case TrackType.MAIN_POSITION_ONOFF:
						bmp = MainPositionOnOff.Clone(new Rectangle(state, 0, 32, 32), MainPositionOnOff.PixelFormat);
                        break;

                    case TrackType.BUTTON:
						bmp = button.Clone(new Rectangle(state, 0, 32, 32), button.PixelFormat);
                        break;

                    case TrackType.NEXTSB:
						bmp = nextsb.Clone(new Rectangle(state, 0, 32, 32), nextsb.PixelFormat );
                        break;

                    case TrackType.NONE:
                        break;

                }

                // RotateFlip turns clockwise. Angles other than 90, 180 and 270 are drawn as 0.
                if (t.angle == 90) {
                    bmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
                } else if (t.angle == 180) {
                    bmp.RotateFlip(RotateFlipType.Rotate180FlipNone);
                } else if (t.angle == 270) {
                    bmp.RotateFlip(RotateFlipType.Rotate270FlipNone);
                }

                g.DrawImage(bmp, t.location.X*dpiscale, t.location.Y*dpiscale);
                bmp.Dispose();
                // When no case replaced bmp, noneFrame is the same object and was just disposed
                // above.
                if (noneFrame != bmp)
                    noneFrame.Dispose();
            }

            // Font size follows the cell size: 11 at 32 px, and 11*48/32 = 16 at 48 px, after
            // integer division.
            Font textfont = new Font( "Arial", 11*dpiscale/32 );
            SolidBrush drawBrush = new SolidBrush(Color.Black);
            StringFormat sf = new StringFormat();
            sf.Alignment = StringAlignment.Center;

            foreach (TextData t in layoutdata.textdata) {
                // Centred text is anchored at the middle of its cell (x+0.5), and all text is
                // raised 5 pixels above the top of the row.
                if (t.center)
                    g.DrawString(t.text, textfont, drawBrush, (float)(t.location.X+0.5)*dpiscale, t.location.Y*dpiscale-5, sf);
                else
                    g.DrawString(t.text, textfont, drawBrush, (float)t.location.X*dpiscale, t.location.Y*dpiscale-5);
            }

            textfont.Dispose();
            drawBrush.Dispose();
            sf.Dispose();
            g.Dispose();

            // The layout is drawn at 100% first and then resampled to the scale chosen in the
            // combo. For example, at scale 50 a 10 by 5 cell layout at 32 px becomes 160 by 80 px.
            // The shown image is replaced on every redraw, so the old one and the full-size
            // drawing are released here.
            Image old = pictureBox1.Image;
            pictureBox1.Image = new Bitmap(b,m*dpiscale*layoutdata.scale/100,n*dpiscale*layoutdata.scale/100);
            old?.Dispose();
            b.Dispose();
            pictureBox1.Refresh();
        }

        private void rotate180ToolStripMenuItem_Click(object sender, EventArgs e) {
            // Mirrors every tile and text through the layout's extent plus one. With a highest
            // column of 9, max_x becomes 10, so x 2 goes to 8 and x 9 goes to 1. Angles are turned
            // by 180 so that the pictures still join up.
            int max_x = 1;
            int max_y = 1;
            foreach (TrackData t in layoutdata.trackdata) {
                max_x = Math.Max(max_x, t.location.X);
                max_y = Math.Max(max_y, t.location.Y);
            }

            max_x++;
            max_y++;

            foreach (TrackData t in layoutdata.trackdata) {
                t.location = new Point(max_x - t.location.X, max_y - t.location.Y);
                t.angle = (t.angle + 180) % 360;
            }

            foreach (TextData t in layoutdata.textdata) {
                t.location = new Point(max_x - t.location.X, max_y - t.location.Y);
                // Left-aligned text is pulled back a quarter cell per character, so an 8-character
                // label moves 2 cells left and still reads across the same area.
                if (!t.center)
                    t.location.X -= t.text.Length / 4;
            }
            layoutChanged=true;
            DrawTrack();
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e) {
            MessageBox.Show("Simple NX route control program\r\n\r\nVersion 1.2c\r\n\r\n© 2026 Sam Example, Example Model Railway Club", "About NX");
        }

        private void helpToolStripMenuItem1_Click(object sender, EventArgs e) {
            // The help file is looked up by relative path, so it must be found from the working
            // directory.
            Help.ShowHelp(this, "nx.chm");
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e) {
            string s = scaleCB.Text;
            // The percent sign becomes a space, which Convert.ToInt32 accepts, so "90%" becomes
            // 90. Text typed into the box that is not a number makes Convert.ToInt32 throw.
            s = s.Replace("%", " ");
            layoutdata.scale = Convert.ToInt32(s);
            if (logging == 2) Log("New scale " + layoutdata.scale.ToString());
            DrawTrack();
        }

        private void openToolStripMenuItem_Click(object sender, EventArgs e) {

            // Answering Yes returns without opening, so the current layout can be saved first.
            if( layoutChanged ) {
                if( MessageBox.Show("Layout has unsaved changes, do you want to save ?","NX",
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes ) {
                    return;
                }
            }
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "nx files (*.xml)|*.xml|All files (*.*)|*.*";
            openFileDialog.RestoreDirectory = true;

            if (openFileDialog.ShowDialog() == DialogResult.OK) {
                OpenLayout(openFileDialog.FileName);
            }
        }

        /// <summary>
        /// File>Open after the dialog: rewrites legacy type names in the file, loads it and resets
        /// the run-time state.
        /// </summary>
        internal void OpenLayout(string fileName) {
            // Read the file text
            string info = System.IO.File.ReadAllText(fileName);

            // Clean it up history

            info = info.Replace("SMAINOFF", "MAIN_POSITION_OFFON");
            // SSHUNTOFF is replaced before SHUNTOFF because the shorter name is part of the longer
            // one. The other order would turn SSHUNTOFF into SPOSITIONOFF, which is no member of
            // TrackType.
            info = info.Replace("SSHUNTOFF", "MAIN_POSITION_ONOFF");
            info = info.Replace("SALLON", "MAIN_POSITION_ONON");
            info = info.Replace("SHUNTON", "POSITIONON");
            info = info.Replace("SHUNTOFF", "POSITIONOFF");

            // Write it back to the file.
            System.IO.File.WriteAllText(fileName, info);

            // The file has already been rewritten on disk at this point, even when the user later
            // discards the layout.
            lock (layoutdata.trackdata) layoutdata.trackdata.Clear();
            layoutdata.routedata.Clear();
            layoutdata.textdata.Clear();
            var serializer = new XmlSerializer(typeof(LayoutData));
            using (var reader = new FileStream(fileName, FileMode.Open)) {
                layoutdata = (LayoutData)serializer.Deserialize(reader);
            }
            // An empty result is replaced by a new layout with the defaults from LayoutData's
            // constructor.
            if(layoutdata == null) {
                layoutdata = new LayoutData();
            }


            scaleCB.Text = layoutdata.scale.ToString() + "%";

            // state and pointdata are not saved. Every tile starts unmarked, and at UNKNOWN so
            // that the first command to each point goes out.
            foreach (TrackData d in layoutdata.trackdata) {
                d.state = 0;
                d.pointdata = Direction.UNKNOWN;
            }

            // inuse is saved with the routes, so it is cleared here. Otherwise a route set before
            // saving would still count as in use.
            foreach (RouteData r in layoutdata.routedata) {
                r.inuse = false;
            }

            DrawTrack();
            // Setting Size raises Resize, whose handler stores the same size back into the layout.
            this.Size = new Size(layoutdata.FormWidth, layoutdata.FormHeight);

            setOperateMode(layoutdata.operatemode);
            layoutChanged = false;

            // Prunes routes whose ends are no longer buttons and member blocks that no longer
            // exist. These are logged.
            CheckRoutesTable();
        }

        private void saveToolStripMenuItem_Click(object sender, EventArgs e) {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "nx files (*.xml)|*.xml|All files (*.*)|*.*";
            if (saveFileDialog.ShowDialog() == DialogResult.OK) {
                SaveLayout(saveFileDialog.FileName);
            }
        }

        internal void SaveLayout(string fileName) {
            // XmlSerializer writes only public fields that are not marked XmlIgnore, so run-time
            // state, point positions and the signal address fields are not saved.
            var serializer = new XmlSerializer(typeof(LayoutData));
            var writer = new StreamWriter(fileName);
            var xwriter = new XmlTextWriter(writer);

            serializer.Serialize(xwriter, layoutdata); 
            writer.Close();

            layoutChanged=false;
        }

private void newToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Yes returns without clearing, as in Open. New clears tiles, routes and texts but
            // keeps scale, mode and window size, and marks the empty layout as changed.
            if( layoutChanged ) {
                if( MessageBox.Show("Layout has unsaved changes, do you want to save ?","NX",
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes ) {
                    return;
                }
            }
            lock (layoutdata.trackdata) layoutdata.trackdata.Clear();
            layoutdata.routedata.Clear();
            layoutdata.textdata.Clear();
            DrawTrack();
            layoutChanged=true;
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e) {
            Application.Exit();
        }

        private void logFileToolStripMenuItem_Click(object sender, EventArgs e) {
            // Switching on opens Logfile.Log in the working directory, replacing any earlier file,
            // and starts it with the current time.
            if (logFileToolStripMenuItem.Checked) {
                logFileToolStripMenuItem.Checked = false;
                if (LogFile != null) {
                    LogFile.Close();
                }
            } else {
                logFileToolStripMenuItem.Checked = true;
                LogFile = new StreamWriter("Logfile.Log");
                LogFile.WriteLine(DateTime.Now);
            }
        }

        /// <summary>
        /// Mode 0 is edit, 1 points and 2 NX. The mode is stored in the layout so that it is saved,
        /// and items[1] of the menu strip, the Edit menu, is renamed to show the mode. Only edit
        /// mode shows the Add, Routes, Move Track, Text Table and Rotate items.
        /// </summary>
        private void setOperateMode(int i) {
            layoutdata.operatemode = i;
            if( i == 0 ) {
                menuStrip1.Items[1].Text = "Edit";
                operateToolStripMenuItem.CheckState = CheckState.Checked;
                testToolStripMenuItem.CheckState = CheckState.Unchecked;
                operateToolStripMenuItem1.CheckState = CheckState.Unchecked;
                addToolStripMenuItem.Visible = true;
                routesToolStripMenuItem.Visible = true;
                moveTrackToolStripMenuItem.Visible = true;
                textTableToolStripMenuItem.Visible = true;
                toolStripMenuItem6.Visible = true;
                logging = 2;
            } else 
            if( i == 1 ) {
                menuStrip1.Items[1].Text = "Points Mode";
                operateToolStripMenuItem.CheckState = CheckState.Unchecked;
                testToolStripMenuItem.CheckState = CheckState.Checked;
                operateToolStripMenuItem1.CheckState = CheckState.Unchecked;
                addToolStripMenuItem.Visible = false;
                routesToolStripMenuItem.Visible = false;
                moveTrackToolStripMenuItem.Visible = false;
                // Leaving edit mode ends a move as unchecking Move Track does: overlaps are
                // removed and the selection is dropped, so arrow keys no longer move tiles.
                if (moveTrackToolStripMenuItem.Checked) MoveTrack_click(null, EventArgs.Empty);
                textTableToolStripMenuItem.Visible = false;
                toolStripMenuItem6.Visible = false;
                logging = 2;
            } else {
                menuStrip1.Items[1].Text = "NX mode";
                operateToolStripMenuItem.CheckState = CheckState.Unchecked;
                testToolStripMenuItem.CheckState = CheckState.Unchecked;
                operateToolStripMenuItem1.CheckState = CheckState.Checked;
                addToolStripMenuItem.Visible = false;
                routesToolStripMenuItem.Visible = false;
                moveTrackToolStripMenuItem.Visible = false;
                if (moveTrackToolStripMenuItem.Checked) MoveTrack_click(null, EventArgs.Empty);
                textTableToolStripMenuItem.Visible = false;
                toolStripMenuItem6.Visible = false;
                logging = 2;
                // Entering NX mode drops any half-chosen entry button and clears every tile's
                // state, occupancy bit included, so that routes start from a clean picture.
                from = to = -1;
                foreach (TrackData t in layoutdata.trackdata) {
                    t.state = 0;
                }
                DrawTrack();
            }
        }

        private void pointsToolStripMenuItem_Click(object sender, EventArgs e) {
            setOperateMode(1);
        }

        private void nxToolStripMenuItem1_Click(object sender, EventArgs e) {
            setOperateMode(2);
        }

        private void editToolStripMenuItem_Click(object sender, EventArgs e) {
            setOperateMode( 0 );
        }

        private void textTableToolStripMenuItem_Click(object sender, System.EventArgs e) {
            TextTable frm = new TextTable();
            frm.ShowDialog();
            DrawTrack();
        }

        private int NextBlockNumber() {
            // One more than the highest block number in use, so blocks 3 and 7 give 8 and an empty
            // layout gives 1. Numbers freed below the highest are not reused.
            int b = 1;
            foreach (TrackData t in layoutdata.trackdata) {
                if (t.blocknumber >= b) {
                    b = t.blocknumber+1;
                }
            }
            return b;
        }

        ////////// Add Track //////////

        private void ClearAddTrack() {
            // Unchecks every Add item. Each Add handler then checks its own item, so only one
            // stays checked.
            noneMenuItem.Checked = false;
            trackToolStripMenuItem.Checked = false;
            pointToolStripMenuItem.Checked = false;
            toolStripMenuItem1.Checked = false;
            leftPointToolStripMenuItem.Checked = false;
            rightPointToolStripMenuItem.Checked = false;
            wayToolStripMenuItem.Checked = false;
            crossingToolStripMenuItem.Checked = false;
            crossing2ToolStripMenuItem.Checked = false;
            crossing3ToolStripMenuItem.Checked = false;
            signalToolStripMenuItem.Checked = false;
            shuntToolStripMenuItem.Checked = false;
            toolStripMenuItem5.Checked = false;
            catchPointLeftToolStripMenuItem.Checked = false;
            catchPointRightToolStripMenuItem.Checked = false;
            mainToolStripMenuItem.Checked = false;
        }

        /// <summary>
        /// Nothing makes left clicks on empty cells place no tile.
        /// </summary>
        private void noneMenuItem_Click(object sender, EventArgs e) {
            ClearAddTrack();
            tracktype = TrackType.NONE;
            noneMenuItem.Checked = true;
        }

        private void straightToolStripMenuItem_Click(object sender, EventArgs e) {
            ClearAddTrack();
            tracktype = TrackType.STRAIGHT;
            trackToolStripMenuItem.Checked = true;
        }

        private void angledToolStripMenuItem_Click(object sender, EventArgs e) {
            ClearAddTrack();
            tracktype = TrackType.ANGLE;
            pointToolStripMenuItem.Checked = true;
        }

        private void leftPointToolStripMenuItem_Click(object sender, EventArgs e) {
            ClearAddTrack();
            tracktype = TrackType.LEFT;
            leftPointToolStripMenuItem.Checked = true;
        }

        private void rightPointToolStripMenuItem_Click(object sender, EventArgs e) {
            ClearAddTrack();
            tracktype = TrackType.RIGHT;
            rightPointToolStripMenuItem.Checked = true;
        }

        private void wayToolStripMenuItem_Click(object sender, EventArgs e) {
            ClearAddTrack();
            tracktype = TrackType.P3WAYS;
            wayToolStripMenuItem.Checked = true;
        }
        private void crossingToolStripMenuItem_Click(object sender, EventArgs e) {
            ClearAddTrack();
            tracktype = TrackType.CROSSING1;
            crossingToolStripMenuItem.Checked = true;
        }

        private void crossing2ToolStripMenuItem_Click(object sender, EventArgs e) {
            ClearAddTrack();
            tracktype = TrackType.CROSSING2;
            crossing2ToolStripMenuItem.Checked = true;
        }
        private void crossing3ToolStripMenuItem_Click(object sender, EventArgs e) {
            ClearAddTrack();
            tracktype = TrackType.CROSSING3;
            crossing3ToolStripMenuItem.Checked = true;
        }

        private void catchPointLeftToolStripMenuItem_Click(object sender, EventArgs e) {
            ClearAddTrack();
            tracktype = TrackType.CATCHLEFT;
            catchPointLeftToolStripMenuItem.Checked = true;
        }

        private void catchPointRightToolStripMenuItem_Click(object sender, EventArgs e) {
            ClearAddTrack();
            tracktype = TrackType.CATCHRIGHT;
            catchPointRightToolStripMenuItem.Checked = true;
        }

        private void signalToolStripMenuItem_Click(object sender, EventArgs e) {
            ClearAddTrack();
            // New main signals start in the off form, and later clicks in edit mode switch the
            // drawn form.
            tracktype = TrackType.SIGNALOFF;
            signalToolStripMenuItem.Checked = true;
        }

        private void mainToolStripMenuItem_Click(object sender, EventArgs e) {
            ClearAddTrack();
            // The position-light kinds start in the on-on form, and edit-mode clicks cycle ON-ON,
            // OFF-ON, ON-OFF.
            tracktype = TrackType.MAIN_POSITION_ONON;
            mainToolStripMenuItem.Checked = true;
        }

        private void shuntToolStripMenuItem_Click(object sender, EventArgs e) {
            ClearAddTrack();
            tracktype = TrackType.POSITIONOFF;
            shuntToolStripMenuItem.Checked = true;
        }

        private void buttonToolStripMenuItem1_Click(object sender, EventArgs e) {
            ClearAddTrack();
            tracktype = TrackType.BUTTON;
            toolStripMenuItem1.Checked = true;
        }

        private void toolStripMenuItem5_Click(object sender, EventArgs e) {
            ClearAddTrack();
            tracktype = TrackType.NEXTSB;
            toolStripMenuItem5.Checked = true;
        }

        /////////////////////////////////

        private void rotate90ToolStripMenuItem_Click(object sender, EventArgs e) {
            // Turns the clicked tile 90 degrees clockwise, wrapping 270 back to 0.
            if (MouseTrack != null) {
                MouseTrack.angle += 90;
                if (MouseTrack.angle >= 360) {
                    MouseTrack.angle = 0;
                }
                layoutChanged=true;
            }
            DrawTrack();
        }

        private void deleteToolStripMenuItem_Click(object sender, EventArgs e) {
            if (MouseTrack != null) {
                // Routes are checked after the tile is removed, so its block number is pruned from
                // every route's member lists. A route that used it as from or to stays.
                lock (layoutdata.trackdata) layoutdata.trackdata.Remove(MouseTrack);
                CheckRoutesTable();
                layoutChanged=true;
            }
            DrawTrack();
        }


        /// <summary>
        /// Releases a route. It clears bit 1 on every member tile, leaving any occupancy bit 2,
        /// puts signals back to NORMAL, and clears the entry button's mark so that it can be
        /// pressed again. It also resets from and to. The exit button's state is not changed here.
        /// </summary>
        public void ClearNXRoute( RouteData r ) {
            TrackData t;
            r.inuse = false;

            foreach ( int t1 in r.pointsnormal ) {
                t = FindbyBlock(t1);
                if (t != null) {
                    t.state &= ~1;
                }
            }
            foreach (int t1 in r.pointsreversed) {
                t = FindbyBlock(t1);
                if(t != null) {
                    t.state &= ~1;
                }
            }
            foreach (int t1 in r.p3WayLeft) {
                t = FindbyBlock(t1);
                if(t != null) {
                    t.state &= ~1;
                }
            }
            foreach (int t1 in r.signals) {
                t = FindbyBlock(t1);
                if(t != null) {
                    t.state &= ~1;
                    // Catch points in the signals list go through Operate with REVERSE, which
                    // sends nothing when pointdata is already REVERSE.
                    if( t.tracktype == TrackType.CATCHLEFT ||
                        t.tracktype == TrackType.CATCHRIGHT ) {
                        Operate( t, Direction.REVERSE );
                    } else
                    OperateSignal( t, Direction.NORMAL, t1, r );
                }
            }
            foreach (int t1 in r.trackblocks) {
                t = FindbyBlock(t1);
                if(t != null) {
                    t.state &= ~1;
                }
            }

            t = FindbyBlock(r.from);
            if (t != null) {
                t.state &= ~1;
            }

            from = to = -1;
            DrawTrack();
        }

        /// <summary>
        /// Takes a route. It marks each member tile, drives points through OperatePoints, sets
        /// crossings to the drawn form the route needs, operates signals, and swaps signal tiles to
        /// the form that shows the route. Each list is done in turn, and members that no longer
        /// exist are skipped.
        /// </summary>
        public void SetNXRoute( RouteData r ) {
            TrackData t;
            r.inuse = true;

            foreach ( int n in r.pointsnormal ) {
                t = FindbyBlock(n);
                if (t != null) {
                    t.state |= 1;
                    if(t.tracktype == TrackType.LEFT ||
                       t.tracktype == TrackType.LEFTLEFT ||
                       t.tracktype == TrackType.RIGHT ||
                       t.tracktype == TrackType.RIGHTRIGHT ||
                       t.tracktype == TrackType.P3WAYR ||
                       t.tracktype == TrackType.P3WAYS ||
                       t.tracktype == TrackType.P3WAYL ) {
                            // The marked tile is drawn before the point is driven, because each
                            // command pauses for OPDELAY or longer and the mark would not show
                            // until the end.
                            DrawTrack();
                            OperatePoints( t, Direction.NORMAL );
                    }
                    if( t.tracktype == TrackType.CROSSING1 ||
                        t.tracktype == TrackType.CROSSING1B ) {
                            t.tracktype = TrackType.CROSSING1;
                    }
                    if( t.tracktype == TrackType.CROSSING2 ||
                        t.tracktype == TrackType.CROSSING2B ) {
                            t.tracktype = TrackType.CROSSING2;
                    }
                    if( t.tracktype == TrackType.CROSSING3 ||
                        t.tracktype == TrackType.CROSSING3B ) {
                            t.tracktype = TrackType.CROSSING3;
                    }
                }
            }
            foreach (int n in r.pointsreversed) {
                t = FindbyBlock(n);
                if (t != null) {
                    t.state |= 1;
                    if(t.tracktype == TrackType.LEFT ||
                       t.tracktype == TrackType.LEFTLEFT ||
                       t.tracktype == TrackType.RIGHT ||
                       t.tracktype == TrackType.RIGHTRIGHT ) {
                            DrawTrack();
                            OperatePoints( t, Direction.REVERSE );
                    }
                    if(t.tracktype == TrackType.P3WAYR ||
                       t.tracktype == TrackType.P3WAYS ||
                       t.tracktype == TrackType.P3WAYL ) {
                            DrawTrack();
                            // A three-way point in the reversed list is set to its right-hand
                            // road.
                            OperatePoints( t, Direction.RIGHT );
                    }
                    if( t.tracktype == TrackType.CROSSING1 ||
                        t.tracktype == TrackType.CROSSING1B ) {
                            t.tracktype = TrackType.CROSSING1B;
                    }
                    if( t.tracktype == TrackType.CROSSING2 ||
                        t.tracktype == TrackType.CROSSING2B ) {
                            t.tracktype = TrackType.CROSSING2B;
                    }
                    if( t.tracktype == TrackType.CROSSING3 ||
                        t.tracktype == TrackType.CROSSING3B ) {
                            t.tracktype = TrackType.CROSSING3B;
                    }
                }
            }
            // Three-way points in this list are set to their left-hand road.
            foreach (int n in r.p3WayLeft) {
                t = FindbyBlock(n);
                if (t != null) {
                    t.state |= 1;
                    DrawTrack();
                    if(t.tracktype == TrackType.P3WAYR ||
                       t.tracktype == TrackType.P3WAYS ||
                       t.tracktype == TrackType.P3WAYL ) {
                            OperatePoints( t, Direction.LEFT );
                    }
                }
            }
            foreach (int n in r.signals) {
                t = FindbyBlock(n);
                if (t != null) {
                    if( t.tracktype == TrackType.CATCHLEFT ||
                        t.tracktype == TrackType.CATCHRIGHT ) {
                        Operate( t, Direction.REVERSE );
                    } else
                    if( IsSignal( t ) )
                        OperateSignal( t, Direction.REVERSE, n, r );
                    t.state |= 1;
                    if( t.tracktype == TrackType.SIGNALON ) {
                        t.tracktype = TrackType.SIGNALOFF;
                        t.pointdata = Direction.MAINON;
                    }
                    if( t.tracktype == TrackType.POSITIONON ) {
                        t.tracktype = TrackType.POSITIONOFF;
                        t.pointdata = Direction.POSITIONON;
                    }
                    // Entries above 10000 come from shunt-aspect signals, so a dual-aspect signal
                    // is drawn ON-OFF. A plain entry draws it OFF-ON.
                    if( n > 10000 ) {
                        if(t.tracktype == TrackType.MAIN_POSITION_OFFON ||
                           t.tracktype == TrackType.MAIN_POSITION_ONOFF ) {
                            t.tracktype = TrackType.MAIN_POSITION_ONOFF;
                            t.pointdata = Direction.POSITIONON;
                        }
                    } else
                    {
                        if(t.tracktype == TrackType.MAIN_POSITION_OFFON ||
                           t.tracktype == TrackType.MAIN_POSITION_ONOFF ) {
                            t.tracktype = TrackType.MAIN_POSITION_OFFON;
                            t.pointdata = Direction.MAINON;
                        }
                    }
                    DrawTrack();
                }
            }
            // Signals that the route only passes through are drawn in their on form. Every block
            // here gets pointdata NORMAL.
            foreach (int n in r.trackblocks) {
                t = FindbyBlock(n);
                if (t != null) {
                    if( t.tracktype == TrackType.SIGNALOFF )
                        t.tracktype = TrackType.SIGNALON;
                    if( t.tracktype == TrackType.POSITIONOFF )
                        t.tracktype = TrackType.POSITIONON;
                    if(t.tracktype == TrackType.MAIN_POSITION_OFFON ||
                       t.tracktype == TrackType.MAIN_POSITION_ONOFF ) {
                        t.tracktype = TrackType.MAIN_POSITION_ONON;
                    }
                    t.state |= 1;
                    t.pointdata = Direction.NORMAL;
                }
            }
            DrawTrack();
        }

        /// <summary>
        /// NX-mode click. A first button press chooses the entry. A press on a marked entry with no
        /// entry pending releases its routes in use. A second button press looks up the matching
        /// route and sets it, unless one of its tiles is already marked. Clicking anything but a
        /// button drops a pending entry.
        /// </summary>
        private void LayoutNX() {

            if( MouseTrack == null ) {
                return;
            }

            if (MouseTrack.tracktype != TrackType.BUTTON) {
                Log("NX - Not a button at " + MouseTrack.location.ToString() );
                if (from != -1) {
                    TrackData t = FindbyBlock(from);
                    if (t != null && t.tracktype == TrackType.BUTTON) {
                        t.state &= ~1;
                    }
                    DrawTrack();
                }
                to = from = -1;
                return;
            }

            /* Look for clear route */
            if (from == -1 && MouseTrack.state == 1) {
                MouseTrack.state = 0;
                foreach (RouteData r in layoutdata.routedata) {
                    if (r.from == MouseTrack.blocknumber) {
                        if( r.inuse ) {
                            ClearNXRoute(r);
                        }
                    }
                }
                DrawTrack();
                return;
            }

            /* Look for from routable button */
            if( from == -1 ) {
                from = MouseTrack.blocknumber;
                MouseTrack.state = 1;
                Log("NX - From set at " + from.ToString());
                DrawTrack();
                return;
            }

            /* Look for To routable button */
            if( to == -1 ) {
                bool validroute = false;
                to = MouseTrack.blocknumber;
                // Pressing the entry button again cancels it.
                if (from == to) {
                    MouseTrack.state = 0;
                    to = from = -1;
                    DrawTrack();
                    Log("NX - Clear from button at " + MouseTrack.blocknumber.ToString() );
                    return;
                }
                TrackData f = FindbyBlock(from);
                TrackData t = FindbyBlock(to);

                /* find route from - to */
                foreach (RouteData r in layoutdata.routedata) {
                    // The first route found with this entry and exit wins. If the entry tile is
                    // gone, f is null and no route can match.
                    if (f != null && r.from == from && r.to == to ) {
                        validroute = true;
                        string msg = "";
                        bool busy = r.inuse;
                        if (busy) {
                            msg += " route inuse,";
                        }

                        // A route is refused if any of its tiles already carries bit 1 from
                        // another route. Each list stops at its first hit, adding one reason to
                        // the log message.
                        foreach (int rp in r.pointsnormal) {
                            TrackData t1 = FindbyBlock(rp);
                            if(t1 != null && ( t1.state & 1 ) != 0 ) {
                                busy = true;
                                msg += " normal or 3 Way Straight in use ";
                                break;
                            }
                        }
                        foreach (int rp in r.pointsreversed) {
                            TrackData t1 = FindbyBlock(rp);
                            if( t1 != null && ( t1.state & 1 ) != 0 ) {
                                busy = true;
                                msg += " reverse or 3 Way right in use ";
                                break;
                            }
                        }
                        foreach (int rp in r.p3WayLeft) {
                            TrackData t1 = FindbyBlock(rp);
                            if( t1 != null && ( t1.state & 1 ) != 0 ) {
                                busy = true;
                                msg += " 3 way Left in use ";
                                break;
                            }
                        }
                        foreach (int rp in r.signals) {
                            TrackData t1 = FindbyBlock(rp);
                            if( t1 != null && ( t1.state & 1 ) != 0 ) {
                                busy = true;
                                msg += " signal in use ";
                                break;
                            }
                        }
                        foreach (int rp in r.trackblocks) {
                            TrackData t1 = FindbyBlock(rp);
                            if( t1 != null && ( t1.state & 1 ) != 0 ) {
                                busy = true;
                                msg += " track in use ";
                                break;
                            }
                        }
                        /* Reject if already in use */
                        if( busy ) {
                            f.state &= ~1;
                            r.inuse = false;
                            to = from = -1;
                            DrawTrack();
                            Log( msg );
                            return;
                        }
                        SetNXRoute(r);
                        to = from = -1;
                        return;
                    }
                }
                // No route was found, so the entry mark is cleared and the choice is dropped.
                if(validroute == false) {
                    TrackData t1 = FindbyBlock(from);
                    if(t1 != null) {
                        t1.state &= ~1;
                    }
                    Log("Not a valid route " + from.ToString() + " to " + to.ToString() );
                    to = from = -1;
                }
            }
            DrawTrack();
        }

        /// <summary>
        /// Points-mode left click. Signals swap between on and off using bit 1. Points move to
        /// their next position: a two-way point changes between normal and reverse, and a three-way
        /// point steps straight, right, left, straight. Crossings and catch points are not handled
        /// here.
        /// </summary>
        private void LayoutPoints() {

            if( MouseTrack == null ) {
                return;
            }

            if( IsSignal( MouseTrack ) ) {
                // Only state 0 turns a signal on. A signal showing occupancy (2 or 3) takes the
                // else branch and is sent NORMAL.
                if( MouseTrack.state == 0 ) {
                    MouseTrack.state |= 1;
                    // With no route, OperateSignal drives only the first signal head.
                    OperateSignal( MouseTrack, Direction.REVERSE,0,null );
                }
                else {
                    MouseTrack.state &= ~1;
                    OperateSignal( MouseTrack, Direction.NORMAL,0,null );
                }
                DrawTrack();
                return;
            }
            
            Direction dir = Direction.UNKNOWN;
            
            if(MouseTrack.tracktype == TrackType.LEFT ||
               MouseTrack.tracktype == TrackType.RIGHT )
                    dir = Direction.REVERSE;

            if(MouseTrack.tracktype == TrackType.LEFTLEFT ||
               MouseTrack.tracktype == TrackType.RIGHTRIGHT ||
                MouseTrack.tracktype == TrackType.P3WAYL )
                    dir = Direction.NORMAL;

            if( MouseTrack.tracktype == TrackType.P3WAYS )
                dir = Direction.RIGHT;

            if( MouseTrack.tracktype == TrackType.P3WAYR )
                dir = Direction.LEFT;
            
            if( dir != Direction.UNKNOWN ) {
                OperatePoints(MouseTrack, dir);
                DrawTrack();
            }
        }

        /// <summary>
        /// Drives a point and its crossover partner, if it has one. Two two-way points get the same
        /// direction. When one of the pair is three-way, FindCrossoverDirection tells which road of
        /// the three-way point conflicts with the two-way one, and the partner is set so that the
        /// pair stays consistent.
        /// </summary>
        private void OperatePoints( TrackData mt, Direction dir ) {
            if(mt == null ) {
                return;
            }

            TrackData mt2 = FindCrossover(mt);
            if( mt2 == null ) {
                Operate(mt, dir);
                return;
            }

            /* mt2 is DCC or CBUS crossover, find a direction if present */

            if( mt.tracktype == TrackType.LEFT ||
                mt.tracktype == TrackType.LEFTLEFT ||
                mt.tracktype == TrackType.RIGHT ||
                mt.tracktype == TrackType.RIGHTRIGHT )
            {
                Operate(mt, dir);
                Direction crossoverdir;

                if( mt2.tracktype == TrackType.LEFT ||
                    mt2.tracktype == TrackType.LEFTLEFT ||
                    mt2.tracktype == TrackType.RIGHT ||
                    mt2.tracktype == TrackType.RIGHTRIGHT )
                {
                    Operate(mt2, dir);
                    return;
                }
                
                crossoverdir = FindCrossoverDirection( mt, mt2 );

                /* Operate crossover in a conflicting position */
                if( dir == Direction.NORMAL ) {
                    // The second point is set normal only if its position is unknown or it sits on
                    // the conflicting road. Otherwise it is left alone.
                    if( mt2.pointdata == Direction.UNKNOWN ||   /* neither or direction not unknown */
                        mt2.pointdata == crossoverdir ) {  /* position required i.e. direction is the crossover direction */
                        Operate(mt2, Direction.NORMAL);   /* then opeate second point in the normal position */
                        return;
                    }
                } else {
                    // Operate ignores UNKNOWN for a three-way point, so a partner with no matching
                    // crossover address stays where it is.
                    Operate(mt2, crossoverdir);       /* set second point to opposite or confliting position */
                    return;
                }
            } else { /* first point is 3 Way */
                Operate(mt, dir);
                // Here the arguments are reversed, so the direction is found from the partner's
                // crossover address into this three-way point.
                Direction crossoverdir = FindCrossoverDirection( mt2, mt);
                /* Operate crossover in a conflicting position */
                if( dir == crossoverdir ) {
                    Operate(mt2, dir==Direction.NORMAL ? Direction.NORMAL : Direction.REVERSE);
                }
                else {
                    Operate(mt2, Direction.NORMAL);
                }
                return;
            }
        }
        
        /// <summary>
        /// Looks for t as a three-way point that refers back to f through its crossover address.
        /// The result is RIGHT if f's non-zero crossover address is t's main address, LEFT if it is
        /// t's three-way address, and UNKNOWN otherwise. An unset crossover on f never matches.
        /// </summary>
        private Direction FindCrossoverDirection( TrackData f, TrackData t ) {        
            if( f != null && t != null ) {
                if( t.tracktype == TrackType.P3WAYS ||
                    t.tracktype == TrackType.P3WAYR ||
                    t.tracktype == TrackType.P3WAYL )
                {
                    if( t.dccCrossover == f.dccaddress || t.cbusCrossover == f.cbusaddress ) {
                        if( ( f.dccCrossover != 0 && f.dccCrossover == t.dccaddress ) ||    /* found second point */
                            ( f.cbusCrossover.X != 0 && f.cbusCrossover == t.cbusaddress ) ) {  /* found direction if present */
                            return Direction.RIGHT;
                        }
                        else 
                        if( ( f.dccCrossover != 0 && f.dccCrossover == t.dcc3way ) ||
                            ( f.cbusCrossover.X != 0 && f.cbusCrossover == t.cbus3way ) ) {
                            return Direction.LEFT;
                        }
                    }
                }                   
            }
            return Direction.UNKNOWN;
        }
        
        /// <summary>
        /// Finds the crossover partner. A non-zero DCC crossover address is used before the CBUS
        /// one, and the first tile whose main or three-way address matches is returned. Zero means
        /// no crossover.
        /// </summary>
        private TrackData FindCrossover( TrackData mt ) {
            if(mt == null) {
                return null;
            }
            if(mt.dccCrossover != 0) {
                foreach( TrackData t in layoutdata.trackdata ) {
                        if( mt.dccCrossover == t.dccaddress ||
                            mt.dccCrossover == t.dcc3way) {
                            return t;
                        }
                }
            } else if(mt.cbusCrossover.X != 0) {
                foreach( TrackData t in layoutdata.trackdata ) {
                        if( mt.cbusCrossover == t.cbusaddress ||
                            mt.cbusCrossover == t.cbus3way) {
                            return t;
                        }
                }
            }
            return null;
        }

        private void MarkAngle(int newstate, TrackData mt, Point loc, int dir, int dir2) {
            // Walks a diagonal of angled tiles, stepping in dir and then dir2 in turn. From (5,5)
            // with 0 and 90 it visits (6,5), (6,6), (7,6) and so on. It stops at the first cell
            // that is empty or holds another kind of tile. dir must be 0, 90, 180 or 270, and
            // callers pass only those. loc is a copy, so the caller's tile does not move.
            for (; ; ) {
                if (dir == 0) loc.X++;
                if (dir == 90) loc.Y++;
                if (dir == 180) loc.X--;
                if (dir == 270) loc.Y--;
                TrackData t1 = FindbyLocation(loc);
                if (t1 != null && t1.tracktype == mt.tracktype) {
                    t1.state = newstate;
                    int t = dir;
                    dir = dir2; dir2 = t;
                } else break;
            }
        }

        private void MarkStraight(int newstate, TrackData mt, Point loc, int dir) {
            // Same walk in one straight line. It gives each following tile of the same kind the
            // new state, until it reaches a gap or a different tile.
            for (; ; ) {
                if (dir == 0) loc.X++;
                if (dir == 90) loc.Y++;
                if (dir == 180) loc.X--;
                if (dir == 270) loc.Y--;
                TrackData t1 = FindbyLocation(loc);
                if (t1 != null) {
                    if (t1.tracktype != mt.tracktype)
                        break;
                    t1.state = newstate;
                } else break;
            }
        }

		// Mark Blocks
		
		private void MarkBlocks(TrackData mt) {

			// Toggles the clicked tile's mark and copies its whole state along the run of track it
			// belongs to. This lets one click mark or unmark a length of plain track while
			// recording a route.
			mt.state ^= 1;

            switch(mt.tracktype) {
                case TrackType.STRAIGHT:
                    switch( mt.angle) {
                        case 0:
                        case 180:
                            // A horizontal straight spreads the mark east and west, and a vertical
                            // one spreads it south and north.
                            MarkStraight(mt.state, mt, mt.location, 0);
                            MarkStraight(mt.state, mt, mt.location, 180);
                            break;
                        case 90:
                        case 270:
                            MarkStraight(mt.state, mt, mt.location, 90);
                            MarkStraight(mt.state, mt, mt.location, 270);
                            break;
                    }
                    break;
                case TrackType.ANGLE:
                    switch( mt.angle ) {
                        case 0:
                            // Each angle value pairs the two step orders that trace the diagonal
                            // away from both ends of the tile.
                            MarkAngle(mt.state, mt, mt.location, 0, 90);
                            MarkAngle(mt.state, mt, mt.location, 270, 180);
                            break;
                        case 180:
                            MarkAngle(mt.state, mt, mt.location, 90, 0);
                            MarkAngle(mt.state, mt, mt.location, 180, 270);
                            break;
                        case 90:
                            MarkAngle(mt.state, mt, mt.location, 0, 270);
                            MarkAngle(mt.state, mt, mt.location, 90, 180);
                            break;
                        case 270:
                            MarkAngle(mt.state, mt, mt.location, 180, 90);
                            MarkAngle(mt.state, mt, mt.location, 270, 0);
                            break;
                    }
                    break;
            }
        }

        /* Make changes at the mouse click point via Mouse left or right buttons */

        private void mouseDown(object sender, MouseEventArgs e) {
            MousePoint = e.Location;
            // Converts pixels to grid cells through both the zoom and the cell size. At scale 90
            // and dpiscale 32, pixel x 100 gives 10000/2880 = column 3.
            int x = MousePoint.X * 100 / (layoutdata.scale * dpiscale);
            MousePoint = new Point(x, (MousePoint.Y * 100) / (layoutdata.scale * dpiscale));

            MouseTrack = null;

            // With no break, the last tile at the cell is taken when several overlap, which can
            // happen during a move.
            foreach (TrackData t in layoutdata.trackdata) {
                if (t.location == MousePoint) {
                    MouseTrack = t;
                }
            }

            if( logging == 2 ) {
                Log("Mouse at " + MousePoint.X + ", " + MousePoint.Y + ((MouseTrack != null) ? ", block " + MouseTrack.blocknumber.ToString() + " " + MouseTrack.tracktype.ToString() : ""));
            }

            // In move mode clicks only choose the area. The first click sets the top-left, the
            // second the bottom-right, and a third starts a new area.
            if (moveTrackToolStripMenuItem.Checked ) {
                if(MoveTrack == 0 || MoveTrack == 2) {
                    MoveTopLeft = MousePoint;
                    Log("Move Top, Left " + MoveTopLeft.X + ", " + MoveTopLeft.Y);
                    MoveTrack = 1;
                }
                else
                if( MoveTrack == 1 ) {
                    MoveBottomRight = MousePoint;
                    Log("Move Top, Left " + MoveTopLeft.X + ", " + MoveTopLeft.Y + " Bottom, Right " + MoveBottomRight.X + ", " + MoveBottomRight.Y );
                    MoveTrack = 2;
                    DrawTrack();                    
                }
                DrawTrack();
                return;
            }

            if (MouseTrack != null && layoutdata.operatemode == 2) {
                LayoutNX();
                return;
            }

             // In points mode a right click opens the properties dialog for the tile instead of
             // switching it.
             if (MouseTrack != null && layoutdata.operatemode == 1) {
                if (e.Button == MouseButtons.Left) {
                    LayoutPoints();
                } else {
                    new TrackProperties().ShowDialog();
                    DrawTrack();
                }
            } else

            if (layoutdata.operatemode == 0) {

                    if (e.Button == MouseButtons.Right && MouseTrack != null) {
                        contextMenuStrip1.Show(Cursor.Position);
                        return;
                    }

                    if (e.Button == MouseButtons.Left) {
                        if (MouseTrack == null) {
                            if (tracktype != TrackType.NONE) {
                                // New tiles get the next free block number, angle 0 and state 0.
                                lock (layoutdata.trackdata) layoutdata.trackdata.Add(new TrackData(NextBlockNumber(), tracktype, MousePoint, 0, 0));
                                DrawTrack();
                                layoutChanged=true;
                            }
                        } else {

                            if (MouseTrack.tracktype == TrackType.STRAIGHT ||
                                MouseTrack.tracktype == TrackType.ANGLE) {
                                MarkBlocks(MouseTrack);
                            } else {
                                // On points, crossings and signals the first click marks the tile
                                // for route recording. The second click reaches state 2, clears
                                // the mark and moves the tile to its next drawn form. For example,
                                // LEFT goes to state 1, and then to LEFTLEFT at state 0.
                                if (++MouseTrack.state == 2) {

                                    MouseTrack.state = 0;
                                    layoutChanged=true;

                                    switch (MouseTrack.tracktype) {
                                        case TrackType.LEFT:
                                            MouseTrack.tracktype = TrackType.LEFTLEFT;
                                            break;
                                        case TrackType.LEFTLEFT:
                                            MouseTrack.tracktype = TrackType.LEFT;
                                            break;
                                        case TrackType.RIGHT:
                                            MouseTrack.tracktype = TrackType.RIGHTRIGHT;
                                            break;
                                        case TrackType.RIGHTRIGHT:
                                            MouseTrack.tracktype = TrackType.RIGHT;
                                            break;

                                        case TrackType.P3WAYS:
                                            MouseTrack.tracktype = TrackType.P3WAYR;
                                            break;
                                        case TrackType.P3WAYR:
                                            MouseTrack.tracktype = TrackType.P3WAYL;
                                            break;
                                        case TrackType.P3WAYL:
                                            MouseTrack.tracktype = TrackType.P3WAYS;
                                            break;

                                        case TrackType.CROSSING1:
                                            MouseTrack.tracktype = TrackType.CROSSING1B;
                                            break;
                                        case TrackType.CROSSING1B:
                                            MouseTrack.tracktype = TrackType.CROSSING1;
                                            break;
                                        case TrackType.CROSSING2:
                                            MouseTrack.tracktype = TrackType.CROSSING2B;
                                            break;
                                        case TrackType.CROSSING2B:
                                            MouseTrack.tracktype = TrackType.CROSSING2;
                                            break;
                                        case TrackType.CROSSING3:
                                            MouseTrack.tracktype = TrackType.CROSSING3B;
                                            break;
                                        case TrackType.CROSSING3B:
                                            MouseTrack.tracktype = TrackType.CROSSING3;
                                            break;

                                        case TrackType.SIGNALOFF:
                                            MouseTrack.tracktype = TrackType.SIGNALON;
                                            break;
                                        case TrackType.SIGNALON:
                                            MouseTrack.tracktype = TrackType.SIGNALOFF;
											break;

                                        case TrackType.POSITIONOFF:
                                            MouseTrack.tracktype = TrackType.POSITIONON;
                                            break;
                                        case TrackType.POSITIONON:
                                            MouseTrack.tracktype = TrackType.POSITIONOFF;
											break;
                                        case TrackType.MAIN_POSITION_ONON:
                                            MouseTrack.tracktype = TrackType.MAIN_POSITION_OFFON;
                                            break;
                                        case TrackType.MAIN_POSITION_OFFON:
                                            MouseTrack.tracktype = TrackType.MAIN_POSITION_ONOFF;
                                            break;
                                        case TrackType.MAIN_POSITION_ONOFF:
                                            MouseTrack.tracktype = TrackType.MAIN_POSITION_ONON;
                                            break;
                                    }
                                }
                            }
                            DrawTrack();
                        }
                    }
                }
        }

        /* CTC and Routing */

        private void routesToolStripMenuItem_Click(object sender, EventArgs e) {
            RouteTable TR = new RouteTable();
            // The route table opens without blocking, so the layout stays usable while it is open.
            TR.Show();
        }

        private void propertiesToolStripMenuItem_Click(object sender, EventArgs e) {
            if (MouseTrack != null) {
                TrackProperties TP = new TrackProperties();
                TP.ShowDialog();

                DrawTrack();
            }
        }

        private void routeFromToolStripMenuItem_Click(object sender, EventArgs e) {
            // Marks a button as the entry while recording. The Route Update item then stores the
            // tiles marked in between.
            if (MouseTrack != null && MouseTrack.tracktype == TrackType.BUTTON) {
                from = MouseTrack.blocknumber;
                MouseTrack.state = 1;
                Log("Route from button selected");
                DrawTrack();
            } else {
                Log("Not a button");
            }
        }
        private void routeToToolStripMenuItem_Click(object sender, EventArgs e) {
            if (MouseTrack != null && MouseTrack.tracktype == TrackType.BUTTON) {
                to = MouseTrack.blocknumber;
                MouseTrack.state = 1;
                Log("Route to button selected");
                // Also sets the first stored route between the chosen buttons, which drives the
                // real points and signals.
                foreach (RouteData r in layoutdata.routedata) {
                    if (from == r.from && to == r.to) {
                        SetNXRoute(r);
                        break;
                    }
                }
                DrawTrack();
            } else {
                Log("Not a button");
            }
        }

        private void routeUpdateToolStripMenuItem_Click(object sender, EventArgs e) {
            // Both ends must be chosen. After storing, all marks and the chosen ends are cleared,
            // ready for the next route.
            if (from != -1 && to != -1) {
                UpdateRoute();
                Log("Route added " + from.ToString() + " to " + to.ToString() );
                from = to = -1;
                foreach (TrackData t in layoutdata.trackdata) {
                    t.state = 0;
                }
                DrawTrack();
            } else {
                Log("From or To not set.");
            }
        }

        /// <summary>
        /// Replaces any route between from and to with one built from the tiles now marked. The
        /// drawn form of each marked tile decides its list, so points must be set to the wanted
        /// position in edit mode before recording.
        /// </summary>
        private void UpdateRoute() {
            if (from != -1 && to != -1) {
                bool bFound;
                // The search starts over after each removal, because removing from a list stops
                // the foreach that is walking it. This loop removes duplicates as well.
                do {
                    bFound = false;
                    foreach (RouteData r in layoutdata.routedata) {
                        if (from == r.from && to == r.to) {
                            layoutdata.routedata.Remove(r);
                            bFound = true;
                            break;
                        }
                    }
                } while (bFound);

                List<int>pn = new List<int>();
                List<int>pr = new List<int>();
                List<int>p3l = new List<int>();
                List<int>s = new List<int>();
                List<int>tr = new List<int>();

                foreach (TrackData t in layoutdata.trackdata) {
                    // The two end buttons are left out by block number, and any state, occupancy
                    // included, counts as marked.
                    if (t.state != 0 && t.blocknumber != from && t.blocknumber != to) {
                        if ( t.tracktype == TrackType.LEFT ||
                             t.tracktype == TrackType.RIGHT ||
                             t.tracktype == TrackType.CROSSING1 ||
                             t.tracktype == TrackType.CROSSING2 ||
                             t.tracktype == TrackType.CROSSING3 ||
                             t.tracktype == TrackType.P3WAYS )
                            pn.Add(t.blocknumber);
                        else if ( t.tracktype == TrackType.LEFTLEFT ||
                                  t.tracktype == TrackType.RIGHTRIGHT ||
                                  t.tracktype == TrackType.CROSSING1B ||
                                  t.tracktype == TrackType.CROSSING2B ||
                                  t.tracktype == TrackType.CROSSING3B ||
                                  t.tracktype == TrackType.P3WAYR )
                            pr.Add(t.blocknumber);
                        else if ( t.tracktype == TrackType.P3WAYL )
                            p3l.Add(t.blocknumber);
                        else if ( t.tracktype == TrackType.SIGNALOFF ||
                                  t.tracktype == TrackType.MAIN_POSITION_OFFON ||
                                  t.tracktype == TrackType.CATCHLEFT ||
                                  t.tracktype == TrackType.CATCHRIGHT  )
                            s.Add(t.blocknumber);
                        else if ( t.tracktype == TrackType.POSITIONOFF || t.tracktype == TrackType.MAIN_POSITION_ONOFF )
                            s.Add(t.blocknumber+10000);

                        else if ( t.tracktype != TrackType.BUTTON)
                            tr.Add(t.blocknumber);
                    }
                }
                // Shunt-aspect signals are stored as block+10000. Block 194 as POSITIONOFF becomes
                // 10194, which FindbyBlock still finds and op_signal treats as a shunt move.
                // Signals drawn in their on form are stored with the plain track blocks.
                layoutdata.routedata.Add(new RouteData(from, to, pn, pr, p3l, s,tr));
                layoutChanged=true;
            }
        }

        /// <summary>
        /// Demonstrates each route from this button. Each is set, held for two seconds and
        /// released, and the points and signals are really driven. DrawTrack's Refresh paints at
        /// once, so each route shows even though the UI thread sleeps.
        /// </summary>
        private void showRoutesFromToolStripMenuItem_Click(object sender, EventArgs e) {
            if (MouseTrack != null && MouseTrack.tracktype == TrackType.BUTTON) {
                foreach (RouteData r in layoutdata.routedata) {
                    if (MouseTrack.blocknumber == r.from) {
                        SetNXRoute(r);
                        Thread.Sleep(2000);
                        ClearNXRoute(r);
                    }
                }
            }
        }

        private void showRoutesToToolStripMenuItem_Click(object sender, EventArgs e) {
            if (MouseTrack != null && MouseTrack.tracktype == TrackType.BUTTON) {
                foreach (RouteData r in layoutdata.routedata) {
                    if (MouseTrack.blocknumber == r.to) {
                        SetNXRoute(r);
                        Thread.Sleep(2000);
                        ClearNXRoute(r);
                    }
                }
            }
        }

        private void routeClearToolStripMenuItem_Click(object sender, EventArgs e) {
            // Clears every tile's state, occupancy bits included, along with any chosen ends.
            to = from = -1;
            foreach (TrackData t in layoutdata.trackdata) {
                t.state = 0;
            }
            DrawTrack();
        }

        private void CheckRoutesTable() {
            int nroute = 0;
            int nblocks = 0;
            // Walks the lists backwards, so that removals do not shift entries still to be
            // checked. A route is dropped when its from or to block is a tile that is not a
            // button. Each member block that no longer exists is pruned from its list. Signal
            // entries above 10000 still resolve through FindbyBlock's modulo.
            for( int j = layoutdata.routedata.Count - 1; j >= 0; j-- ) {
                bool toNull = false;
                RouteData r = layoutdata.routedata[j];
                foreach( TrackData d in layoutdata.trackdata ) {
                    if(r.from == d.blocknumber && d.tracktype != TrackType.BUTTON) {
                        toNull = true;
                    }
                    if(r.to == d.blocknumber && d.tracktype != TrackType.BUTTON) {
                        toNull = true;
                    }
                }

                if( toNull ) {
                    Log("Route removed " + r.from.ToString() + " - " + r.to.ToString() );
                    layoutdata.routedata.Remove(r);
                    nroute++;
                }
                else {
                    for(int i = r.pointsnormal.Count - 1; i >= 0; i--) {
                        int block = r.pointsnormal[i];
                        if( FindbyBlock( block ) == null ) {
                            Log("Block normal " + r.from.ToString() + " - " + r.to.ToString() + " : " + block.ToString() );
                            r.pointsnormal.Remove(block);
                            nblocks++;
                        }
                    }
                    for(int i = r.pointsreversed.Count - 1; i >= 0; i--) {
                        int block = r.pointsreversed[i];
                        if( FindbyBlock( block ) == null ) {
                            Log("Block reversed " + r.from.ToString() + " - " + r.to.ToString() + " : " + block.ToString() );
                            r.pointsreversed.Remove(block);
                            nblocks++;
                        }
                    }
                    for(int i = r.p3WayLeft.Count - 1; i >= 0; i--) {
                        int block = r.p3WayLeft[i];
                        if( FindbyBlock( block ) == null ) {
                            Log("Block 3 way left " + r.from.ToString() + " - " + r.to.ToString() + " : " + block.ToString() );
                            r.p3WayLeft.Remove(block);
                            nblocks++;
                        }
                    }
                    for(int i = r.signals.Count - 1; i >= 0; i--) {
                        int block = r.signals[i];
                        if( FindbyBlock( block ) == null ) {
                            Log("Block signal " + r.from.ToString() + " - " + r.to.ToString() + " : " + block.ToString() );
                            r.signals.Remove(block);
                            nblocks++;
                        }
                    }
                    for(int i = r.trackblocks.Count - 1; i >= 0; i--) {
                        int block = r.trackblocks[i];
                        if( FindbyBlock( block ) == null ) {
                            Log("Block plain " + r.from.ToString() + " - " + r.to.ToString() + " : " + block.ToString() );
                            r.trackblocks.Remove(block);
                            nblocks++;
                        }
                    }
                }
            }
            Log("Routes removed " + nroute.ToString() + " block removed " + nblocks.ToString() );
        }

        /// <summary>
        /// Where tiles share a cell, the earliest in the list is kept. Going from the end, each
        /// tile with an earlier tile in the same cell is removed. Routes are then checked for
        /// blocks that vanished.
        /// </summary>
        private void DeleteOverlapTrackIcons() {
            int nd = 0;
            /* Delete any with overlap */
            for( int j = layoutdata.trackdata.Count - 1; j >= 0; j-- ) {
                TrackData tr = layoutdata.trackdata[j];
                for( int i = j-1; i >= 0; i-- ) {
                    TrackData tr1 = layoutdata.trackdata[i];
                    if( tr.location == tr1.location ) {
                        lock (layoutdata.trackdata) layoutdata.trackdata.Remove(tr);
                        nd++;
                        break;
                    }
                }
            }
            Log(nd + " overlaps removed.");
            CheckRoutesTable();
        }
        
        private void MoveTrack_click(object sender, EventArgs e) {
            // Leaving move mode removes overlaps and prunes routes. Entering it asks for the first
            // corner. Either way the selection starts again.
            moveTrackToolStripMenuItem.Checked = !moveTrackToolStripMenuItem.Checked;
            if(!moveTrackToolStripMenuItem.Checked) {
                DeleteOverlapTrackIcons();
                Log("Move done.");
            }
            else {
                Log("Click Top, Left of move area..");
            }
            MoveTrack = 0;
            DrawTrack();
        }
        
        /// <summary>
        /// Arrow keys are taken only once both corners are chosen. Returning true stops them
        /// reaching the focused control, such as a combo box. Other keys keep their normal
        /// handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            if( MoveTrack == 2 ) {
                if( keyData == Keys.Right ) {
                    MoveTrackBlocks(1,0);
                    return true;
                }
                if( keyData == Keys.Left ) {
                    MoveTrackBlocks(-1,0);
                    return true;
                }
                if( keyData == Keys.Up ) {
                    MoveTrackBlocks(0,-1);
                    return true;
                }
                if( keyData == Keys.Down ) {
                    MoveTrackBlocks(0,1);
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        private void MoveTrackBlocks( int x, int y) {
            // Tiles and texts inside the inclusive rectangle move by one cell. Other tiles stay
            // put, so overlaps may appear until Move Track is switched off.
            foreach (TrackData t in layoutdata.trackdata) {
                if( t.location.X >= MoveTopLeft.X &&
                    t.location.Y >= MoveTopLeft.Y && 
                    t.location.X <= MoveBottomRight.X &&
                    t.location.Y <= MoveBottomRight.Y ) {
                        t.location = new Point(t.location.X + x, t.location.Y + y);
                }
            }
            foreach (TextData t in layoutdata.textdata) {
                if( t.location.X >= MoveTopLeft.X &&
                    t.location.Y >= MoveTopLeft.Y && 
                    t.location.X <= MoveBottomRight.X &&
                    t.location.Y <= MoveBottomRight.Y ) {
                        t.location = new Point(t.location.X + x, t.location.Y + y);
                }
            }
            // The selection rectangle moves with the tiles and texts, so repeated key presses
            // keep moving the same group.
            MoveTopLeft.X = MoveTopLeft.X + x;
            MoveTopLeft.Y = MoveTopLeft.Y + y;
            MoveBottomRight.X = MoveBottomRight.X + x;
            MoveBottomRight.Y = MoveBottomRight.Y + y;

            DrawTrack();
            Log("Move Top, Left " + MoveTopLeft.X + ", " + MoveTopLeft.Y + " Bottom, Right " + MoveBottomRight.X + ", " + MoveBottomRight.Y );
            layoutChanged=true;
        }

        private void addTrackCircuitToolStripMenuItem_Click(object sender, EventArgs e) {
            if (MouseTrack != null) {
                // The sensor window opens without blocking.
                Sensor sn = new Sensor();
                sn.Show();
            }
        }

        /* Util to change track icon: Called from serial for CBUS feedback changes */

        static public void trackcircuitChange(Point tc, bool occupied) {
            // A tile on the circuit that is also marked by a route is the main occupation. When
            // one exists, only marked tiles get bit 2. Otherwise every tile on the circuit does. A
            // clear event removes bit 2 from all of them. For example, with routed tile A and free
            // tile B on one circuit, occupied marks only A and clear unmarks both.
            LenzLog("CBUS Track circuit " + tc.X + ":" + tc.Y + " = " + (occupied? "occupied":"clear"));

            bool change = false;
            bool permOccupied = false;

            // The CBUS track circuit rule is the same as RsTrackCircuitChange, keyed by the Point
            // node and event pair instead of an int. The input threads walk trackdata under its
            // lock, and the UI thread takes it to add or remove tiles.
            if (occupied) {         /* look for main occupation */
                lock (layoutdata.trackdata) foreach (TrackData t in layoutdata.trackdata) {
                    if (t.trackcircuit == tc && (t.state & 1) != 0) {
                        permOccupied = true;
                        break;
                    }
                }
                if (permOccupied) {
                    lock (layoutdata.trackdata) foreach (TrackData t in layoutdata.trackdata) {
                        if (t.trackcircuit == tc && (t.state & 1) != 0) {
                            change = true;
                            t.state |= 2;
                        }
                    }
                }
            }
            if (permOccupied == false || occupied == false) {
                lock (layoutdata.trackdata) foreach (TrackData t in layoutdata.trackdata) {
                    if (t.trackcircuit == tc) {
                        change = true;
                        if (occupied) {
                            t.state |= 2;
                        }
                        else {
                            t.state &= ~2;
                        }
                    }
                }
            }
            DrawTrackFlag |= change;
        }

        /* Util for Lenz track circuits */

        static public void RSfeedback(int tc, int flags) {
            // Each feedback pair names a module tc and a data byte. The low four bits are inputs
            // 1-4 when bits 0x90 are clear, or inputs 5-8 when only 0x10 is set, and the circuit
            // number is tc*8 + input. For tc 4 with flags 0x03, circuits 33 and 34 are occupied
            // and 35 and 36 are clear. Bytes with 0x80 set are ignored.
            bool change = false;        /* any change, so need to draw again */
            /* Lenz sends a 16 bit header and module address then a datum byte each nibble representing the state of four detectors */
            /* Eg. 4,16,0,8 */

            if ((flags & 0x90) == 0) {       /* modules 9 to 16 */

                if ((flags & 1) == 1) {
                    change |= RsTrackCircuitChange((tc << 3) + 1, true);
                }
                else {
                    change |= RsTrackCircuitChange((tc << 3) + 1, false);
                }
                if ((flags & 2) == 2) {
                    change |= RsTrackCircuitChange((tc << 3) + 2, true);
                }
                else {
                    change |= RsTrackCircuitChange((tc << 3) + 2, false);
                }
                if ((flags & 4) == 4) {
                    change |= RsTrackCircuitChange((tc << 3) + 3, true);
                }
                else {
                    change |= RsTrackCircuitChange((tc << 3) + 3, false);
                }
                if ((flags & 8) == 8) {
                    change |= RsTrackCircuitChange((tc << 3) + 4, true);
                }
                else {
                    change |= RsTrackCircuitChange((tc << 3) + 4, false);
                }
            }
            if ((flags & 0x90) == 0x10) {    /* modules 17 to 24 */

                if ((flags & 1) == 1) {
                    change |= RsTrackCircuitChange((tc << 3) + 5, true);
                }
                else {
                    change |= RsTrackCircuitChange((tc << 3) + 5, false);
                }
                if ((flags & 2) == 2) {
                    change |= RsTrackCircuitChange((tc << 3) + 6, true);
                }
                else {
                    change |= RsTrackCircuitChange((tc << 3) + 6, false);
                }
                if ((flags & 4) == 4) {
                    change |= RsTrackCircuitChange((tc << 3) + 7, true);
                }
                else {
                    change |= RsTrackCircuitChange((tc << 3) + 7, false);
                }
                if ((flags & 8) == 8) {
                    change |= RsTrackCircuitChange((tc << 3) + 8, true);
                }
                else {
                    change |= RsTrackCircuitChange((tc << 3) + 8, false);
                }
            }
            DrawTrackFlag |= change;
        }

        /* change state for a Lenz track circuit */

        static public bool RsTrackCircuitChange(int tc, bool occupied) {
            // Applies the same rule as trackcircuitChange to tiles whose rstrackcircuit equals tc.
            // It returns whether any tile changed, so RSfeedback can raise DrawTrackFlag once for
            // a whole byte.
            LenzLog("RS feedback " + tc.ToString() + " = " + (occupied? "1":"0"));
            bool change = false;
            bool permOccupied = false;

            if (occupied) {         /* look for main occupation */
                lock (layoutdata.trackdata) foreach (TrackData t in layoutdata.trackdata) {
                    if (t.rstrackcircuit == tc && (t.state & 1) != 0) {
                        permOccupied = true;
                        break;
                    }
                }
                if (permOccupied) {
                    lock (layoutdata.trackdata) foreach (TrackData t in layoutdata.trackdata) {
                        if (t.rstrackcircuit == tc && (t.state & 1) != 0) {
                            change = true;
                            t.state |= 2;
                        }
                    }
                }
            }
            if (permOccupied == false || occupied == false) {
                lock (layoutdata.trackdata) foreach (TrackData t in layoutdata.trackdata) {
                    if (t.rstrackcircuit == tc) {
                        change = true;
                        if( occupied ) {
                            t.state |= 2;
                        }
                        else {
                            t.state &= ~2;
                        }
                    }
                }
            }
            return change;
        }

        /// <summary>
        /// Drives one signal head on a route. Route indicators (Main 2) are always driven.
        /// Otherwise a shunt entry (p above 10000) skips main heads (Main 1), and a main entry
        /// skips shunt heads (Main 0). The DCC address is used if set, else the CBUS one. REVERSE
        /// passes true to the sender.
        /// </summary>
        private void op_signal( TrackData t, Direction op, int p, SignalHead sr ) {
            if( sr != null ) {
                if( sr.Main == 2 ) {
                    Log( "Route Indicator " + t.blocknumber + " op=" + op + " to " + sr.Destination );
                    if( sr.DccAdr != 0 ) {
                        SendDcc( sr.DccAdr, op==Direction.REVERSE );
                    }
                    else if( sr.CbusAdr.X != 0 ) {
                        SendCBUS(sr.CbusAdr, (op==Direction.REVERSE));
                    }
                }
                else {
                    if( (p > 10000) && ( sr.Main == 1 ) ) /* shunt, but not a shunt signal head */
                        return;
                    if( (p < 10000) && ( sr.Main == 0 ) ) /* main, but was a shunt signal head */
                        return;
                    Log( "Route Signal " + t.blocknumber + ( (sr.Destination == 0) ? "" : " route to "+sr.Destination ) + " op= " + op + (p > 10000 ? " ShuntRoute ": "" ) );
                    if( sr.DccAdr != 0 ) {
                        SendDcc( sr.DccAdr, op==Direction.REVERSE );
                    }
                    else if( sr.CbusAdr.X != 0 ) {
                        SendCBUS(sr.CbusAdr, (op==Direction.REVERSE));
                    }
                }
            }
        }
    
        /* p = 0 main, 1 = Shunt 10,000 bum - shunt extra signal head, 10,000++ extra main signal head */

        private void OperateSignal(TrackData t, Direction op, int p, RouteData rd) {

            /* support for dual points, lamps or signal heads is done with the SignalHeads list */
            /* the number of signal heads attached to this block is the size of the list */
            /* If a route is present, only operate an indicator if the destination block is on the route */
            /* the Signal Head is connected with an 'S 194/16 Shunt' label and gets operated when the destination block is on the route */
            /* Bum signal heads are attached with a 'S 10194/16 bum Bum Shunt' it will only be operated if another signal head, with the correct block number
               is present in the route, but will not be automatically operated on shunt moves. */

            if( (t.SignalHeads == null) || (t.SignalHeads.Count == 0) ) { /* not defined or no signal heads specified */
                return;
            }
            
            // Without a route, or with a single head, only the first head is driven. Otherwise
            // every head whose Destination equals a block on the route goes to op_signal. A head
            // whose destination appears in more than one list is driven once per match.
            if( rd == null || t.SignalHeads.Count == 1 ) {     //* No route or just one signal head to operate, operate it anyway */
                Log( "Simple signal " + t.blocknumber + " op=" + op);
                SignalHead sr = t.SignalHeads[0];
                if( sr.DccAdr != 0 ) {
                    SendDcc( sr.DccAdr, op==Direction.REVERSE );
                }
                else if( sr.CbusAdr.X != 0 ) {
                    SendCBUS(sr.CbusAdr, (op==Direction.REVERSE));
                }
                return;
            }

            /* Route is set, and there are multipe signal heads to operate */
            
            foreach( SignalHead sr in t.SignalHeads ) {
                /* Check trackblocks */
                foreach (int r in rd.trackblocks) {
                    if( sr.Destination == r ) {
                        op_signal( t,op,p,sr);
                    }
                }
                foreach (int r in rd.pointsnormal) {
                    if(sr.Destination == r) {
                        op_signal( t,op,p,sr);
                    }
                }
                foreach (int r in rd.pointsreversed) {
                    if( sr.Destination == r ) {
                        op_signal( t,op,p,sr);
                    }
                }
                foreach (int r in rd.p3WayLeft) {
                    if( sr.Destination == r ) {
                        op_signal( t,op,p,sr);
                    }
                }
                // Signal entries may carry +10000, so they are compared modulo 10000 with the
                // head's destination.
                foreach (int r in rd.signals) {
                    if( sr.Destination == r % 10000 ) {
                        op_signal( t,op,p,sr);
                    }
                }
            }
        }

        /// <summary>
        /// Sets a tile to a direction and sends commands only when pointdata differs, so repeated
        /// requests send nothing. Two-way points treat any direction other than NORMAL as reverse
        /// and change their drawn form. Catch points keep their drawn form. Three-way points accept
        /// only NORMAL, RIGHT and LEFT, and other tile kinds are ignored.
        /// </summary>
        private void Operate(TrackData t, Direction pd) {

            if( t == null )
                return;

            if( t.tracktype == TrackType.LEFT ||
                t.tracktype == TrackType.LEFTLEFT ) {
                if( pd == Direction.NORMAL ) {
                    t.tracktype = TrackType.LEFT;
                    if( t.pointdata != Direction.NORMAL ) {
                        OperateDCCorCBUS(t, true, 0, Direction.NORMAL );
                    }
                }
                else {
                    t.tracktype = TrackType.LEFTLEFT;
                    if( t.pointdata != Direction.REVERSE ) {
                        OperateDCCorCBUS(t, false, 0, Direction.REVERSE );
                    }
                }
            } else if( t.tracktype == TrackType.CATCHLEFT ||
                       t.tracktype == TrackType.CATCHRIGHT ) {
                if( pd == Direction.NORMAL ) {
                    if( t.pointdata != Direction.NORMAL ) {
                        OperateDCCorCBUS(t, true, 0, Direction.NORMAL );
                    }
                }
                else {
                    if( t.pointdata != Direction.REVERSE) {
                        OperateDCCorCBUS(t, false, 0, Direction.REVERSE );
                    }
                }
            } else if( t.tracktype == TrackType.RIGHT ||
                       t.tracktype == TrackType.RIGHTRIGHT ) {
                if( pd == Direction.NORMAL ) {
                    t.tracktype = TrackType.RIGHT;
                    if( t.pointdata != Direction.NORMAL ) {
                        OperateDCCorCBUS(t, true, 0, Direction.NORMAL );
                    }
                }
                else {
                    t.tracktype = TrackType.RIGHTRIGHT;
                    if( t.pointdata != Direction.REVERSE ) {
                        OperateDCCorCBUS(t, false, 0, Direction.REVERSE );
                    }
                }
            } else if( t.tracktype == TrackType.P3WAYS ||
                       t.tracktype == TrackType.P3WAYL ||
                       t.tracktype == TrackType.P3WAYR ) {
                if( pd == Direction.NORMAL ) {
                    t.tracktype = TrackType.P3WAYS;
                    if( t.pointdata != Direction.NORMAL ) {
                        // Straight on a three-way point sends normal on both its main address (0)
                        // and its three-way address (1).
                        OperateDCCorCBUS(t, true, 0, Direction.NORMAL);
                        OperateDCCorCBUS(t, true, 1, Direction.NORMAL);
                    }
                }
                else if( pd == Direction.RIGHT ) {
                    t.tracktype = TrackType.P3WAYR;
                    if( t.pointdata != Direction.RIGHT ) {
                        // Right sends normal to the three-way address and then reverse to the main
                        // one. Left, below, does the opposite.
                        OperateDCCorCBUS(t, true, 1, Direction.RIGHT );
                        OperateDCCorCBUS(t, false, 0, Direction.RIGHT );
                    }
                }
                else if( pd == Direction.LEFT ) {
                    t.tracktype = TrackType.P3WAYL;
                    if( t.pointdata != Direction.LEFT ) {
                        OperateDCCorCBUS(t, true, 0, Direction.LEFT );
                        OperateDCCorCBUS(t, false, 1, Direction.LEFT );
                    }
                }
            }
        }

        /// <summary>
        /// Sends one command for a point's main address (pn 0) or its three-way address (pn 1). If
        /// both a DCC and a CBUS address are set, both are sent. pointdata is recorded only when an
        /// address exists, so a point with no address stays as it was.
        /// </summary>
        private void OperateDCCorCBUS(TrackData t, bool normal, int pn, Direction pd) {

            if(t == null) {
                return;
            }

            if( pn == 0 ) {
                if( t.dccaddress != 0 ) {
                    Log("Block " + t.blocknumber + " DCC " + t.dccaddress + " " + normal + " " + pd);
                    SendDcc(t.dccaddress, normal);
                    t.pointdata = pd;
                }
                if( t.cbusaddress.X != 0 ) {
                    Log("Block " + t.blocknumber + " CBUS " + t.cbusaddress.X + ", " + t.cbusaddress.Y + " " + normal);
                    SendCBUS(t.cbusaddress, normal);
                    t.pointdata = pd;
                }
            }

            if( pn == 1) {
                if( t.dcc3way != 0 ) {
                    Log("Block " + t.blocknumber + " 3 way point " + t.dcc3way + " " + normal + " " + pd);
                    SendDcc(t.dcc3way, normal);
                    t.pointdata = pd;
                }
                if( t.cbus3way.X != 0 ) {
                    Log("Block " + t.blocknumber + " 3 way point " + t.cbus3way.X + ", " + t.cbus3way.Y + " " + normal);
                    SendCBUS(t.cbus3way, normal);
                    t.pointdata = pd;
                }
            }
        }

        private void SendDcc(int addr, bool normal) {
            // A negative address marks a point wired the other way round. -12 asked for normal
            // sends reverse to 12.
            if (addr < 0) {
                addr = -addr;
                normal = !normal;
            }
            LenzOp(addr, normal);
        }

        private void SendCBUS(Point addr, bool normal) {
            // Same inversion as SendDcc, applied to the node number. addr is a copy, so the tile's
            // address is not changed. The pause keeps CBUS commands at least OPDELAY apart.
            if (addr.X < 0) {
                addr.X = -addr.X;
                normal = !normal;
            }
            serial.ACOPP(addr.X, addr.Y, normal);
            Thread.Sleep(OPDELAY);
        }

        /// <summary>
        /// Stops the old reader before closing its port, then opens the new port at 9600 baud with
        /// 8 data bits, no parity and 1 stop bit, and starts a fresh reader. An empty name only
        /// closes. Open throws if the port cannot be opened, before any thread starts.
        /// </summary>
        public void OpenLenzComPort( string s ) {
            /* Stop Lenz input thread */
            if( LenzCom != null && LenzCom.IsOpen ) {
                LenzShutdown = true;
                if(Lenzinputtask.IsAlive) {
                    Thread.Sleep(100);
                    Lenzinputtask.Join();
                }
                LenzCom.Close();
            }

            if( s.Length > 0 ) {

                LenzCom = new SerialPort(s);
                LenzCom.BaudRate = 9600;
                LenzCom.Parity = Parity.None;
                LenzCom.StopBits = StopBits.One;
                LenzCom.DataBits = 8;
                LenzCom.Open();
                Log("Lenz Com port opened.");

                /* Start Lenz input thread */
                LenzShutdown = false;
                // The shutdown flag was reset above, since a new thread that saw it still true
                // would leave its loop at once.
                Lenzinputtask = new Thread(Lenzinputtaskloop);
                Lenzinputtask.Name="Input Task";
                Lenzinputtask.Start();
            }            
        }

        public static void LenzLog(string m) {
            // Safe from any thread. The timer moves the text to the text box and log file later.
            lock (LenzInputLogLock) LenzInputLog += (TimeStr() + m + "\r\n");
        }

        /* Lenz doesn't send identifiers for message starts and ends, so a whole lot of nonsense to get this supporter */

        public static string Lenzline = "";
        /// <summary>
        /// Set by the input thread when a reply counts as success. LenzWrite clears it before
        /// sending and waits for it.
        /// </summary>
        public static bool LenzOK = false;
        /// <summary>
        /// Error code from the last error reply, or -1. LenzWrite resets it before each send and
        /// stops waiting when it is set.
        /// </summary>
        public static int LenzError = -1;
        /// <summary>
        /// Reads from the socket or serial port, logs the bytes in hex, and splits them into
        /// frames. Each frame starts at the first 0xFF or 0x3F byte, and the byte two places later
        /// is its header. The header's low nibble is the data length, so a frame is that length
        /// plus 4 bytes. Power replies update LenzTrackPower and reset every point to UNKNOWN, so
        /// later commands are all resent.
        /// </summary>
        public static void Lenzinputtaskloop() {
            byte[] inbuf = new byte[256];
            int incnt = 0;

            while (LenzShutdown == false) {
                try {
                    Thread.Sleep(1);
                    // A socket Receive blocks until data arrives. The serial port is polled
                    // instead, with a 1 ms pause between polls.
                    if( LenzInterface == 2 && socket != null ) { // Ethernet Lenz
                        incnt = socket.Receive(inbuf);
                    } else 
                    if (LenzCom != null && LenzCom.IsOpen && LenzCom.BytesToRead > 0) {
                        Lenzline = LenzCom.ReadExisting();
                        incnt = Math.Min(Lenzline.Length, inbuf.Length);
                        for (int j = 0; j < incnt; j++) {
                            inbuf[j] = (byte)Lenzline[j];
                        }
                    }
                }
                catch (Exception ex) {
                    // A failed read means the port or socket is gone. It is logged, unless the link
                    // is being shut down, and the loop ends.
                    if (LenzShutdown == false) {
                        LenzLog("Lenz input stopped: " + ex.Message);
                    }
                    break;
                }
                while(incnt > 0) {
                    string log = "";
                    for (int j = 0; j < incnt; j++) {
                        log = log + inbuf[j].ToString("X2") + " ";
                    }
                    LenzLog("Lenz > " + log);
                    // Bytes before the first sync byte are shifted out one at a time.
                    while(incnt > 0 && inbuf[0] != 0xff && inbuf[0] != 0x3f) {
                        for(int j = 0; j < (incnt - 1); j++) {
                            inbuf[j] = inbuf[j+1];
                        }
                        incnt--;
                    }
                    // A read with no sync byte left (a bare reply, or the tail of a frame split
                    // across two reads) is dropped.
                    if (incnt <= 0) break;
                    if( inbuf[2] == 1 ) {       /* message 01 */
                        if( inbuf[3] == 4 && inbuf[4] == 5 ) {
                            LenzOK = true;
                            LenzLog("Lenz 0x01 General OK");
                        }
                        else
                        if( inbuf[3] == 3 && inbuf[4] == 2 ) {
                            LenzLog("Lenz 9x01 Unknown error");
                            // This reply sends a two byte frame back at once, on the input thread,
                            // which does not wait for a reply to it.
                            LenzWrite(new byte[] { 0x20, 0x20 }, 2, TELLETRA.Form1.OPDELAY);
                            // Error 3 lets a waiting LenzWrite stop early.
                            LenzError = 3;
                        }
                        else
                        if( (inbuf[3] == 1 && inbuf[4] == 0) ||		/* 9x01 errors */
                            (inbuf[3] == 2 && inbuf[4] == 3) ||
                            (inbuf[3] == 5 && inbuf[4] == 4) ||
                            (inbuf[3] == 6 && inbuf[4] == 7) )
                            {
                                LenzLog("Lenz 9x01 Error " + inbuf[3] );
                                LenzError = inbuf[3];
                            }
                        else {
                            LenzLog("Lenz 0x01 unexpected " + inbuf[3].ToString("X2") );
                        }
                    } else
                    if( inbuf[2] == 0x3f ) { /* loco inquiry ok message */
                        LenzOK = true;
                        LenzLog("Lenz loco inquiry ok");
                        Lenzline = "";
                    } else
                    if( ( inbuf[2] >= 0x44 ) && ( ( inbuf[2] & 0xf0 ) == 0x40 ) ) /* Lenz RS feedback */ {
                        LenzLog("Lenz RS feedback");
                        // Feedback carries pairs of module and data bytes after the header. Header
                        // 0x44 gives rslen 8, so pairs start at 3 and 5.
                        int rslen = ( inbuf[2] & 0xf ) + 4;
                        for( int j = 3; j < ( rslen - 1 ); j += 2 ) {
                            RSfeedback( inbuf[j], inbuf[j+1] );
                        }
                    } else
                    if( inbuf[2] == 0x42 ) {
                        LenzLog("Accessory Information " + inbuf[3].ToString("X2") + " " + inbuf[4].ToString("X2"));
                    } else
                    if( inbuf[2] == 0x61 ) {
                        if( inbuf[3] == 0x00 && inbuf[4] == 0x61 ) {
                            LenzLog("Lenz Track power off");
                            LenzOK = true;
                            LenzTrackPower = 0;
                            DrawTrackFlag = true;
                        } else
                        if( inbuf[3] == 0x01 && inbuf[4] == 0x60 ) {
                            LenzLog("Lenz Normal operation resumed");
                            LenzOK = true;
                            LenzTrackPower = 1;
                            // On resume every point position is treated as unknown, so the next
                            // route sends every command again.
                            lock (layoutdata.trackdata) foreach (TrackData t in layoutdata.trackdata) {
                                if( t != null )
                                    t.pointdata = Direction.UNKNOWN;
                            }
                            DrawTrackFlag = true;
                        } else
                        if( inbuf[3] == 0x02 && inbuf[4] == 0x63 ) {
                            LenzLog("Lenz Enter service mode");
                        } else
                        if( inbuf[3] == 0x81 && inbuf[4] == 0xe0 ) {
                            LenzLog("CS busy");
                        } else
                        {
                            LenzLog("Lenz 0x61 msg not understood");
                            LenzOK = true;
                        }
                    } else
                    if( inbuf[2] == 0x62 ) {
                        // Each bit tested in this status byte adds the word the code logs. Any of
                        // these replies also resets every point to UNKNOWN.
                        if( inbuf[3] == 0x22 ) {
                            string operation = "";
                            if( inbuf[4] == 0x00 ) {
                                operation += "OK ";
                                LenzOK = true;
                                LenzTrackPower = 1;
                                lock (layoutdata.trackdata) foreach (TrackData t in layoutdata.trackdata) {
                                    t.pointdata = Direction.UNKNOWN;
                                }
                                DrawTrackFlag = true;
                            }
                            if( ( inbuf[4] & 0x01 ) == 0x01 ) {
                                operation += "emergency off ";
                                LenzOK = true;
                                LenzTrackPower = 0;
                                DrawTrackFlag = true;
                            }
                            if( ( inbuf[4] & 0x02 ) == 0x02 ) {
                                operation += "emergency stop ";
                                LenzOK = true;
                                LenzTrackPower = 0;
                                DrawTrackFlag = true;
                            }
                            if( ( inbuf[4] & 0x08 ) == 0x08 ) {
                                operation += "service mode ";
                            }
                            if( ( inbuf[4] & 0x40 ) == 0x40 ) {
                                operation += "power up ";
                            }
                            if( ( inbuf[4] & 0x80 ) == 0x80 ) {
                                operation += "ram error ";
                            }

                            LenzLog("Lenz 0x62 status msg " + operation );
                            LenzOK = true;
                            lock (layoutdata.trackdata) foreach (TrackData t in layoutdata.trackdata) {
                                if( t != null )
                                    t.pointdata = Direction.UNKNOWN;
                            }
                            DrawTrackFlag = true;
                        } else {
                            LenzLog("Lenz 0x62 msg not understood");
                        }
                    } else
                    if( inbuf[2] == 0x81 ) {
                        if( inbuf[3] == 0x00 ) {
                            LenzLog("Lenz Emergency stop all" );
                            LenzOK = true;
                            LenzTrackPower = 0;
                            DrawTrackFlag = true;
                        } else {
                            LenzLog("Lenz 0x81 msg not understood");
                        }
                    }
                    // Moves any bytes after this frame to the front, so a read holding two frames
                    // is handled in two passes. When the read was shorter than the frame, incnt
                    // drops to zero or below and the loop waits for new data.
                    int pktlen = ( inbuf[2] & 0xf ) + 4;
                    if( incnt > pktlen ) {
                        for(int j = 0; j < incnt - pktlen; j++) {
                            inbuf[j] = inbuf[j + pktlen];
                        }
                    }
                    incnt = incnt - pktlen;
                }
            }

            // The port and socket are closed here as well, so they are released even when the loop
            // ends on a read error.
            if (LenzCom != null && LenzCom.IsOpen) {
                LenzCom.Close();
            }

            if( socket != null ) {
                socket.Close();
            }
        }

        /// <summary>
        /// Frames and sends a command, then waits for a reply. The last of the l data bytes is
        /// replaced by the XOR of the others. Other interfaces also get the FF FE prefix, so
        /// {0x21,0x24,0x05} goes out as FF FE 21 24 05. The buffer holds 17 bytes, so l may be at
        /// most 15.
        /// </summary>
        public static void LenzWrite(byte[] data, int l, int delay) {
            if( LenzInterface != 2 ) {
                if (LenzCom == null || LenzCom.IsOpen == false) {
                    if(logging >= 0 ) {
                        LenzLog("No Lenz Com port open.");
                    }
                    return;
                }
            }

            byte[] writebuffer = new byte[17];

            int i;
            string buffer;
          
            // The checksum is placed at index l+1, right after the copied bytes, and l grows by
            // the two prefix bytes.
            if( LenzInterface != 1 ) {
              writebuffer[0] = 0xff;
              writebuffer[1] = 0xfe;
              writebuffer[l + 1] = 0x00;
              for (i = 0; i < l - 1; i++) {
                  writebuffer[i + 2] = data[i];
                  writebuffer[l + 1] ^= data[i];
              }
              l += 2;
            }
            else {
              writebuffer[l - 1] = 0x00; 
              for (i = 0; i < l - 1; i++) {
                  writebuffer[i] = data[i];
                  writebuffer[l-1] ^= data[i];
              }
            }

            buffer = "";
            for (i = 0; i < l; i++) {
                buffer = buffer + writebuffer[i].ToString("X2") + " ";
            }

            LenzLog("Lenz < " + buffer);

            LenzOK = false;
            LenzError = -1;

            int cnt;
            if( LenzInterface == 2 && socket != null ) {
                socket.Send(writebuffer,l, SocketFlags.None);
            }
            else if (LenzCom != null && LenzCom.IsOpen) {
                LenzCom.Write(writebuffer,0,l);
            }
            // Only the input thread sets LenzOK and LenzError, so a frame it sends itself is not
            // waited for, repeated or spaced out.
            if (Thread.CurrentThread == Lenzinputtask) {
                return;
            }

            // Waits about 50 ms for a reply. Without LenzOK the frame is sent once more, whether
            // the wait timed out or an error reply came, and then the caller's delay follows.
            cnt = 50;

            while(LenzOK == false && LenzError < 0 && --cnt > 0 ) {
                Thread.Sleep(1);
            }

            if( LenzOK == false ) {
                if( LenzInterface == 2 && socket != null ) {
                    socket.Send(writebuffer,l,SocketFlags.None);
                }
                else if (LenzCom != null && LenzCom.IsOpen) {
                    LenzCom.Write(writebuffer,0,l);
                }
            }

            Thread.Sleep(delay);
        }

        private void button1_Click(object sender, EventArgs e) {
            // Toggles track power. When power is on it sends the off frame, and when it is off or
            // unknown it sends the on frame. The button colour and LenzTrackPower change at once,
            // without waiting for a reply.
            if( LenzInterface != 2 ) {
                if (LenzCom == null || LenzCom.IsOpen == false) {
                    Log("No Lenz Com port open.");
                    return;
                }
            }
            if (LenzTrackPower == 1) {
                LenzTrackPower = 0;
                button1.BackColor = Color.Red;
                byte[] data = { 0x21, 0x80, 0xa1 };
                LenzWrite(data, 3, OPDELAY );
            }
            else  {
                byte[] data = { 0x21, 0x81, 0xa0 };
                LenzWrite(data, 3, OPDELAY );
                LenzTrackPower = 1;
                button1.BackColor = Color.LimeGreen;
                if (layoutdata != null) {
                    // Turning power on resets every point to UNKNOWN, so route commands are all
                    // sent again.
                    foreach (TrackData t in layoutdata.trackdata) {
                        if (t != null) {
                            t.pointdata = Direction.UNKNOWN;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns a 1-based accessory address and a normal flag into a command, then sends the same
        /// frame again with bit 0x08 set. Address 10, normal: 9 gives byte 1 = 2 and byte 2 = 0x80
        /// | (1&lt;&lt;1) | 1 = 0x83, then 0x8B. data[3] only reserves the checksum byte. A write
        /// exception is caught and logged.
        /// </summary>
        public void LenzOp(int adr, bool n) {
            adr--;
            byte[] data = { 0x52, 0x00, 0x00, 0x00 };
            data[1] = (byte)(adr / 4);
            data[2] = (byte)(0x80 | (adr % 4 << 1) | (n ? 1 : 0));
            try {
                if( LenzInterface == 2  || ( LenzCom != null && LenzCom.IsOpen ) ) {
                    LenzWrite(data, 4, OPDELAY);
                    data[2] |= 8;
                    LenzWrite(data, 4, 1);
                } else if( frm1 != null ) {
                    frm1.Log("No Lenz Com port open.");
                }
            }
            catch {
                Log("LenzCom write error ");
            }
        }

        private void clearLenztoolStripMenuItem_Click(object sender, EventArgs e) {
            LenzConfig l = new LenzConfig();
            l.ShowDialog();
        }      

        /// <summary>
        /// Stops the old CBUS reader and closes its port, then opens the new port with SerialPort's
        /// default settings and starts a fresh reader. An empty name only closes.
        /// </summary>
        private void OpenCbus(string s) {
            /* Stop CBUS input thread */
            if(serial.com != null && serial.com.IsOpen) {
                CbusShutdown = true;
                if(CBUSinputtask.IsAlive) {
                    Thread.Sleep(100);
                    CBUSinputtask.Join();
                }
                serial.com.Close();
            }

            CbusComPort = s;

            if( s.Length > 0 ) {

                serial.com = new SerialPort(s);
                serial.com.Open();
                Log("CBUS Com port opened.");

                /* Start CBUS serial input thread */
                CbusShutdown = false;
                CBUSinputtask = new Thread(serial.Inputtaskloop);
                CBUSinputtask.Name="Input Task";
                CBUSinputtask.Start();
            }
        }

        private void CBUSIndexChanged(object sender, System.EventArgs e)
            {
                try {
                    CbusComPort = CbusCB.Text;
                    // An empty choice leaves any open CBUS port as it is. Failure to open is
                    // logged and clears the stored port name.
                    if( CbusCB.Text.Length > 0 ) {
                        OpenCbus(CbusComPort);
                    }
                }
                catch {
                    Log("Failed to open CBUS Com port.");
                    CbusComPort = "";
                    CbusShutdown = true;
                }
            }

        private void CBUSdropDown(object sender, System.EventArgs e)
            {
                // The list is rebuilt on each drop-down, so ports plugged in later appear. The
                // blank first entry lets the user choose no port.
                CbusCB.Items.Clear();
                CbusCB.Items.Add("");
                foreach( string s in SerialPort.GetPortNames() ) {
                    CbusCB.Items.Add(s);
                }
            }

        /* Layout file data */

        public class LayoutData {
            public int operatemode;
            public int FormWidth;
            public int FormHeight;
            public int scale;
            public List<TrackData> trackdata = new List<TrackData>();
            public List<RouteData> routedata = new List<RouteData>();
            public List<TextData> textdata = new List<TextData>();

            /// <summary>
            /// XmlSerializer calls this before filling in the fields, so a file that lacks an
            /// element keeps the default set here: edit mode, 600 by 400, 100% scale.
            /// </summary>
            public LayoutData() {
                operatemode = 0;
                FormWidth = 600;
                FormHeight = 400;
                scale = 100;
                trackdata.Clear();
                routedata.Clear();
                textdata.Clear();
            }
        }

        /// <summary>
        /// A stored route between two buttons, given by block number. Its lists hold member blocks
        /// by the position each must be in, and signal entries may carry +10000 for shunt moves.
        /// inuse is saved but cleared on load.
        /// </summary>
        public class RouteData {
            public bool inuse;
            public int from;
            public int to;
            public List<int> pointsnormal = new List<int>();
            public List<int> pointsreversed = new List<int>();
            public List<int> p3WayLeft = new List<int>();
            public List<int> signals = new List<int>();
            public List<int> trackblocks = new List<int>();

            public RouteData(int from, int to, List<int> pointsnormal, List<int> pointsreversed, List<int> p3, List<int> signals, List<int> trackblocks) {
                inuse = false;
                this.from = from;
                this.to = to;
                this.pointsnormal = pointsnormal;
                this.pointsreversed = pointsreversed;
                p3WayLeft = p3;
                this.signals = signals;
                this.trackblocks = trackblocks;
            }

            /// <summary>
            /// The parameterless constructor is what XmlSerializer uses to load routes.
            /// </summary>
            public RouteData() {
                inuse = false;
                from = 0;
                to = 0;
                pointsnormal = new List<int>();
                pointsreversed = new List<int>();
                p3WayLeft = new List<int>();
                signals = new List<int>();
                trackblocks = new List<int>();
            }
        }

        /// <summary>
        /// Text label placed at a grid cell. center draws it centred on that cell instead of
        /// starting there.
        /// </summary>
        public class TextData {
            public Point location;
            public string text;
            public bool center;

            public TextData() {
                location = new Point(0, 0);
                text = "Text";
                center = false;
            }

            public TextData(string t, Point l, bool c) {
                location = l;
                text = t;
                center = c;
            }
        }

        /// <summary>
        /// One head or indicator on a signal tile. Main is 0 for a shunt head, 1 for a main head
        /// and 2 for a route indicator, and Destination is the block whose presence on a route
        /// selects the head. The DCC address is used if non-zero, else the CBUS one. A negative
        /// address inverts the output.
        /// </summary>
        public class SignalHead {
            public int DccAdr;
            public Point CbusAdr;
            public int Main;
            public int Destination;

            public SignalHead() {
                DccAdr = 0;
                CbusAdr = new Point(0, 0);
                Main = 1;
                Destination = 0;
            }
        }

        /// <summary>
        /// One grid tile. Zero addresses mean none. trackcircuit is matched against CBUS feedback,
        /// and rstrackcircuit against module*8+input numbers from RSfeedback. state and pointdata
        /// are run-time only and are not saved. A null SignalHeads means the signal has no heads to
        /// drive.
        /// </summary>
        public class TrackData {
            public int blocknumber;
            public TrackType tracktype;
            public Point location;
            [XmlIgnore]
            public int state;
            public int angle;
            [XmlIgnore]
            public Direction pointdata;
            public int dccaddress;
            public int dcc3way;
            public int dccCrossover;
            public Point cbusaddress;
            public Point cbus3way;
            public Point cbusCrossover;
            public Point trackcircuit;
            public int rstrackcircuit;
            [XmlIgnore]
            public int signalDcc;
            [XmlIgnore]
            public int signalRiDcc;
            [XmlIgnore]
            public Point signalCbus;
            [XmlIgnore]
            public Point signalRiCbus;
            public List<SignalHead> SignalHeads;

            /// <summary>
            /// Used when a tile is placed in edit mode. XmlSerializer uses the parameterless
            /// constructor below.
            /// </summary>
            public TrackData(int b, TrackType i, Point pt, int s, int a) {
                blocknumber = b;
                tracktype = i;
                location = pt;
                state = s;
                angle = a;
                pointdata = Direction.UNKNOWN;
                dccaddress = 0;
                dcc3way = 0;
                dccCrossover = 0;
                cbusaddress = new Point(0, 0);
                cbus3way = new Point(0, 0);
                cbusCrossover = new Point(0, 0);
                trackcircuit = new Point(0, 0);
                rstrackcircuit = 0;
                signalDcc = signalRiDcc = 0;
                signalCbus = new Point(0, 0);
                signalRiCbus = new Point(0, 0);
                SignalHeads = null;
            }

            public TrackData() {
                blocknumber = 0;
                tracktype = TrackType.STRAIGHT;
                location = new Point(0, 0);
                state = 0;
                angle = 0;
                pointdata = Direction.UNKNOWN;
                dccaddress = 0;
                dcc3way = 0;
                dccCrossover = 0;
                cbusaddress = new Point(0, 0);
                cbus3way = new Point(0, 0);
                cbusCrossover = new Point(0, 0);
                trackcircuit = new Point(0, 0);
                rstrackcircuit = 0;
                signalDcc = signalRiDcc = 0;
                signalCbus = new Point(0, 0);
                signalRiCbus = new Point(0, 0);
                SignalHeads = null;
            }
        }
    }
}
