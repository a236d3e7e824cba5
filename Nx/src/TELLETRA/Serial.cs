using System;
using System.Drawing;
using System.IO.Ports;
using System.Threading;

namespace TELLETRA
{
    /// <summary>
    /// Sends and receives text frames of the form ":S&lt;header&gt;N&lt;opcode&gt;&lt;data&gt;;".
    /// </summary>
    public class Serial
    {
        public SerialPort? com;
        public String line = "";
        /// <summary>
        /// rloc_sent and rloc_reply are the handshake between RLOC and the input loop. -1 means the
        /// allocation failed.
        /// </summary>
        public bool rloc_sent = false;
        public int rloc_reply = -1;
        /// <summary>
        /// Serialises writes to the port, so frames from different callers don't interleave.
        /// </summary>
        public static Object Lock = new Object();
        public bool tracksensor;

        /// <summary>
        /// Only used when there is no port, to hand out session numbers 1, 2, 3 and so on.
        /// </summary>
        private static int nextsession=1;

        const string OPC_RESTP = "0A";
        const string OPC_QNN = "0D";

        const string OPC_KLOC = "21";
        const string OPC_DKEEP = "23";
        const string OPC_RLOC = "40";
        const string OPC_STMOD = "44";
        const string OPC_DSPD = "47";
        const string OPC_DFNON = "49";
        const string OPC_DFNOF = "4A";
        const string OPC_NERD = "57";
        const string OPC_RQEVN = "58";
        const string OPC_BOOTM = "5C";
        const string OPC_NNRST = "5E";
        const string OPC_DFUN = "60";
        const string OPC_ERR = "63";
        const string OPC_RQNPN = "73";
        const string OPC_NUMEV = "74";
        const string OPC_WCVO = "82";
        const string OPC_ACON = "90";
        const string OPC_ACOF = "91";
        const string OPC_PARAN = "9B";
        const string OPC_REVAL = "9C";
        const string OPC_NEVAL = "B5";
        const string OPC_PNN = "B6";
        const string OPC_PLOC = "E1";
        const string OPC_ENRSP = "F2";

        /// <summary>
        /// Background task to process comm port input
        /// </summary>
        public void Inputtaskloop()
        {
            int i;

            // Returns at once if there is no port. Otherwise it loops until Form1.CbusShutdown is
            // set.
            if (com == null)
                return;

            while (!Form1.CbusShutdown)
            {
                Thread.Sleep(1);

                try
                {
                    // line keeps partial frames between reads, so a frame split across reads is
                    // still parsed.
                    if (com.BytesToRead > 0) line += com.ReadExisting();
                }
                catch
                {
                    // Any read failure counts as a disconnect. The port is closed and the loop
                    // ends for good.
                    com.Close();    // disconnected
                    return;
                }

                for (; ; )
                {
                    i = line.IndexOf(':');
                    if (i == -1)        // no start character found
                        break;

                    line = line[i..];   // line starts at start character

                    // At least two characters are needed to check the 'S' after ':'.
                    if (line.Length < 2)
                        break;

                    if ((line[1] != 'S') && (line[1] != 's')) // is it a valid S or s character
                    {
                        // Dropping only the ':' lets the scan find the next start character.
                        line = line[1..];       // remove the invalid character and continue processing
                        continue;
                    }

                    i = line.IndexOf(';');
                    // The frame is incomplete, so it stays in line until more data arrives.
                    if (i == -1)        // no stop character found
                        break;

                    // Upper-casing lets the hex digits match the opcode constants and the parse of
                    // the PLOC reply.
                    string cmd = line.Substring(0, i+1).ToUpper();
                    line = line[(i+1)..];

                    ProcessCanCmd(cmd);
                }
            }
        }

        /// <summary>
        /// Process received CAN message
        /// </summary>
        /// <param name="cmd"></param>
        public void ProcessCanCmd(String cmd)
        {
            string opc;

            if (cmd == ":SBFF0R;")   // Ignore error message frames
                return;

            if (cmd.Length < 9)      // no opcode in frame
                return;

            // The opcode is at characters 7-8, after ':', 'S', four header digits and 'N'.
            opc = cmd.Substring(7, 2);

            if (opc == OPC_ACON)
            {
                int deviceNumber;
                int io;

                // Example: ":SBFE0N9000120005;" gives device 0x0012 = 18 and io 0x0005 = 5.
                deviceNumber = Convert.ToInt32(cmd[9..13], 16);
                io = Convert.ToInt32(cmd[13..17], 16);

                Form1.trackcircuitChange(new Point(deviceNumber, io), true);
                return;
            }

            if (opc == OPC_ACOF)
            {
                int deviceNumber;
                int io;

                deviceNumber = Convert.ToInt32(cmd[9..13], 16);
                io = Convert.ToInt32(cmd[13..17], 16);

                Form1.trackcircuitChange(new Point(deviceNumber, io), false);
                return;
            }

            // PLOC and ERR are only acted on while an RLOC is waiting for its reply.
            if (rloc_sent == true)
            {
                // respond to RLOC
                if (opc == OPC_PLOC)
                {
                    // The two hex digits after the opcode are the session number. "1A" gives 1*16
                    // + 10 = 26.
                    rloc_reply = (Convert.ToByte(cmd[9]) > '9' ? Convert.ToByte(cmd[9]) - 'A' + 10 : Convert.ToByte(cmd[9]) - '0') * 16 +
                        (Convert.ToByte(cmd[10]) > '9' ? Convert.ToByte(cmd[10]) - 'A' + 10 : Convert.ToByte(cmd[10]) - '0');
                    rloc_sent = false;
                    return;
                }
                else
                    if (opc == OPC_ERR)
                {
                    // A session of -1 makes DKEEP, KLOC, DSPD and the others do nothing.
                    rloc_reply = -1;
                    rloc_sent = false;
                    return;
                }
            }
        }

