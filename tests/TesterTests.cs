/*
 * Tests the tester connection, its refusals and the MFG run against the stub process. Connect and
 * StatusBar are shared with DutTests. RunMfg starts a run and waits for a grid row the given check
 * accepts. It then stops the run and returns only the commands that run sent, which lets a test
 * assert which settings were sent again. Verdict reads the VERDICT column by prefix.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DrariLix.Tests
{
    public class TesterTests
    {
        internal static void Connect(FormHost host)
        {
            host.Click("BT_CONNECT");
            // Connecting is complete when the button reads DISCONNECT.
            FormHost.WaitFor(() => host.Text("BT_CONNECT") == "DISCONNECT");
        }

        internal static string StatusBar(FormHost host)
        {
            // STAT_BAR is found by Name, which InitializeComponent sets from each field name,
            // ToolStripItems included.
            return host.Do(() => host.Get<StatusStrip>("statusStrip1").Items["STAT_BAR"].Text);
        }

        [Fact]
        public void Connect_names_the_model_and_pushes_the_network_then_disconnect_gives_connect_back()
        {
            using (new StubHost())
            using (FormHost host = new FormHost())
            {
                Connect(host);
                // Without --model the stub reports a 5020B.
                Assert.Contains("DORRIBEX5020B", host.Text("LB_EQUIP_MODEL"));
                Assert.Equal("COM=,LAN=127.0.0.1", StatusBar(host));
                // The IP box is locked while connected and unlocked again after disconnecting.
                Assert.False(host.Do(() => host.Get<TextBox>("TB_SERVER_IP").Enabled));
                // Connecting must push the MFG network setting. PUBLIC is the first, default item
                // of CB_MFG_NETWORK.
                Assert.Contains("CONF:NST:MFG:NETWORK PUBLIC\nOK", host.Text("RTB_DORRIBEX_LOG"));

                host.Click("BT_CONNECT");
                FormHost.WaitFor(() => host.Text("BT_CONNECT") == "CONNECT");
                Assert.True(host.Do(() => host.Get<TextBox>("TB_SERVER_IP").Enabled));
                Assert.Equal("COM=,LAN=", StatusBar(host));
            }
        }

        [Fact]
        public void Bad_ip_silent_ip_other_device_and_the_run_guards_start_nothing()
        {
            // The form is given 1..2 as its IP, which is malformed, and no stub is running yet.
            using (FormHost host = new FormHost("1..2"))
            {
                host.Click("BT_CONNECT");
                // Only the outcome is checked here, not the message text.
                host.CloseMessageBox();
                Assert.Equal("CONNECT", host.Text("BT_CONNECT"));
                Assert.True(host.Do(() => host.Get<TextBox>("TB_SERVER_IP").Enabled));

                // With nothing connected, RUN on the MFG tab must warn about the tester first.
                host.Click("BT_RUN_MP_TEST");
                Assert.Equal("FenveVia equipment should be connected through network first", host.CloseMessageBox());
                host.Do(() => host.Get<TabControl>("TAB_MAIN").SelectedIndex = 1);
                // On the NST tab the DUT port message comes first, although the tester is not
                // connected either.
                host.Click("BT_RUN_MP_TEST");
                Assert.Equal("CONNECT DUT's COM PORT", host.CloseMessageBox());
                Assert.Equal("RUN", host.Text("BT_RUN_MP_TEST"));

                host.Do(() => host.Get<TextBox>("TB_SERVER_IP").Text = "127.0.0.1");
                host.Click("BT_CONNECT");
                // A valid IP with no stub listening gives the same message as a stub that reports
                // model 3000.
                Assert.Equal("No DORRIBEX5020x", host.CloseMessageBox());
                using (new StubHost("--model 3000"))
                {
                    host.Click("BT_CONNECT");
                    Assert.Equal("No DORRIBEX5020x", host.CloseMessageBox());
                    Assert.Equal("CONNECT", host.Text("BT_CONNECT"));
                    // A refused model leaves the status bar without a LAN address.
                    Assert.Equal("COM=,LAN=", StatusBar(host));
                }
            }
        }

        /// <summary>Runs the MFG test until the grid holds a row the check accepts, then stops it; gives what was logged.</summary>
        private static string RunMfg(FormHost host, System.Func<DataGridViewRow, bool> until)
        {
            DataGridView grid = host.Get<DataGridView>("DGRID_MFG");
            // Clearing the log and the rows first means the returned log and the check see only
            // this run.
            host.Do(() => host.Get<RichTextBox>("RTB_DORRIBEX_LOG").Clear());
            host.Do(() => grid.Rows.Clear());
            host.Click("BT_RUN_MP_TEST");
            FormHost.WaitFor(() => host.Do(() => grid.Rows.Cast<DataGridViewRow>().Any(until)));
            // The second click on the same button stops the run.
            host.Click("BT_RUN_MP_TEST");
            // The stop is complete when the tester answers EXEC:NST:MFG:STOP with OK.
            FormHost.WaitFor(() => host.Text("RTB_DORRIBEX_LOG").Contains("EXEC:NST:MFG:STOP\nOK"));
            Assert.Equal("RUN", host.Text("BT_RUN_MP_TEST"));
            return host.Text("RTB_DORRIBEX_LOG");
        }

        private static bool Verdict(DataGridViewRow row, string verdict)
        {
            // Cells[5] is VERDICT, the sixth column added. StartsWith lets the cell hold more text
            // after the verdict word.
            return ((string)row.Cells[5].Value).StartsWith(verdict);
        }

        [Fact]
        public void Mfg_run_adds_a_coloured_row_per_verdict_until_stop()
        {
            using (new StubHost())
            using (FormHost host = new FormHost())
            {
                Connect(host);
                // Waiting for index 1 means two rows, so at least two results have been added.
                string sent = RunMfg(host, row => row.Index == 1);
                Assert.Contains("CONF:TESTER_MODE NST_MFG", sent);
                Assert.Contains("EXEC:NST:MFG:RUN", sent);
                DataGridViewRow first = host.Do(() => host.Get<DataGridView>("DGRID_MFG").Rows[0]);
                host.Do(() =>
                {
                    Assert.Equal(0, first.Cells[0].Value);
                    Assert.EndsWith("ms", (string)first.Cells[1].Value);
                    Assert.StartsWith("LRD", (string)first.Cells[2].Value);
                    // The power of 15.5 lies between the default limits of 5 and 20 dBm, and a PER
                    // of 0.00 is under the 0.1 criterion, which matches PASS.
                    Assert.StartsWith("15.5", (string)first.Cells[3].Value);
                    Assert.StartsWith("0.00", (string)first.Cells[4].Value);
                    Assert.True(Verdict(first, "PASS"));
                    Assert.Equal(Color.Blue, first.Cells[5].Style.ForeColor);
                    Assert.Equal(Color.White, first.Cells[5].Style.BackColor);
                    Assert.Equal(Color.Blue, first.Cells[3].Style.ForeColor);
                });
                // White means no changed settings are waiting to be sent. A change turns the
                // button PaleGreen, as the next test shows.
                Assert.Equal(Color.White, host.Do(() => host.Get<Button>("BT_RUN_MP_TEST").BackColor));
            }
        }

        [Fact]
        public void Only_changed_settings_are_resent_and_they_change_the_next_verdicts()
        {
            using (new StubHost())
            using (FormHost host = new FormHost())
            {
                Connect(host);
                // The first run sends every setting, including a packet count of 20, the
                // NUM_MFG_TX_PKTS default.
                Assert.Contains("CONF:NST:MFG:REPEAT_NUM 20", RunMfg(host, row => true));

                host.Do(() => host.Get<NumericUpDown>("NUM_PATH_LOSS").Value = 10);
                // A changed setting turns the run button PaleGreen until the next run sends it.
                Assert.Equal(Color.PaleGreen, host.Do(() => host.Get<Button>("BT_RUN_MP_TEST").BackColor));
                string sent = RunMfg(host, row => Verdict(row, "FAIL"));
                Assert.Contains("CONF:RF:PATH_LOSS 10.0", sent);
                // Only the path loss changed, so the packet count and tester mode are not sent
                // again.
                Assert.DoesNotContain("REPEAT_NUM", sent);
                Assert.DoesNotContain("TESTER_MODE", sent);
                DataGridViewRow fail = host.Do(() => host.Get<DataGridView>("DGRID_MFG").Rows.Cast<DataGridViewRow>().First(r => Verdict(r, "FAIL")));
                // A FAIL colours the verdict background red and the power text red.
                Assert.Equal(Color.Red, host.Do(() => fail.Cells[5].Style.BackColor));
                Assert.Equal(Color.Red, host.Do(() => fail.Cells[3].Style.ForeColor));

                host.Do(() => host.Get<NumericUpDown>("NUM_MFG_FREQ").Value = 915);
                // With the frequency moved to 915 MHz, the run is kept going until a TIME OUT row
                // appears.
                RunMfg(host, row => Verdict(row, "TIME OUT"));
                DataGridViewRow timeOut = host.Do(() => host.Get<DataGridView>("DGRID_MFG").Rows[0]);
                // Row 0 is this run's first row, because RunMfg cleared the grid. A timed-out row
                // shows --- for power.
                Assert.Equal("---", host.Do(() => timeOut.Cells[3].Value));
                Assert.Equal(Color.Red, host.Do(() => timeOut.Cells[5].Style.ForeColor));

                // Going to NST and back makes the next MFG run send the full set of settings
                // again, packet count included.
                host.Do(() => host.Get<TabControl>("TAB_MAIN").SelectedIndex = 1);
                host.Do(() => host.Get<TabControl>("TAB_MAIN").SelectedIndex = 0);
                Assert.Contains("CONF:NST:MFG:REPEAT_NUM 20", RunMfg(host, row => true));
            }
        }
    }
}
