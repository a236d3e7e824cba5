/*
 * Runs the TELLETRA main form against external processes that speak the CBUS and Lenz link
 * protocols over pseudo-terminals or TCP. Peer starts a process and collects every stdout and
 * stderr line on a concurrent queue; tests can write lines to it or poll for text. PtyPair uses
 * socat to link a device path that the form opens with a second path that the peer opens. Each
 * test opens a form on the example layout, drives its handlers through reflection, then watches
 * the peer's log or Form1's static state. Close resets that static link state for the next test.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using TELLETRA;
using Xunit;
using static TELLETRA.Tests.TelletraTests;

namespace TELLETRA.Tests
{
    /// <summary>A stand-in peer (stubs/cbus-peer.py, stubs/lenz-peer.py) or socat, with its output lines collected.</summary>
    internal sealed class Peer : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Filled from the process's reader threads, so it is a concurrent queue; Saw reads it
        /// while new lines may still be arriving.
        /// </summary>
        public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

        public Peer(string file, string arguments)
        {
            _process = new Process
            {
                StartInfo = new ProcessStartInfo(file, arguments)
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
                }
            };
            // A null Data marks the end of a stream and is skipped.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public static string Stub(string name)
        {
            // Walks up from the test binary's folder until it reaches one that contains a stubs
            // directory.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs", name);
        }

        /// <summary>
        /// Flushes at once so the peer gets each line without waiting for the buffer to fill.
        /// </summary>
        public void Send(string line) { _process.StandardInput.WriteLine(line); _process.StandardInput.Flush(); }

        /// <summary>
        /// True as soon as any collected line contains text; gives up after ms milliseconds.
        /// </summary>
        public bool Saw(string text, int ms = 5000) => Until(() => Lines.Any(l => l.Contains(text)), ms);

        public void Dispose()
        {
            // Kill throws InvalidOperationException if the process exits between the check and the
            // call; that case is ignored.
            try { if (!_process.HasExited) _process.Kill(); } catch (InvalidOperationException) { }
            _process.Dispose();
        }

        /// <summary>
        /// Polls every 20 ms until condition holds, returning false once ms has elapsed.
        /// Application.DoEvents runs the form's queued messages between polls, so work the form
        /// posts to its own thread can finish while a test waits.
        /// </summary>
        public static bool Until(Func<bool> condition, int ms = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > ms) return false;
                Thread.Sleep(20);
                Application.DoEvents();
            }
            return true;
        }

        /// <summary>A socat pseudo-terminal pair: the program opens device, the peer opens the returned path.</summary>
        public static (Peer Socat, string PeerEnd) PtyPair(string device)
        {
            // A fresh name for each pair, so leftover pty links from earlier runs never clash.
            string peerEnd = Path.Combine(Path.GetTempPath(), "telletra-" + Guid.NewGuid().ToString("N") + ".pty");
            var socat = new Peer("socat", $"pty,raw,echo=0,link={device} pty,raw,echo=0,link={peerEnd}");
            // Waits up to the default five seconds for both link paths to appear before anything
            // opens them.
            Assert.True(Until(() => File.Exists(device) && File.Exists(peerEnd)), "socat pair " + device);
            return (socat, peerEnd);
        }
    }

    /// <summary>
    /// The CBUS and Lenz links against the stand-in peers. Serial links use socat pty pairs, which
    /// Mono's SerialPort opens only with stubs/ptyshim.so preloaded (test.sh does that).
    /// </summary>
    public class LinkTests
    {
        /// <summary>
        /// Form1 keeps link and layout state in static fields, so every test closes through the
        /// real closing handler and then clears the Lenz interface and socket. layoutChanged is
        /// cleared first, and closing with links still open must take under two seconds.
        /// </summary>
        private static void Close(Form1 form)
        {
            Form1.layoutChanged = false;
            var watch = Stopwatch.StartNew();
            Call(form, "Form1_FormClosing", form, new FormClosingEventArgs(CloseReason.UserClosing, false));
            Assert.True(watch.ElapsedMilliseconds < 2000, "closing with links open took " + watch.ElapsedMilliseconds + " ms");
            Form1.LenzInterface = 0;
            Form1.socket = null;
            form.Dispose();
        }

        [Fact]
        public void Cbus_port_marks_circuits_from_feedback_and_carries_NX_route_events()
        {
            var (socat, peerEnd) = Peer.PtyPair("/dev/ttyUSB90");
            using (socat)
            using (var peer = new Peer("python3", Peer.Stub("cbus-peer.py") + " " + peerEnd))
            {
                Assert.True(peer.Saw("cbus-peer ready"));
                Form1 form = Open();
                try
                {
                    // Opening the dropdown refreshes the port list, which must include the socat
                    // link; selecting that entry opens the port and logs a message.
                    ComboBox combo = Field<ComboBox>(form, "CbusCB");
                    Call(form, "CBUSdropDown", combo, EventArgs.Empty);
                    Assert.Contains("/dev/ttyUSB90", combo.Items.Cast<string>());
                    combo.SelectedItem = "/dev/ttyUSB90";
                    Assert.Contains("CBUS Com port opened.", Field<TextBox>(form, "textBox1").Text);

                    // The layout gives circuit (18, 5) to block 2, so the peer's on and off lines
                    // must set and clear bit 2 of that block's state.
                    peer.Send("on 18 5");
                    Assert.True(Peer.Until(() => (Form1.FindbyBlock(2).state & 2) == 2));
                    peer.Send("off 18 5");
                    Assert.True(Peer.Until(() => (Form1.FindbyBlock(2).state & 2) == 0));

                    Form1.RouteData route = Form1.layoutdata.routedata[0];
                    // Setting the NX route must send two frames to the port and clearing it one;
                    // the peer logs each frame it receives after RX.
                    form.SetNXRoute(route);
                    Assert.True(peer.Saw("RX :SBFE0N9001020007;"));
                    Assert.True(peer.Saw("RX :SBFE0N9001020008;"));
                    form.ClearNXRoute(route);
                    Assert.True(peer.Saw("RX :SBFE0N9101020008;"));
                }
                finally
                {
                    Close(form);
                }
            }
        }

        [Fact]
        public void Lenz_serial_link_switches_power_operates_points_and_reads_feedback()
        {
            var (socat, peerEnd) = Peer.PtyPair("/dev/ttyUSB91");
            using (socat)
            using (var peer = new Peer("python3", Peer.Stub("lenz-peer.py") + " --pty " + peerEnd))
            {
                Assert.True(peer.Saw("lenz-peer ready"));
                Form1 form = Open();
                try
                {
                    // Interface 0 is the serial link; Apply returns true once the port is open and
                    // stores the port name and interface in Form1's statics.
                    Assert.True(LenzConfig.Apply(0, "/dev/ttyUSB91", "127.0.0.1"));
                    Assert.Equal(("/dev/ttyUSB91", 0), (Form1.LenzComPort, Form1.LenzInterface));

                    // With LenzTrackPower at 0, the power button sends the on command and turns
                    // green; a second click sends the off command.
                    Form1.LenzTrackPower = 0;
                    Call(form, "button1_Click", form, EventArgs.Empty);
                    Assert.True(peer.Saw("RX ff fe 21 81 a0 power on"));
                    Assert.Equal(Color.LimeGreen, Field<Button>(form, "button1").BackColor);
                    Call(form, "button1_Click", form, EventArgs.Empty);
                    Assert.True(peer.Saw("RX ff fe 21 80 a1 power off"));

                    // In mode 1, LayoutPoints works on the tile in MouseTrack, the point on block
                    // 3 with DCC address 10; the peer must see both accessory messages for that
                    // address.
                    Call(form, "setOperateMode", 1);
                    Form1.MouseTrack = Form1.FindbyBlock(3);
                    Call(form, "LayoutPoints");
                    Assert.True(peer.Saw("accessory 10 output 0 bit3 0"));
                    Assert.True(peer.Saw("accessory 10 output 0 bit3 1"));

                    // Feedback from the peer sets bit 2 on block 2, as the CBUS circuit did in the
                    // previous test.
                    peer.Send("fb 2 1 3 0");
                    Assert.True(Peer.Until(() => (Form1.FindbyBlock(2).state & 2) == 2));
                }
                finally
                {
                    Close(form);
                }
            }
        }

        [Fact]
        public void Lenz_bare_serial_and_ethernet_links_open_from_the_config()
        {
            var (socat, peerEnd) = Peer.PtyPair("/dev/ttyUSB92");
            using (socat)
            using (var bare = new Peer("python3", Peer.Stub("lenz-peer.py") + " --bare --pty " + peerEnd))
            using (var lan = new Peer("python3", Peer.Stub("lenz-peer.py") + " --tcp 127.0.0.1:" + LenzConfig.DefaultTcpPort))
            {
                // Two peers run at once: one on the serial pty in bare mode, and one listening on
                // the default TCP port.
                Assert.True(bare.Saw("lenz-peer ready") && lan.Saw("lenz-peer listening"));
                Form1 form = Open();
                try
                {
                    Assert.True(LenzConfig.Apply(1, "/dev/ttyUSB92", "127.0.0.1"));
                    Form1.LenzTrackPower = 0;
                    Call(form, "button1_Click", form, EventArgs.Empty);
                    // Interface 1 sends the same command bytes as interface 0, but without the
                    // leading ff fe pair.
                    Assert.True(bare.Saw("RX 21 81 a0 power on"));
                    Thread.Sleep(500);

                    // Interface 2 connects over TCP with no port name, and the serial port is
                    // closed by then.
                    Assert.True(LenzConfig.Apply(2, "", "127.0.0.1"));
                    Assert.True(lan.Saw("client connected"));
                    Assert.False(Form1.LenzCom.IsOpen);
                    // Starting from power 1, the click sends the off command, and the program must
                    // then record power 0.
                    Form1.LenzTrackPower = 1;
                    Call(form, "button1_Click", form, EventArgs.Empty);
                    Assert.True(lan.Saw("RX ff fe 21 80 a1 power off"));
                    Assert.True(Peer.Until(() => Form1.LenzTrackPower == 0));

                    Assert.False(LenzConfig.Apply(2, "", "127.0.0.2"));
                    Assert.Equal(2, Form1.LenzInterface);
                    Assert.Contains("Failed to open Lenz link", Field<TextBox>(form, "textBox1").Text);
                }
                finally
                {
                    Close(form);
                }
            }
        }

        [Fact]
        public void Cbus_frames_are_parsed_into_circuit_changes()
        {
            Form1 form = Open();
            try
            {
                // Frames go straight into ProcessCanCmd, with no port open.
                var serial = new Serial();
                // The first frame sets block 2's feedback bit. The two frames after it leave the
                // bit set, the next frame clears it, and the last frame leaves it clear.
                serial.ProcessCanCmd(":SBFE0N9000120005;");
                Assert.Equal(2, Form1.FindbyBlock(2).state & 2);
                serial.ProcessCanCmd(":SBFF0R;");
                serial.ProcessCanCmd(":SB0N;");
                Assert.Equal(2, Form1.FindbyBlock(2).state & 2);
                serial.ProcessCanCmd(":SBFE0N9100120005;");
                Assert.Equal(0, Form1.FindbyBlock(2).state & 2);
                serial.ProcessCanCmd(":SBFE0N9000130005;");
                Assert.Equal(0, Form1.FindbyBlock(2).state & 2);

                // RLOC runs on a port that cannot be opened here; the task must finish within ten
                // seconds and return -1.
                serial.com = new System.IO.Ports.SerialPort("/dev/nx-no-such-port");
                var rloc = System.Threading.Tasks.Task.Run(() => serial.RLOC(3));
                Assert.True(rloc.Wait(10000), "RLOC waits for ever when no command station answers");
                Assert.Equal(-1, rloc.Result);
            }
            finally
            {
                Close(form);
            }
        }

        [Fact]
        public void Lenz_reply_split_across_two_reads_is_dropped_and_the_link_keeps_working()
        {
            // The test itself plays the command station on the default TCP port; ReuseAddress lets
            // it bind the port again right after an earlier test's listener closed.
            var listener = new TcpListener(IPAddress.Loopback, LenzConfig.DefaultTcpPort);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Form1 form = Open();
            try
            {
                Assert.True(LenzConfig.Apply(2, "", "127.0.0.1"));
                using (Socket station = listener.AcceptSocket())
                {
                    // -1 is a value no reply sets, so any power reply that gets parsed shows up as
                    // a change.
                    Form1.LenzTrackPower = -1;
                    // Five bytes split across two writes 300 ms apart must leave power unchanged
                    // and the input thread alive.
                    station.Send(new byte[] { 0xff, 0xfd, 0x61 });
                    Thread.Sleep(300);
                    station.Send(new byte[] { 0x01, 0x60 });
                    Thread.Sleep(300);
                    Assert.Equal(-1, Form1.LenzTrackPower);
                    Assert.True(Form1.Lenzinputtask.IsAlive);

                    // The same five bytes sent in one write are parsed and set power to 1.
                    station.Send(new byte[] { 0xff, 0xfd, 0x61, 0x01, 0x60 });
                    Assert.True(Peer.Until(() => Form1.LenzTrackPower == 1));
                    // Forty 0x20 bytes in front of a frame are skipped and the frame is still
                    // parsed, setting power to 0.
                    station.Send(Enumerable.Repeat((byte)0x20, 40).Concat(new byte[] { 0xff, 0xfd, 0x61, 0x00, 0x61 }).ToArray());
                    Assert.True(Peer.Until(() => Form1.LenzTrackPower == 0));

                    // Two frames in a single write must both be handled: power goes back to 1 and
                    // block 2's feedback bit is set.
                    station.Send(new byte[] { 0xff, 0xfd, 0x61, 0x01, 0x60, 0xff, 0xfd, 0x44, 0x03, 0x00, 0x02, 0x01, 0x44 });
                    Assert.True(Peer.Until(() => Form1.LenzTrackPower == 1 && (Form1.FindbyBlock(2).state & 2) == 2));
                }
            }
            finally
            {
                Close(form);
                listener.Stop();
            }
        }
    }
}
