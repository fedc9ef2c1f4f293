// Part of the bench stand-in (see Program.cs): the tester's state and replies, and the radio rules
// that decide what the tester measures or the DUT receives of what the other one sends.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace BenchStub
{
    partial class Bench
    {
        /// <summary>The production devices of the MFG test answer on this frequency only.</summary>
        const double ProductionFreqMHz = 868.1;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        readonly string model;
        readonly Stopwatch clock = Stopwatch.StartNew();
        // CONF values by name, e.g. "RF:PATH_LOSS" -> "3.0".
        readonly Dictionary<string, string> conf = new Dictionary<string, string>();

        // MFG: status polls since RUN, devices judged so far, the last device's results.
        bool mfgRunning, mfgStopped;
        int mfgPolls, device;
        string devicePow = "0.0", devicePer = "1.00";

        // NST RX, the tester measuring: its run, and the DUT's LoRa packets it measured.
        bool rxRunning;
        double rxStart, rxStop;
        readonly List<double> packetLevels = new List<double>();

        // NST TX, the tester sending: its run, packet count and interval (sec).
        double txStart, txStop;
        int txNum;
        double txIntv = 1;

        // The DUT's radio settings (AT+TCONF) and its CW tone's on and off times.
        double dutFreqHz = 868100000, dutPow = 14, dutBw = 125;
        int dutSf = 7;
        string dutCr = "4/5";
        double toneStart, toneEnd;

        public Bench(string model)
        {
            this.model = model;
        }

        double Now { get { return clock.Elapsed.TotalSeconds; } }

        string Str(string key)
        {
            string v;
            return conf.TryGetValue(key, out v) ? v : "";
        }

        double Num(string key)
        {
            return double.Parse(Str(key), Inv);
        }

        static int Sf(string text)
        {
            return int.Parse(text.Replace("SF", ""));
        }

        /// <summary>
        /// LoRa receive sensitivity in dBm: thermal noise (-174 dBm/Hz) over the bandwidth, a 6 dB
        /// noise figure, and the lowest SNR the spreading factor decodes (-7.5 dB at SF7, 2.5 dB
        /// lower for each step up).
        /// </summary>
        static double Sensitivity(int sf, double bwKHz)
        {
            return -174 + 10 * Math.Log10(bwKHz * 1000) + 6 - 7.5 - 2.5 * (sf - 7);
        }

        /// <summary>Fading: packet or sample i arrives -1..+1 dB off the mean, 0 over each five.</summary>
        static double Fade(int i)
        {
            return ((i * 3) % 5 - 2) * 0.5;
        }

        bool OnDutFreq(double mhz)
        {
            return Math.Abs(mhz * 1e6 - dutFreqHz) < 1000;
        }

        public string Tester(string cmd)
        {
            lock (this)
            {
                try
                {
                    if (cmd.StartsWith("CONF:") && cmd.Contains(" "))
                    {
                        int sp = cmd.IndexOf(' ');
                        conf[cmd.Substring(5, sp - 5)] = cmd.Substring(sp + 1).Trim();
                        return "OK";
                    }
                    switch (cmd)
                    {
                        case "*IDN?": return "DORRIBEX" + model;
                        case "EXEC:NST:MFG:RUN": mfgRunning = true; mfgStopped = false; mfgPolls = 0; return "OK";
                        case "EXEC:NST:MFG:STOP": mfgRunning = false; mfgStopped = true; return "OK";
                        case "READ:NST:MFG:STATUS?": return MfgStatus();
                        case "READ:NST:MFG:POW?": return devicePow;
                        case "READ:NST:MFG:PER?": return devicePer;
                        case "READ:NST:MFG:DUT_INFO?": return "LRD" + device.ToString("D6");
                        case "EXEC:NST:RX:RUN": rxRunning = true; rxStart = Now; packetLevels.Clear(); return "OK";
                        case "EXEC:NST:RX:STOP": if (rxRunning) rxStop = Now; rxRunning = false; return "OK";
                        case "READ:NST:RX:POW_NUM?": return Measured().Count.ToString();
                        case "READ:NST:RX:POW_AVG?": return Stat(m => m.Average(), "F1");
                        case "READ:NST:RX:POW_MIN?": return Stat(m => m.Min(), "F1");
                        case "READ:NST:RX:POW_MAX?": return Stat(m => m.Max(), "F1");
                        case "READ:RF:MEASURED_FREQ_AVG?":
                        case "READ:RF:MEASURED_FREQ_MIN?":
                        case "READ:RF:MEASURED_FREQ_MAX?": return Stat(m => dutFreqHz / 1e6, "F6");
                        case "EXEC:NST:TX:RUN":
                            txStart = Now; txStop = double.MaxValue;
                            txNum = (int)Num("NST:TX:REPEAT_NUM"); txIntv = Num("NST:TX:PACKET_INTERVAL");
                            return "OK";
                        case "EXEC:NST:TX:STOP": txStop = Math.Min(txStop, Now); return "OK";
                        case "READ:NST:TX:STATUS?": return TesterSent() < txNum && txStop > Now ? "BUSY" : "IDLE";
                    }
                    return "ERR:UNKNOWN COMMAND";
                }
                catch (Exception e)
                {
                    return "ERR:" + e.Message;
                }
            }
        }

        /// <summary>A figure of what the tester measured, or "NA" when it measured nothing.</summary>
        string Stat(Func<List<double>, double> figure, string format)
        {
            List<double> measured = Measured();
            return measured.Count == 0 ? "NA" : figure(measured).ToString(format, Inv);
        }

        /// <summary>
        /// After RUN, production devices come one after another: each is BUSY for two polls, then
        /// WAIT_REPORT, then its verdict for one poll, then IDLE until the next one.
        /// </summary>
        string MfgStatus()
        {
            if (!mfgRunning)
                return mfgStopped ? "STOP" : "IDLE";
            switch (mfgPolls++ % 5)
            {
                case 0: case 1: return "BUSY";
                case 2: return "WAIT_REPORT";
                case 3: return JudgeNextDevice();
                default: return "IDLE";
            }
        }

        /// <summary>
        /// The next device's output power varies from device to device (12..16 dBm); the tester
        /// measures it less the path loss. A packet of REPEAT_NUM is lost when either way, device
        /// to tester or tester (TX_POW) to device, falls below the sensitivity.
        /// </summary>
        string JudgeNextDevice()
        {
            device++;
            if (!(Math.Abs(Num("RF:MFG_FREQ") - ProductionFreqMHz) < 0.001))
            {
                devicePow = "0.0";
                devicePer = "1.00";
                return "TIME_OUT";
            }
            double loss = Num("RF:PATH_LOSS");
            double pow = 14 + ((device * 7) % 9 - 4) * 0.5 - loss;
            double sens = Sensitivity(Sf(Str("NST:MFG:SF")), Num("NST:MFG:BW"));
            int n = (int)Num("NST:MFG:REPEAT_NUM"), lost = 0;
            for (int i = 0; i < n; i++)
                if (pow + Fade(i) < sens || Num("RF:TX_POW") - loss + Fade(i) < sens)
                    lost++;
            double per = n > 0 ? (double)lost / n : 1;
            devicePow = pow.ToString("F1", Inv);
            devicePer = per.ToString("F2", Inv);
            bool pass = pow >= Num("NST:MFG:POW_CRITERIA_LOWER") && pow <= Num("NST:MFG:POW_CRITERIA_UPPER")
                && per <= Num("NST:MFG:PER_CRITERIA");
            return pass ? "PASS" : "FAIL";
        }

        /// <summary>
        /// What the tester measured in this NST RX run: the DUT's LoRa packets, or in CW mode a
        /// power sample every CW_TEST_INTERVAL seconds while both the run and the DUT's tone, on
        /// the tester's frequency, are on.
        /// </summary>
        List<double> Measured()
        {
            if (Str("NST:RX:MODULATION") != "CW")
                return packetLevels;
            List<double> samples = new List<double>();
            double from = Math.Max(rxStart, toneStart);
            double to = Math.Min(Math.Min(rxRunning ? Now : rxStop, toneEnd), Now);
            if (OnDutFreq(Num("RF:RX_FREQ")) && to > from)
                for (int i = 0; i < (int)((to - from) / Num("NST:RX:CW_TEST_INTERVAL")); i++)
                    samples.Add(dutPow - Num("RF:PATH_LOSS") + Fade(i));
            return samples;
        }

        /// <summary>Packets sent in the tester's NST TX run: packet i goes out at (i + 1) intervals.</summary>
        int TesterSent()
        {
            return (int)Math.Min(txNum, Math.Max(0, (Math.Min(Now, txStop) - txStart) / txIntv));
        }
    }
}
