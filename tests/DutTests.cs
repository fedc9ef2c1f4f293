/*
 * Drives the DUT side of the window end to end against the stub process that StubHost starts:
 * opening the serial port, and the NST TX and RX tests run from the NST tab. Each test starts its
 * own stub and form in using blocks, so both are torn down even when an assertion fails. OpenPort
 * and RunNst are shared steps. RunNst always connects to the tester before it opens the port, then
 * selects the tab and sub-tab, applies the given settings and waits for a finished result.
 */
using System.Windows.Forms;
using Xunit;

namespace DrariLix.Tests
{
    public class DutTests
    {
        private static void OpenPort(FormHost host)
        {
            // BT_CON_SERIAL starts disabled, so its turning on marks the end of the scan, and the
            // scan must leave COM3 selected.
            host.Click("BT_SCAN_SERIAL");
            FormHost.WaitFor(() => host.Get<Button>("BT_CON_SERIAL").Enabled);
            Assert.Equal("COM3", host.Text("CB_SERIAL_COMP"));
            host.Click("BT_CON_SERIAL");
            FormHost.WaitFor(() => host.Text("BT_CON_SERIAL") == "CLOSE PORT");
        }

        /// <summary>Connects, opens the DUT port and runs the test of the NST sub-tab given; gives the result text.</summary>
        private static string RunNst(FormHost host, int subTab, System.Action settings)
        {
            TesterTests.Connect(host);
            OpenPort(host);
            // TAB_MAIN index 1 is the NST page, and TAB_NST_SUB index 0 is TX TEST and 1 is RX
            // TEST, in the order InitializeComponent adds them.
            host.Do(() => host.Get<TabControl>("TAB_MAIN").SelectedIndex = 1);
            host.Do(() => host.Get<TabControl>("TAB_NST_SUB").SelectedIndex = subTab);
            host.Do(settings);
            host.Click("BT_RUN_MP_TEST");
            // A finished run writes Elapsed Time, and the button turns back to RUN after that, so
            // both waits are needed before the text is read. This wait passes a longer limit of
            // 30000.
            FormHost.WaitFor(() => host.Text("RTB_RESULT").Contains("Elapsed Time"), 30000);
            FormHost.WaitFor(() => host.Text("BT_RUN_MP_TEST") == "RUN");
            return host.Text("RTB_RESULT");
        }

        [Fact]
        public void Scan_lists_the_port_and_open_logs_the_duts_settings_until_close()
        {
            using (new StubHost())
            using (FormHost host = new FormHost())
            {
                OpenPort(host);
                // Opening the port must send the DUT its configuration query and log the reply.
                Assert.Contains("AT+TCONF=?\n+TCONF=868100000:14:125:7:4/5:0:0\r\nOK", host.Text("RTB_DUT_LOG"));
                // LAN stays empty because this test never connects to the tester.
                Assert.Equal("COM=COM3,LAN=", TesterTests.StatusBar(host));
                host.Click("BT_CON_SERIAL");
                FormHost.WaitFor(() => host.Text("BT_CON_SERIAL") == "OPEN PORT");
                // After the port closes, the port list must be usable again.
                Assert.True(host.Do(() => host.Get<ComboBox>("CB_SERIAL_COMP").Enabled));
            }
        }

        [Fact]
        public void Tx_lora_shows_the_power_the_tester_measured_and_ends_by_itself()
        {
            using (new StubHost())
            using (FormHost host = new FormHost())
            {
                // Sub-tab 0 runs with a path loss of 3. The DUT packet count keeps its default of
                // 10, which is the 10 in both PACKETS # and AT+TTLRA=10.
                string result = RunNst(host, 0, () => host.Get<NumericUpDown>("NUM_PATH_LOSS").Value = 3);
                Assert.Contains("PACKETS #\t10", result);
                Assert.Contains("Average  \t7.0 dBm", result);
                Assert.Contains("Minimum  \t6.0 dBm", result);
                Assert.Contains("Maximum  \t8.0 dBm", result);
                Assert.Contains("time for polling PACKET-DONE", result);
                Assert.Contains("AT+TTLRA=10", host.Text("RTB_DUT_LOG"));
            }
        }

