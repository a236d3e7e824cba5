using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace TELLETRA
{
    /// <summary>
    /// Chooses and opens the Lenz link: a serial interface with FF FE framing (0), a serial
    /// interface with bare frames (1), or the LAN interface over TCP (2). The choices last for this
    /// run only.
    /// </summary>
    public partial class LenzConfig : Form
    {
        /// <summary>The Lenz LAN interface listens on this TCP port.</summary>
        public const int DefaultTcpPort = 5550;

        public LenzConfig()
        {
            InitializeComponent();

            interfaceCombo.SelectedIndex = Math.Max(0, Math.Min(2, Form1.LenzInterface));
            portCombo.Items.AddRange(SerialPort.GetPortNames());
            portCombo.Text = Form1.LenzComPort;
            ipBox.Text = Form1.LenzIPadr;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            Apply(interfaceCombo.SelectedIndex, portCombo.Text.Trim(), ipBox.Text.Trim());
            Close();
        }

        /// <summary>
        /// Stops the running link, stores the choice and opens the new link. On failure the error is
        /// logged and the previous interface is kept.
        /// </summary>
        public static bool Apply(int lenzInterface, string comPort, string ipAddress)
        {
            int previous = Form1.LenzInterface;
            StopLink();
            Form1.LenzInterface = lenzInterface;
            Form1.LenzComPort = comPort;
            Form1.LenzIPadr = ipAddress;
            try
            {
                if (lenzInterface == 2)
                {
                    Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    s.Connect(ipAddress, DefaultTcpPort);
                    Form1.socket = s;
                    Form1.LenzShutdown = false;
                    Form1.Lenzinputtask = new Thread(Form1.Lenzinputtaskloop);
                    Form1.Lenzinputtask.Name = "Input Task";
                    Form1.Lenzinputtask.Start();
                    Form1.frm1?.Log("Lenz Ethernet connected to " + ipAddress + ":" + DefaultTcpPort + ".");
                }
                else
                {
                    Form1.frm1.OpenLenzComPort(comPort);
                }
                return true;
            }
            catch (Exception ex)
            {
                Form1.LenzInterface = previous;
                Form1.frm1?.Log("Failed to open Lenz link: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A serial link stops through OpenLenzComPort(""); a socket link is closed and its input
        /// thread joined before a new socket is made, because that thread closes Form1.socket on exit.
        /// </summary>
        private static void StopLink()
        {
            if (Form1.LenzCom != null && Form1.LenzCom.IsOpen)
            {
                Form1.frm1.OpenLenzComPort("");
            }
            if (Form1.socket != null)
            {
                Form1.LenzShutdown = true;
                Form1.socket.Close();
                if (Form1.Lenzinputtask.IsAlive)
                    Form1.Lenzinputtask.Join();
                Form1.socket = null;
            }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