        /// <summary>
        /// Send A CAN Message
        /// </summary>
        /// <param name="opc"></param>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <param name="comment"></param>
        public void CAN(String opc, String s1, String s2, String comment)
        {
            // s1 and s2 are put straight in as hex text. A failed write is ignored.
            s1 = ":SBFE0N" + opc + s1 + s2 + ";";
            try
            {
                if (com != null)
                    com.WriteLine(s1);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Allocate a throttle with a decoder
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public int RLOC(int address)
        {
            // Waits for any earlier RLOC to finish, because there is only one reply slot. The test
            // and the set are one step under Lock, so two callers can't both pass. rloc_sent is set
            // before sending, so a fast reply is not missed by the input loop.
            while (true)
            {
                lock (Lock)
                {
                    if (!rloc_sent)
                    {
                        rloc_sent = true;
                        break;
                    }
                }
                Thread.Sleep(100);
            }
            lock (Lock)
            {
                // Addresses above 100 are sent as long addresses with the top two bits set. For
                // example 1234 = 0x04D2 is sent as "C4", "D2".
                if (address > 100)
                    CAN(OPC_RLOC, ((address >> 8) | 0xC0).ToString("X2"), (address & 0xFF).ToString("X2"), "RLOC");
                else
                    CAN(OPC_RLOC, ((int) 0).ToString("X2"), address.ToString("X2"), "RLOC");
            }

            // With no port there will be no reply, so a local session number is handed out
            // instead.
            if (com == null)
            {
                rloc_reply = nextsession++;
                rloc_sent = false;
            }
            // Blocks until the input loop clears rloc_sent on a PLOC or ERR. With no answer within 2
            // seconds (no command station, or the input loop has ended) it fails as an ERR does.
            for (int wait = 0; rloc_sent && wait < 20; wait++)
                Thread.Sleep(100);
            if (rloc_sent)
            {
                rloc_reply = -1;
                rloc_sent = false;
            }
            return rloc_reply;
        }

        /// <summary>
        /// Keep session alive
        /// </summary>
        /// <param name="session"></param>
        public void DKEEP(int session)
        {
            // A negative session comes from a failed RLOC and is skipped.
            if (session < 0)
                return;

            lock (Lock)
            {
                CAN(OPC_DKEEP, session.ToString("X2"), "", "DKEEP");
            }
        }

        /// <summary>
        /// Deallocate throttle
        /// </summary>
        /// <param name="session"></param>
        public void KLOC(int session)
        {
            if (session < 0)
                return;

            lock (Lock)
            {
                CAN(OPC_KLOC, session.ToString("X2"), "", "KLOC");
            }
        }

        /// <summary>
        /// Function On
        /// </summary>
        /// <param name="session"></param>
        /// <param name="fn"></param>
        public void DFNON(int session, int fn)
        {
            if (session < 0)
                return;

            lock (Lock)
            {
                CAN(OPC_DFNON, session.ToString("X2"), fn.ToString("X2"), "DFNON");
            }
        }

        /// <summary>
        /// Function Off
        /// </summary>
        /// <param name="session"></param>
        /// <param name="fn"></param>
        public void DFNOF(int session, int fn)
        {
            if (session < 0)
                return;

            lock (Lock)
            {
                CAN(OPC_DFNOF, session.ToString("X2"), fn.ToString("X2"), "DFNOF");
            }
        }

        /// <summary>
        /// Set speed
        /// </summary>
        /// <param name="session"></param>
        /// <param name="fn"></param>
        public void DSPD(int session, int fn)
        {
            if (session < 0)
                return;

            lock (Lock)
            {
                CAN(OPC_DSPD, session.ToString("X2"), fn.ToString("X2"), "DSPD");
            }
        }

        /// <summary>
        /// Set Mode
        /// </summary>
        /// <param name="session"></param>
        /// <param name="fn"></param>
        public void STMOD(int session, int fn)
        {
            if (session < 0)
                return;

            lock (Lock)
            {
                CAN(OPC_STMOD, session.ToString("X2"), fn.ToString("X2"), "STMOD");
            }
        }

        /// <summary>
        /// Turn off track
        /// </summary>
        public void RESTP()
        {
            lock (Lock)
            {
                CAN(OPC_RESTP, "", "", "RESTP");
            }
        }

        /// <summary>
        /// Output point On/Off
        /// </summary>
        /// <param name="adr"></param>
        /// <param name="io"></param>
        /// <param name="on"></param>
        public void ACOPP(int adr, int io, bool on)
        {
            lock (Lock)
            {
                if (on)
                    CAN(OPC_ACON, adr.ToString("X4"), io.ToString("X4"), "ON " + io.ToString());
                else
                    CAN(OPC_ACOF, adr.ToString("X4"), io.ToString("X4"), "OFF " + io.ToString());
            }
        }

        /// <summary>
        /// Decoder PoM CV write
        /// </summary>
        /// <param name="session"></param>
        /// <param name="cv"></param>
        /// <param name="v"></param>
        public void WCVO(int session, int cv, int v)
        {
            if (session < 0)
                return;

            lock (Lock)
            {
                // The CV goes as four hex digits followed by the value as two.
                CAN(OPC_WCVO, session.ToString("X2"), cv.ToString("X4") + v.ToString("X2"), "cv write");
            }
        }
    }
}