        [Fact]
        public void Tx_cw_gives_the_frequency_on_a_5020B_and_a_note_on_a_5020A()
        {
            // Each model gets its own stub, started with --model, and a fresh form, so the second
            // pass reuses nothing from the first.
            foreach (string model in new[] { "5020B", "5020A" })
                using (new StubHost("--model " + model))
                using (FormHost host = new FormHost())
                {
                    string result = RunNst(host, 0, () => host.Get<ComboBox>("CB_NST_TX_MOD").Text = "CW");
                    Assert.Contains("Average  \t10.0 dBm", result);
                    // The 5020B must give an average frequency equal to the default TX frequency
                    // of 868.1 MHz. The 5020A gives a note in its place.
                    if (model == "5020B")
                        Assert.Contains("Average  \t868.1000 MHz", result);
                    else
                        Assert.Contains("It is not available with DORRIBEX5020A", result);
                }
        }

        [Fact]
        public void Rx_per_follows_the_level_at_the_dut()
        {
            using (new StubHost())
            using (FormHost host = new FormHost())
            {
                // The first run uses the default tester power of -50 dBm and must lose no packets.
                Assert.Contains("Measured PER  \t0.00", RunNst(host, 1, () => { }));
                // At -140 dBm the PER must reach 1.00. The connection and port are still open from
                // the first run, so only RUN is clicked again.
                host.Do(() => host.Get<NumericUpDown>("NUM_NSTRX_TESTER_POW").Value = -140);
                host.Click("BT_RUN_MP_TEST");
                FormHost.WaitFor(() => host.Text("RTB_RESULT").Contains("Measured PER  \t1.00"));
                Assert.Contains("AT+RXCNT=?", host.Text("RTB_DUT_LOG"));
            }
        }

        [Fact]
        public void Stop_ends_a_cw_or_rx_run_and_gives_run_back()
        {
            using (new StubHost())
            using (FormHost host = new FormHost())
            {
                TesterTests.Connect(host);
                OpenPort(host);
                host.Do(() => host.Get<TabControl>("TAB_MAIN").SelectedIndex = 1);
                // Packets and CW measures are set to their maximum of 1000, so both runs last long
                // enough to be stopped.
                host.Do(() => host.Get<NumericUpDown>("NUM_NSTRX_TESTER_PKTS").Value = 1000);
                host.Do(() => host.Get<ComboBox>("CB_NST_TX_MOD").Text = "CW");
                host.Do(() => host.Get<NumericUpDown>("NUM_NSTTX_CW_NUMBER").Value = 1000);
                foreach (int subTab in new[] { 0, 1 })
                {
                    host.Do(() => host.Get<TabControl>("TAB_NST_SUB").SelectedIndex = subTab);
                    host.Click("BT_RUN_MP_TEST");
                    // The test waits until the button is enabled, and the second click then stops
                    // the run.
                    FormHost.WaitFor(() => host.Get<Button>("BT_RUN_MP_TEST").Enabled);
                    host.Click("BT_RUN_MP_TEST");
                    FormHost.WaitFor(() => host.Text("BT_RUN_MP_TEST") == "RUN");
                    // A stopped run must not write Elapsed Time.
                    Assert.DoesNotContain("Elapsed Time", host.Text("RTB_RESULT"));
                    // The tester runs the opposite way to the sub-tab. In the TX test (sub-tab 0)
                    // it receives, so RX:STOP is sent. In the RX test it transmits.
                    Assert.Contains(subTab == 0 ? "EXEC:NST:RX:STOP" : "EXEC:NST:TX:STOP", host.Text("RTB_DORRIBEX_LOG"));
                }
            }
        }
    }
}
