/*
 * Runs two automated radio tests and their supporting UI logic: a transmit power test and a
 * receive sensitivity test. Each test drives the device under test with AT commands over
 * serialPort1 and the tester with text commands through query_dorribex_cmd. It prints the test
 * conditions, results and per-phase timings to RTB_RESULT, and echoes device traffic to
 * RTB_DUT_LOG. Both tests end at a label that stops the tester and calls stop_auto_mp_test, which
 * restores the controls and clears mp_testing_stop_flag. config_test_condition pushes only the
 * changed parameters to the tester, driven by per-field flags, and then recolours the run button.
 * The remaining handlers resize the layout, save the server address on close, and limit payload
 * hex entry and rich text box length.
 */
using System;
using System.Drawing;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.IO.Ports;
using System.Linq;

namespace DrariLix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Transmit test: the device under test sends and the tester measures. The branch is chosen
        /// by whether the modulation text contains LORA or CW. If it contains neither, no run or
        /// transmit command is sent and no polling happens, but the power results are still read
        /// and printed.
        /// </summary>
        private void auto_nst_tx_test()
        {
            query_uart_cmd("AT+TOFF");
            set_st_l702z();
            // The run button is enabled while the test is still running. The polling loops below
            // watch mp_testing_stop_flag, and it is cleared again only in stop_auto_mp_test.
            enable_run_button();
            SetText(RTB_RESULT, Color.Black, "\n");
            // Changes the rich text box formatting to 11-pt Consolas on light gray for the
            // heading. The two Invoke calls after the heading set it back to 9-pt on white for the
            // body. Each change goes through Invoke because this routine runs off the UI thread.
            this.Invoke(new Action(() => RTB_RESULT.SelectionFont = new Font("Consolas", 11, FontStyle.Regular)));
            this.Invoke(new Action(() => RTB_RESULT.SelectionBackColor = Color.LightGray));
            SetText(RTB_RESULT, Color.Black, "\tTX POWER TEST\t\n\n");
            this.Invoke(new Action(() => RTB_RESULT.SelectionFont = new Font("Consolas", 9, FontStyle.Regular)));
            this.Invoke(new Action(() => RTB_RESULT.SelectionBackColor = Color.White));


            // The listed conditions depend on the mode: LoRa prints the packet settings, and CW
            // prints the measurement interval and count.
            SetText(RTB_RESULT, Color.Black, "\t[TEST CONDITION]\n");

            if (CB_NST_TX_MOD.Text.Contains("LORA"))
            {
                SetText(RTB_RESULT, Color.Black, "\t\tFREQEUNCY\t" + NUM_NST_TX_FREQ.Text + "Mhz\n");
                SetText(RTB_RESULT, Color.Black, "\t\tMODULATION\t" + CB_NST_TX_MOD.Text + "\n");
                SetText(RTB_RESULT, Color.Black, "\t\tRX_POLARITY\t" + CB_NST_TX_POL.Text + "\n");
                SetText(RTB_RESULT, Color.Black, "\t\tCR\t\t" + CB_NST_TX_CR.Text + "\n");
                SetText(RTB_RESULT, Color.Black, "\t\tNETWORK\t" + CB_NST_TX_NET.Text + "\n");
                SetText(RTB_RESULT, Color.Black, "\t\tSF\t\t" + CB_NST_TX_SF.Text + "\n");
                SetText(RTB_RESULT, Color.Black, "\t\tBW\t\t" + CB_NST_TX_BW.Text + "\n");
                SetText(RTB_RESULT, Color.Black, "\t\tPACKETS #\t" + NUM_NSTTX_DUT_TX_PKTS.Value.ToString() + "\n");
            }
            else if (CB_NST_TX_MOD.Text.Contains("CW"))
            {
                SetText(RTB_RESULT, Color.Black, "\t\tFREQEUNCY\t\t" + NUM_NST_TX_FREQ.Text + "Mhz\n");
                SetText(RTB_RESULT, Color.Black, "\t\tMODULATION\t\t" + CB_NST_TX_MOD.Text + "\n");
                SetText(RTB_RESULT, Color.Black, "\t\tMEASURE INTERVAL\t" + NUM_NSTTX_CW_MEAS_INTV.Text + " sec\n");
                SetText(RTB_RESULT, Color.Black, "\t\tMEASURE #\t\t" + NUM_NSTTX_CW_NUMBER.Value.ToString() + "\n");
            }

            SetText(RTB_RESULT, Color.Black, "\n\t[TEST RESULT]\n");

            string uart_read = "";
            string query_read = "";
            // All timers use Environment.TickCount in milliseconds. Each phase stores a start tick
            // and then overwrites it with "now minus start", so after each phase the variable
            // holds a duration, not a tick. Testing_time spans from here to the end of result
            // reading.
            int Testing_time = Environment.TickCount;
            int dut_time = Environment.TickCount;
            int query_time = Environment.TickCount;
            int polling_time = Environment.TickCount;
            int result_time = Environment.TickCount;

            // For LoRa, the tester receiver is started before the device is told to send its
            // packets, so it is already running when the first packet goes out.
            if (CB_NST_TX_MOD.Text.Contains("LORA"))
            {
                query_time = Environment.TickCount;
                query_dorribex_cmd("EXEC:NST:RX:RUN");
                query_time = Environment.TickCount - query_time;

                dut_time = Environment.TickCount;
                serialPort1.WriteLine("AT+TTLRA=" + NUM_NSTTX_DUT_TX_PKTS.Value.ToString());
                SetText(RTB_DUT_LOG, Color.DarkBlue, "AT+TTLRA=" + NUM_NSTTX_DUT_TX_PKTS.Value.ToString());
                dut_time = Environment.TickCount - dut_time;
            }
            else if (CB_NST_TX_MOD.Text.Contains("CW"))
            {
                dut_time = Environment.TickCount;
                serialPort1.WriteLine("AT+TTONE");
                SetText(RTB_DUT_LOG, Color.DarkBlue, "AT+TTONE");
                Thread.Sleep(100);
                dut_time = Environment.TickCount - dut_time;

                query_time = Environment.TickCount;
                query_dorribex_cmd("EXEC:NST:RX:RUN");
                query_time = Environment.TickCount - query_time;
            }


            polling_time = Environment.TickCount;
            // In LoRa mode the loop reads device lines until one contains OK. ReadLine blocks
            // until a full line arrives, and mp_testing_stop_flag is not checked in this loop.
            if (CB_NST_TX_MOD.Text.Contains("LORA"))
            {
                while (true)
                {
                    uart_read = serialPort1.ReadLine();
                    SetText(RTB_DUT_LOG, Color.DarkBlue, uart_read);
                    if (uart_read.Contains("OK"))
                        break;
                    Thread.Sleep(10);
                }
            }
            else if (CB_NST_TX_MOD.Text.Contains("CW"))
            {
                while (true)
                {
                    // A stop request jumps straight to the cleanup label. No results or timings
                    // are printed, but the tester is still stopped and the UI is still restored.
                    if (mp_testing_stop_flag) goto finish_nst_tx;
                    else
                    {
                        // Polls the tester's count of finished power measurements until it reaches
                        // NUM_NSTTX_CW_NUMBER. For example, with a target of 10, a reply of 7
                        // keeps polling and a reply of 10 ends the loop. An empty or non-numeric
                        // reply is swallowed by the catch and polled again after 10 ms.
                        query_read = query_dorribex_cmd("READ:NST:RX:POW_NUM?");
                        try
                        {
                            if ((query_read.Length > 0) && (int.Parse(query_read) >= (int)NUM_NSTTX_CW_NUMBER.Value))
                            {
                                break;
                            }
                        }
                        catch (Exception)
                        {
                        }
                        Thread.Sleep(10);
                    }
                }
            }
            polling_time = Environment.TickCount - polling_time;


            result_time = Environment.TickCount;
            double power_avg = 0.0;
            double power_min = 0.0;
            double power_max = 0.0;
            string str_power_avg = "";
            string str_power_min = "";
            string str_power_max = "";
            // The three power readings are requested in the order average, minimum, maximum. A
            // reply containing NA becomes 0.0 and is printed as NA. Any other reply must parse as
            // a number and is printed with one decimal in dBm.
            str_power_avg = query_dorribex_cmd("READ:NST:RX:POW_AVG?");
            str_power_min = query_dorribex_cmd("READ:NST:RX:POW_MIN?");
            str_power_max = query_dorribex_cmd("READ:NST:RX:POW_MAX?");
            power_avg = str_power_avg.Contains("NA") ? 0.0 : double.Parse(str_power_avg);
            power_min = str_power_min.Contains("NA") ? 0.0 : double.Parse(str_power_min);
            power_max = str_power_max.Contains("NA") ? 0.0 : double.Parse(str_power_max);
            SetText(RTB_RESULT, Color.Blue, "\n\t\tMeasured Power\n\t\t\tAverage  \t" + (str_power_avg.Contains("NA") ? "NA\n" : power_avg.ToString("F1") + " dBm\n"));
            SetText(RTB_RESULT, Color.Blue, "\t\t\tMinimum  \t" + (str_power_min.Contains("NA") ? "NA\n" : power_min.ToString("F1") + " dBm\n"));
            SetText(RTB_RESULT, Color.Blue, "\t\t\tMaximum  \t" + (str_power_max.Contains("NA") ? "NA\n" : power_max.ToString("F1") + " dBm\n"));

            if (CB_NST_TX_MOD.Text.Contains("CW"))
            {
                // Frequency readings are requested only when LB_EQUIP_MODEL contains 5020B or
                // 5020M. For any other model a not-available note is printed instead.
                if (LB_EQUIP_MODEL.Text.Contains("5020B") || LB_EQUIP_MODEL.Text.Contains("5020M"))
                {
                    double freq_avg = 0.0;
                    double freq_min = 0.0;
                    double freq_max = 0.0;
                    string str_freq_avg;
                    string str_freq_min;
                    string str_freq_max;

                    str_freq_avg = query_dorribex_cmd("READ:RF:MEASURED_FREQ_AVG?");
                    // Here NA is also stored as 0.0, but the printing below tests the parsed value
                    // rather than the string. So both an NA reply and a real reading of exactly 0
                    // are shown as NA. The other values are printed with four decimals in MHz.
                    freq_avg = str_freq_avg.Contains("NA") ? 0.0 : double.Parse(str_freq_avg);
                    str_freq_min = query_dorribex_cmd("READ:RF:MEASURED_FREQ_MIN?");
                    freq_min = str_freq_min.Contains("NA") ? 0.0 : double.Parse(str_freq_min);
                    str_freq_max = query_dorribex_cmd("READ:RF:MEASURED_FREQ_MAX?");
                    freq_max = str_freq_max.Contains("NA") ? 0.0 : double.Parse(str_freq_max);
                    SetText(RTB_RESULT, Color.Blue, "\n\t\tMeasured Frequency\n\t\t\tAverage  \t" + ((freq_avg == 0.0) ? "NA\n" : freq_avg.ToString("F4") + " MHz\n"));
                    SetText(RTB_RESULT, Color.Blue, "\t\t\tMinimum  \t" + ((freq_min == 0.0) ? "NA\n" : freq_min.ToString("F4") + " MHz\n"));
                    SetText(RTB_RESULT, Color.Blue, "\t\t\tMaximum  \t" + ((freq_max == 0.0) ? "NA\n" : freq_max.ToString("F4") + " MHz\n"));

                    // The result and total timers are closed in every branch before the timing
                    // summary is printed, so the summary always shows durations.
                    result_time = Environment.TickCount - result_time;
                    Testing_time = Environment.TickCount - Testing_time;
                }
                else
                {
                    SetText(RTB_RESULT, Color.Blue, "\n\t\tMeasured Frequency\n\t\t\t It is not available with DORRIBEX5020A\n");
                    result_time = Environment.TickCount - result_time;
                    Testing_time = Environment.TickCount - Testing_time;
                }
            }
            else
            {
                result_time = Environment.TickCount - result_time;
                Testing_time = Environment.TickCount - Testing_time;
            }


            SetText(RTB_RESULT, Color.Blue, "\n\t\tElapsed Time                 \t" + Testing_time.ToString() + " ms\n");
            SetText(RTB_RESULT, Color.Blue, "\t\t\ttime for DUT SETTLING\t\t" + dut_time.ToString() + " ms\n");
            SetText(RTB_RESULT, Color.Blue, "\t\t\ttime for DORRIBEX5020x RUN\t\t" + query_time.ToString() + " ms\n");
            SetText(RTB_RESULT, Color.Blue, "\t\t\ttime for polling PACKET-DONE\t" + polling_time.ToString() + " ms\n");
            SetText(RTB_RESULT, Color.Blue, "\t\t\ttime for Reading RESULT\t\t" + result_time.ToString() + " ms\n");

        // Both normal completion and a stop request reach this label. The tester's receive run is
        // stopped, and the controls and stop flag are reset through stop_auto_mp_test.
        finish_nst_tx:
            query_dorribex_cmd("EXEC:NST:RX:STOP");
            stop_auto_mp_test();
        }
        /// <summary>
        /// Receive test: the tester sends NUM_NSTRX_TESTER_PKTS packets, and the device counts what
        /// it receives. The packet error rate is worked out from the device's receive count.
        /// </summary>
        private void auto_nst_rx_test()
        {
            query_uart_cmd("AT+TOFF");
            set_st_l702z();
            enable_run_button();
            int dut_tx_pkt = (int)NUM_NSTRX_TESTER_PKTS.Value;
            string return_string = "";
            int i = 100;
            // Unlike the transmit test, Testing_time starts before the heading and conditions are
            // printed, so the printing is included in the reported elapsed time.
            int Testing_time = Environment.TickCount;
            int dut_time = Environment.TickCount;
            int query_time = Environment.TickCount;
            int polling_time = Environment.TickCount;
            int result_time = Environment.TickCount;

            SetText(RTB_RESULT, Color.Black, "\n");
            this.Invoke(new Action(() => RTB_RESULT.SelectionFont = new Font("Consolas", 11, FontStyle.Regular)));
            this.Invoke(new Action(() => RTB_RESULT.SelectionBackColor = Color.LightGray));
            SetText(RTB_RESULT, Color.Black, "\tRX SENSITIVITY TEST\t\n\n");
            this.Invoke(new Action(() => RTB_RESULT.SelectionFont = new Font("Consolas", 9, FontStyle.Regular)));
            this.Invoke(new Action(() => RTB_RESULT.SelectionBackColor = Color.White));

            SetText(RTB_RESULT, Color.Black, "\t[TEST CONDITION]\n");
            SetText(RTB_RESULT, Color.Black, "\t\tFREQEUNCY\t" + NUM_NST_RX_FREQ.Text + " Mhz\n");
            SetText(RTB_RESULT, Color.Black, "\t\tPOWER\t\t" + NUM_NSTRX_TESTER_POW.Text + " dBm\n");
            SetText(RTB_RESULT, Color.Black, "\t\tPACKET #\t\t" + NUM_NSTRX_TESTER_PKTS.Text + "\n");
            SetText(RTB_RESULT, Color.Black, "\t\tTX INTERVAL\t" + NUM_NSTRX_TESTER_TX_INTV.Text + " sec\n");
            SetText(RTB_RESULT, Color.Black, "\t\tMODULATION\t" + CB_NST_RX_MOD.Text + "\n");
            SetText(RTB_RESULT, Color.Black, "\t\tCR\t\t" + CB_NST_RX_CR.Text + "\n");
            SetText(RTB_RESULT, Color.Black, "\t\tTX POLARITY\t" + CB_NST_RX_POL.Text + "\n");
            SetText(RTB_RESULT, Color.Black, "\t\tNETWORK\t" + CB_NST_RX_NET.Text + "\n");
            SetText(RTB_RESULT, Color.Black, "\t\tSF\t\t" + CB_NST_RX_SF.Text + "\n");
            SetText(RTB_RESULT, Color.Black, "\t\tBW\t\t" + CB_NST_RX_BW.Text + "\n");
            SetText(RTB_RESULT, Color.Black, "\t\tPREAMBLE SIZE\t" + NUM_NSTRX_TESTER_PREAMBLE_SIZE.Text + "\n");
            SetText(RTB_RESULT, Color.Black, "\t\tPAYLOAD SIZE\t" + NUM_NSTRX_TESTER_PAYLOAD_SIZE.Text + "\n");
            SetText(RTB_RESULT, Color.Black, "\t\tPAYLOAD\t\t" + RTB_NSTRX_TESTER_TX_PL.Text + "\n");
            SetText(RTB_RESULT, Color.Black, "\n\t[TEST RESULT]  \n");



            dut_time = Environment.TickCount;
            // The device is put into LoRa receive before the tester starts sending. This command
            // is not echoed to RTB_DUT_LOG.
            serialPort1.WriteLine("AT+TRLRA");
            dut_time = Environment.TickCount - dut_time;

            query_time = Environment.TickCount;
            query_dorribex_cmd("EXEC:NST:TX:RUN");
            query_time = Environment.TickCount - query_time;
            i = 100;
            string DUT_inputs = "";
            int rx_count = -100;
            string query_rx = "";
            polling_time = Environment.TickCount;
            // Each pass asks the tester for its transmit status, and the loop ends once the status
            // contains IDLE. ReadExisting returns whatever the device has already sent without
            // waiting. That text is added to return_string and logged. The stop flag is checked
            // first on every pass.
            while (true)
            {
                if (mp_testing_stop_flag) goto finish_nst_rx;
                else
                {
                    // i and rx_count are set again at the start of each pass. This happens before
                    // the countdown test below runs.
                    i = 100;
                    rx_count = -100;
                    DUT_inputs = "";
                    string dorribex_status = query_dorribex_cmd("READ:NST:TX:STATUS?");
                    DUT_inputs = serialPort1.ReadExisting();
                    if (DUT_inputs.Length > 0)
                    {
                        return_string += DUT_inputs;
                        SetText(RTB_DUT_LOG, Color.DarkBlue, DUT_inputs);
                    }
                    if (dorribex_status.Contains("IDLE"))
                    {
                        break;
                    }
                    else
                    {
                        if (i-- == 0) break;
                    }
                    Thread.Sleep(10);
                }
            }
            polling_time = Environment.TickCount - polling_time;

            result_time = Environment.TickCount;
            // Reads the device's receive counter. The parse strips OK, any leftover O or K, and
            // all spaces before converting to an integer. For example, "93 OK" becomes 93.
            query_rx = query_uart_cmd("AT+RXCNT=?");
            try
            {
                rx_count = int.Parse(query_rx.Replace("OK", "").Replace("O", "").Replace("K", "").Replace(" ", ""));
            }
            catch (Exception)
            {
                // If the parse fails, rx_count keeps its starting value of -100. With 100 packets
                // sent, the packet error rate then computes as (100 + 100) / 100 = 2, which the
                // clamp below turns into 1.00.
                MessageBox.Show("parsing error " + query_rx);
            }

            Testing_time = Environment.TickCount - Testing_time;
            result_time = Environment.TickCount - result_time;
            // The packet error rate is (sent - received) / sent, clamped to 0..1. For example, 100
            // sent and 93 received gives 0.07, printed as "0.07". A count above the number sent
            // would make it negative, so it is clamped to 0.
            double PER = ((double)dut_tx_pkt - rx_count) / dut_tx_pkt;
            PER = (PER < 0.0) ? 0.0 : ((PER > 1.0) ? 1.0 : PER);
            SetText(RTB_RESULT, Color.Blue, "\n\t\tMeasured PER  \t" + PER.ToString("F2"));
            SetText(RTB_RESULT, Color.Blue, "\n\n\t\tElapsed Time  \t" + Testing_time.ToString() + " ms\n");
            SetText(RTB_RESULT, Color.Blue, "\t\t\ttime for DUT SETTLING\t\t" + dut_time.ToString() + " ms\n");
            SetText(RTB_RESULT, Color.Blue, "\t\t\ttime for DORRIBEX5020 RUN\t\t" + query_time.ToString() + " ms\n");
            SetText(RTB_RESULT, Color.Blue, "\t\t\ttime for polling PACKET-DONE\t" + polling_time.ToString() + " ms\n");
            SetText(RTB_RESULT, Color.Blue, "\t\t\ttime for polling RXCNT\t\t" + result_time.ToString() + " ms\n");

        // Shared exit for completion and stop: the tester's transmit run is stopped, and
        // stop_auto_mp_test restores the UI.
        finish_nst_rx:
            query_dorribex_cmd("EXEC:NST:TX:STOP");
            stop_auto_mp_test();
        }

        /// <summary>
        /// Controls are touched through Invoke because the test routines call these helpers from
        /// the worker thread, not the UI thread.
        /// </summary>
        public void enable_run_button()
        {
            this.Invoke(new Action(() =>
            {
                BT_RUN_MP_TEST.Enabled = true;
            }));
        }

        /// <summary>
        /// Runs its work on the UI thread through Invoke. It re-enables only the parameter groups
        /// of the active test page. The NST sub-tabs are checked only when the MFG page is not
        /// selected. In every case it resets the run button to RUN and clears mp_testing_stop_flag,
        /// which readies the next run.
        /// </summary>
        public void stop_auto_mp_test()
        {
            this.Invoke(new Action(() =>
            {
                if (TAB_MAIN.SelectedTab == TAB_MFG)
                {
                    GRB_NST_MFG_DORRIBEX_PARAM.Enabled = true;
                }
                else if (TAB_NST_SUB.SelectedTab == TAB_LORA_TX_TEST)
                {
                    GRB_NST_TX_DORRIBEX_PARAM.Enabled = true;
                    GRB_TX_TEST_DUT_PARAM.Enabled = true;
                    GRB_NSTTX_PARAMS.Enabled = true;
                }
                else if (TAB_NST_SUB.SelectedTab == TAB_LORA_RX_TEST)
                {
                    GRB_NSTRX_PARAMS.Enabled = true;
                    GRB_NST_RX_DORRIBEX_PARAM.Enabled = true;
                }
                BT_RUN_MP_TEST.Enabled = true;
                BT_RUN_MP_TEST.Text = "RUN";
                mp_testing_stop_flag = false;
            }));
        }

        private void Form1_ResizeEnd(object sender, EventArgs e)
        {
            // The split container fills the form, less 20 px of width and 70 px of height. For
            // example, an 800x600 form gives a 780x530 container. The SizeChanged handler applies
            // the same sizing.
            splitContainer5.Size = new Size(this.Size.Width - 20, this.Size.Height - 70);
        }

        private void Form1_SizeChanged(object sender, EventArgs e)
        {
            splitContainer5.Size = new Size(this.Size.Width - 20, this.Size.Height - 70);
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // On close, the server IP text is written to an INI file. The path is relative, so the
            // file is placed in the process's current working directory.
            ini myini = new ini();
            myini.INIFile(".\\dorribex_cmder.ini");
            myini.IniWriteValue("DORRIBEX", "IPADDR", TB_SERVER_IP.Text);
        }

        /// <summary>
        /// The payload size is in bytes, and each byte takes two hex characters, so the text limit
        /// is size * 2. If the box already holds more, it keeps only the first size * 2 characters.
        /// For example, with size 4, "0123456789AB" becomes "01234567".
        /// </summary>
        private void NUM_PAYLOAD_SIZE_ValueChanged(object sender, EventArgs e)
        {
            string PL_string = "";
            if ((int)NUM_NSTRX_TESTER_PAYLOAD_SIZE.Value * 2 < RTB_NSTRX_TESTER_TX_PL.TextLength)
            {
                PL_string = RTB_NSTRX_TESTER_TX_PL.Text;
                RTB_NSTRX_TESTER_TX_PL.Clear();
                for (int i = 0; i < (int)NUM_NSTRX_TESTER_PAYLOAD_SIZE.Value * 2; i++)
                    RTB_NSTRX_TESTER_TX_PL.AppendText(PL_string[i].ToString());
            }
            // MaxLength caps what can be typed into the box. The KeyPress handler applies the same
            // size * 2 limit.
            RTB_NSTRX_TESTER_TX_PL.MaxLength = (int)NUM_NSTRX_TESTER_PAYLOAD_SIZE.Value * 2;
        }

        private void RTB_TX_PL_KeyPress(object sender, KeyPressEventArgs e)
        {
            // The limit counts selected text as already free. For example, with size 3 the limit
            // is 6 characters; a full box of 6 with 2 selected gives 6 - 2 = 4, which is below 6,
            // so a typed key is let through.
            char c = e.KeyChar;

            // Once the box is full, keys are blocked, but for backspace and a key that types over
            // a selection. A later key that passes the filter below still leaves Handled set to
            // true, because that branch sets nothing.
            if (RTB_NSTRX_TESTER_TX_PL.TextLength - RTB_NSTRX_TESTER_TX_PL.SelectionLength >= (int)NUM_NSTRX_TESTER_PAYLOAD_SIZE.Value * 2 && c != 0x08)
                e.Handled = true;

            // Hex digits, backspace, copy and paste are allowed.
            if ((c >= 'A' && c <= 'F') || /* Hex Uper Case        */
                (c >= 'a' && c <= 'f') || /* Hex Lower Case        */
                (c >= '0' && c <= '9') || /* Digital               */
                  c == 0x08            || /* Backspace             */
                  c == 0x03            || /* CTRL+C                */
                  c == 0x16            )  /* CTRL+V                */
            { }
            else
                e.Handled = true;
        }

        /// <summary>
        /// Does nothing with the tester unless the connect button reads DISCONNECT. In that case it
        /// sends only the parameters whose changed flag is set, or all of them when
        /// gSetAllParams2Tetser is set. Each flag is cleared right after its command is sent, so an
        /// unchanged field is not sent again.
        /// </summary>
        private void config_test_condition()
        {
            if (BT_CONNECT.Text.Equals("DISCONNECT"))
            {
                if (TAB_MAIN.SelectedTab == TAB_MFG)
                {
                    //NST MFG MODE
                    if (gMfgNst_changed_flag)
                    {
                        // The tester mode is the opposite of the device's role. On the TX test
                        // page the tester is put in NST_RX, and on the RX test page in NST_TX.
                        // These match the RX and TX run commands used by the two test routines.
                        query_dorribex_cmd("CONF:TESTER_MODE NST_MFG");
                        gMfgNst_changed_flag = false;
                    }
                }
                else if (TAB_NST_SUB.SelectedTab == TAB_LORA_TX_TEST)
                {
                    //NST TX MODE
                    if (gMfgNst_changed_flag || gNstTrx_changed_flag)
                    {
                        query_dorribex_cmd("CONF:TESTER_MODE NST_RX");
                        gMfgNst_changed_flag = false;
                        gNstTrx_changed_flag = false;
                    }
                }
                else if (TAB_NST_SUB.SelectedTab == TAB_LORA_RX_TEST)
                {
                    //NST RX MODE
                    if (gMfgNst_changed_flag || gNstTrx_changed_flag)
                    {
                        query_dorribex_cmd("CONF:TESTER_MODE NST_TX");
                        gMfgNst_changed_flag = false;
                        gNstTrx_changed_flag = false;
                    }
                }

                // common cond.
                if (gSetAllParams2Tetser || gNumPloss_changed_flag)
                {
                    query_dorribex_cmd("CONF:RF:PATH_LOSS " + NUM_PATH_LOSS.Text);
                    gNumPloss_changed_flag = false;
                }

                // MFG
                if (TAB_MAIN.SelectedTab == TAB_MFG)
                {
                    if (gSetAllParams2Tetser || gMFG_Numfreq_changed_flag)
                    {
                        query_dorribex_cmd("CONF:RF:MFG_FREQ " + NUM_MFG_FREQ.Text);
                        gMFG_Numfreq_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gMFG_NumTxPow_changed_flag)
                    {
                        query_dorribex_cmd("CONF:RF:TX_POW " + NUM_MFG_TX_POW.Text);
                        gMFG_NumTxPow_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gMFG_CbMod_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:MFG:MODULATION " + CB_MFG_MOD.Text);
                        gMFG_CbMod_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gMFG_CbCr_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:MFG:CR " + CB_MFG_CR.Text);
                        gMFG_CbCr_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gMFG_CbSf_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:MFG:SF " + CB_MFG_SF.Text);
                        gMFG_CbSf_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gMFG_CbBw_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:MFG:BW " + CB_MFG_BW.Text);
                        gMFG_CbBw_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gMFG_CbPol_changed_flag)
                    {
                        // A single polarity control sets both the transmit and the receive
                        // polarity of the tester in MFG mode.
                        query_dorribex_cmd("CONF:NST:MFG:TX_POLARITY " + CB_MFG_POL.Text);
                        query_dorribex_cmd("CONF:NST:MFG:RX_POLARITY " + CB_MFG_POL.Text);
                        gMFG_CbPol_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gMFG_CbNet_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:MFG:NETWORK " + CB_MFG_NETWORK.Text);
                        gMFG_CbNet_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gMFG_NumPerCri_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:MFG:PER_CRITERIA " + NUM_MFG_PER_CRI.Text);
                        gMFG_NumPerCri_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gMFG_NumPowUcri_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:MFG:POW_CRITERIA_UPPER " + NUM_MFG_POW_UCRI.Text);
                        gMFG_NumPowUcri_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gMFG_NumPowDcri_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:MFG:POW_CRITERIA_LOWER " + NUM_MFG_POW_DCRI.Text);
                        gMFG_NumPowDcri_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gMFG_NumIntv_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:MFG:PACKET_INTERVAL " + NUM_MFG_TX_INTV.Text);
                        gMFG_NumIntv_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gMFG_NumPkts_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:MFG:REPEAT_NUM " + NUM_MFG_TX_PKTS.Text);
                        gMFG_NumPkts_changed_flag = false;
                    }

                    // Marking MFG as configured is what turns the run button white in
                    // set_run_btn_color.
                    gMFG_params_configured = true;
                }
                //MFG MODE
                else
                //NST MODE
                {
                    // NST TX
                    if (gSetAllParams2Tetser || gNstTx_Numfreq_changed_flag)
                    {
                        query_dorribex_cmd("CONF:RF:RX_FREQ " + NUM_NST_TX_FREQ.Text);
                        gNstTx_Numfreq_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNstTx_CbMod_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:RX:MODULATION " + CB_NST_TX_MOD.Text);
                        gNstTx_CbMod_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNstTx_CbCr_changed_flag)
                    {
                        // The tester's receive CR is always sent as CRC. CB_NST_TX_CR only appears
                        // in the TX test report.
                        query_dorribex_cmd("CONF:NST:RX:CR CRC");
                        gNstTx_CbCr_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNstTx_CbSf_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:RX:SF " + CB_NST_TX_SF.Text);
                        gNstTx_CbSf_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNstTx_CbBw_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:RX:BW " + CB_NST_TX_BW.Text);
                        gNstTx_CbBw_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNstTx_CbGain_changed_flag)
                    {
                        query_dorribex_cmd("CONF:RF:RX_GAIN " + CB_NST_TX_RX_GAIN.Text);
                        gNstTx_CbGain_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNstTx_CbPol_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:RX:RX_POLARITY " + CB_NST_TX_POL.Text);
                        gNstTx_CbPol_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNstTx_CbNet_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:RX:NETWORK " + CB_NST_TX_NET.Text);
                        gNstTx_CbNet_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNumCwMeasIntv_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:RX:CW_TEST_INTERVAL " + NUM_NSTTX_CW_MEAS_INTV.Text);
                        gNumCwMeasIntv_changed_flag = false;
                    }
                    // The averaging count and the AGC-off setting have no changed flags of their
                    // own, so they are sent only during a full push.
                    if (gSetAllParams2Tetser)
                    {
                        query_dorribex_cmd("CONF:NST:RX:FCNT_AVG_N 1");
                    }
                    if (gSetAllParams2Tetser)
                    {
                        query_dorribex_cmd("CONF:RF:RX_AGC OFF");
                    }

                    // NST RX
                    if (gSetAllParams2Tetser || gNstRx_Numfreq_changed_flag)
                    {
                        query_dorribex_cmd("CONF:RF:TX_FREQ " + NUM_NST_RX_FREQ.Text);
                        gNstRx_Numfreq_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNstRx_NumTxPow_changed_flag)
                    {
                        query_dorribex_cmd("CONF:RF:TX_POW " + NUM_NSTRX_TESTER_POW.Text);
                        gNstRx_NumTxPow_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNstRx_CbMod_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:TX:MODULATION " + CB_NST_RX_MOD.Text);
                        gNstRx_CbMod_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNstRx_CbCr_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:TX:CR " + CB_NST_RX_CR.Text);
                        gNstRx_CbCr_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNstRx_CbSf_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:TX:SF " + CB_NST_RX_SF.Text);
                        gNstRx_CbSf_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNstRx_CbBw_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:TX:BW " + CB_NST_RX_BW.Text);
                        gNstRx_CbBw_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNstRx_CbPol_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:TX:TX_POLARITY " + CB_NST_RX_POL.Text);
                        gNstRx_CbPol_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNstRx_CbNet_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:TX:NETWORK " + CB_NST_RX_NET.Text);
                        gNstRx_CbNet_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNumTxPkt_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:TX:REPEAT_NUM " + NUM_NSTRX_TESTER_PKTS.Text);
                        gNumTxPkt_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNumTxIntv_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:TX:PACKET_INTERVAL " + NUM_NSTRX_TESTER_TX_INTV.Text);
                        gNumTxIntv_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNumPreambSize_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:TX:PREAMBLE_SIZE " + NUM_NSTRX_TESTER_PREAMBLE_SIZE.Text);
                        gNumPreambSize_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNumPayloadSize_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:TX:PAYLOAD_SIZE " + NUM_NSTRX_TESTER_PAYLOAD_SIZE.Text);
                        gNumPayloadSize_changed_flag = false;
                    }
                    if (gSetAllParams2Tetser || gNumPLText_changed_flag)
                    {
                        query_dorribex_cmd("CONF:NST:TX:PAYLOAD " + RTB_NSTRX_TESTER_TX_PL.Text);
                        gNumPLText_changed_flag = false;
                    }
                    gNST_params_configured = true;
                }
                // Clearing the full-push request here means the next call sends only changed
                // fields. This happens only while connected; otherwise the request stays pending.
                gSetAllParams2Tetser = false;
            }
            // Invoke runs set_run_btn_color on the UI thread, so this method can be called from
            // the worker thread.
            this.Invoke(new Action(set_run_btn_color));

        }
        private void set_run_btn_color()
        {
           // PaleGreen marks parameters still waiting to be sent, and white marks them as
           // configured. The first branch can only be reached when config_test_condition did not
           // clear the full-push request, that is, while disconnected. If neither main page is
           // selected, the colour is left unchanged.
           if (gSetAllParams2Tetser)
            {
                BT_RUN_MP_TEST.BackColor = Color.PaleGreen;
            }
            else if (TAB_MAIN.SelectedTab == TAB_MFG)
            {
                BT_RUN_MP_TEST.BackColor = (gMFG_params_configured) ? Color.White : Color.PaleGreen;
            }
            else if (TAB_MAIN.SelectedTab == TAB_NST)
            {
               BT_RUN_MP_TEST.BackColor = gNST_params_configured ? Color.White : Color.PaleGreen;
            }
        }

        private void limit_rtb_lines(RichTextBox myRTB, int line_num)
        {
            if (myRTB.Lines.Length > line_num)
            {
                int first_Line_start = 0;
                int last_line_start = 0;
                first_Line_start = myRTB.GetFirstCharIndexFromLine(0);
                last_line_start = myRTB.GetFirstCharIndexFromLine(myRTB.Lines.Length - line_num);
                // ReadOnly is lifted for the deletion and set to true afterwards, so the box
                // always ends read-only, whatever its state was before.
                myRTB.ReadOnly = false;
                myRTB.SelectionStart = first_Line_start;
                // The selection starts at 0, so the character index of the first kept line is also
                // the number of characters to delete.
                myRTB.SelectionLength = last_line_start;
                myRTB.SelectedText = "";
                myRTB.ReadOnly = true;

            }
        }
    }
}
