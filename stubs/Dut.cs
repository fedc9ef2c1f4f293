// Part of the bench stand-in (see Program.cs): the DUT, a LoRa module answering AT commands on a
// pseudo-terminal. A link named like a COM port (COM3) in the working folder points at the pty's
// slave, which is where Mono opens the program's SerialPort "COM3".
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BenchStub
{
    partial class Bench
    {
        // Off, RX (AT+TRLRA) or TONE (AT+TTONE).
        string dutMode = "OFF";

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int symlink(string target, string link);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buf, IntPtr count);

        const int O_RDWR = 2, O_NOCTTY = 0x100;

        /// <summary>
        /// Opens the pty, links portName to its slave and answers the DUT's commands on a thread
        /// of its own. The slave stays open here, so the program's opening and closing the port
        /// never ends the pty.
        /// </summary>
        public void StartDut(string portName)
        {
            int master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("no pseudo-terminal");
            string slave = Marshal.PtrToStringAnsi(ptsname(master));
            open(slave, O_RDWR | O_NOCTTY);
            Process.Start("stty", "-F " + slave + " raw -echo").WaitForExit();
            File.Delete(portName);
            symlink(slave, portName);

            Action<string> send = text =>
            {
                byte[] b = Encoding.ASCII.GetBytes(text + "\r\n");
                write(master, b, (IntPtr)b.Length);
            };
            new Thread(() =>
            {
                byte[] buf = new byte[256];
                StringBuilder line = new StringBuilder();
                int n;
                while ((n = (int)read(master, buf, (IntPtr)buf.Length)) > 0)
                    foreach (char c in Encoding.ASCII.GetString(buf, 0, n))
                    {
                        if (c != '\n')
                        {
                            line.Append(c);
                            continue;
                        }
                        string cmd = line.ToString().Trim();
                        line.Clear();
                        if (cmd.Length > 0)
                            Dut(cmd, send);
                    }
            }).Start();
        }

        /// <summary>Answers one AT command; replies end with OK, or ERROR.</summary>
        void Dut(string cmd, Action<string> send)
        {
            if (cmd.StartsWith("AT+TTLRA="))
            {
                int n;
                if (!int.TryParse(cmd.Substring(9), out n))
                {
                    send("ERROR");
                    return;
                }
                // Packets go out one after another, each for its time on air: about 32 symbols
                // (preamble, header and a short payload) of 2^SF / BW seconds.
                for (int i = 0; i < n; i++)
                {
                    lock (this)
                        DutSendsPacket(i);
                    send("+TTLRA: " + (i + 1) + "/" + n);
                    Thread.Sleep((int)(32 * Math.Pow(2, dutSf) / dutBw));
                }
                send("OK");
                return;
            }
            lock (this)
                send(DutReply(cmd));
        }

        string DutReply(string cmd)
        {
            switch (cmd)
            {
                case "AT+TCONF=?":
                    return "+TCONF=" + dutFreqHz.ToString("F0", Inv) + ":" + dutPow.ToString(Inv) + ":" + dutBw.ToString(Inv)
                        + ":" + dutSf + ":" + dutCr + ":0:0\r\nOK";
                case "AT+TOFF":
                    dutMode = "OFF";
                    toneEnd = Math.Min(toneEnd, Now);
                    return "OK";
                case "AT+TTONE":
                    dutMode = "TONE";
                    toneStart = Now;
                    toneEnd = double.MaxValue;
                    return "OK";
                case "AT+TRLRA":
                    dutMode = "RX";
                    return "OK";
                case "AT+RXCNT=?":
                    return DutReceived() + "\r\nOK";
            }
            string[] f = cmd.StartsWith("AT+TCONF=") ? cmd.Substring(9).Split(':') : new string[0];
            double hz, pow, bw;
            int sf;
            if (f.Length != 7 || !double.TryParse(f[0], NumberStyles.Float, Inv, out hz) || !double.TryParse(f[1], NumberStyles.Float, Inv, out pow)
                || !double.TryParse(f[2], NumberStyles.Float, Inv, out bw) || !int.TryParse(f[3], out sf))
                return "ERROR";
            dutFreqHz = hz;
            dutPow = pow;
            dutBw = bw;
            dutSf = sf;
            dutCr = f[4];
            return "OK";
        }

        /// <summary>
        /// A LoRa packet the DUT sends: a running tester measures it when it listens on the same
        /// frequency, SF and BW and the packet's level (DUT power less path loss) reaches its
        /// sensitivity.
        /// </summary>
        void DutSendsPacket(int i)
        {
            double level = dutPow - Num("RF:PATH_LOSS") + Fade(i);
            if (rxRunning && Str("NST:RX:MODULATION") == "LORA" && OnDutFreq(Num("RF:RX_FREQ"))
                && Sf(Str("NST:RX:SF")) == dutSf && Num("NST:RX:BW") == dutBw && level >= Sensitivity(dutSf, dutBw))
                packetLevels.Add(level);
        }

        /// <summary>
        /// The tester's packets sent so far that the DUT, in receive mode, counted: same
        /// frequency, SF and BW, and a level (tester power less path loss) at its sensitivity.
        /// </summary>
        int DutReceived()
        {
            int n = 0;
            double level = Num("RF:TX_POW") - Num("RF:PATH_LOSS");
            if (dutMode == "RX" && OnDutFreq(Num("RF:TX_FREQ")) && Sf(Str("NST:TX:SF")) == dutSf && Num("NST:TX:BW") == dutBw)
                for (int i = 0; i < TesterSent(); i++)
                    if (level + Fade(i) >= Sensitivity(dutSf, dutBw))
                        n++;
            return n;
        }
    }
}
