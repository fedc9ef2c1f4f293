/*
 * Tests the window on its own, mostly without a stub. It covers the IP kept in the ini file, the
 * ini helper and the linked NST frequencies. It also covers which panels each tab shows and where
 * the shared controls move, the key filters and payload trimming, and log clearing and resizing.
 * Controls are found by the names InitializeComponent gives them from their field names.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace DrariLix.Tests
{
    public class WindowTests
    {
        [Fact]
        public void Start_reads_the_ip_from_the_ini_and_closing_writes_the_edited_ip_back()
        {
            using (FormHost host = new FormHost("127.0.0.9"))
            {
                Assert.Contains("(Ver1.010)", host.Do(() => host.Form.Text));
                // The IP box must show the IP given to the host, read back at start.
                Assert.Equal("127.0.0.9", host.Text("TB_SERVER_IP"));
                Assert.Equal("RUN", host.Text("BT_RUN_MP_TEST"));
                // OPEN PORT starts disabled, as InitializeComponent leaves it.
                Assert.False(host.Get<Button>("BT_CON_SERIAL").Enabled);
                host.Do(() => host.Get<TextBox>("TB_SERVER_IP").Text = "127.0.0.1");
            }
            // This is checked after the using block, because closing the form writes the edited IP
            // to dorribex_cmder.ini in the working folder.
            Assert.Contains("IPADDR=127.0.0.1", File.ReadAllText("dorribex_cmder.ini"));
        }

        [Fact]
        public void Ini_reads_a_missing_key_as_empty_and_writes_each_key_in_its_own_section()
        {
            // Deleting the file first makes the first read start with no file.
            File.Delete("test.ini");
            ini file = new ini();
            file.INIFile("test.ini");
            // A missing key reads as an empty string.
            Assert.Equal("", file.IniReadValue("DORRIBEX", "IPADDR"));
            file.IniWriteValue("DORRIBEX", "IPADDR", "127.0.0.9");
            // A second section with the same key shows that the writes below change only
            // [DORRIBEX].
            File.AppendAllText("test.ini", "[OTHER]\nIPADDR=9\n");
            file.IniWriteValue("DORRIBEX", "IPADDR", "127.0.0.1");
            // A new key goes into its own section, after IPADDR and before [OTHER], as the final
            // line list shows.
            file.IniWriteValue("DORRIBEX", "MODEL", "B");
            Assert.Equal("127.0.0.1", file.IniReadValue("DORRIBEX", "IPADDR"));
            Assert.Equal(new[] { "[DORRIBEX]", "IPADDR=127.0.0.1", "MODEL=B", "[OTHER]", "IPADDR=9" }, File.ReadAllLines("test.ini"));
        }

        [Fact]
        public void Tx_and_rx_frequencies_stay_in_one_band_and_a_band_jump_switches_the_rx_gain()
        {
            using (FormHost host = new FormHost())
            {
                NumericUpDown tx = host.Get<NumericUpDown>("NUM_NST_TX_FREQ");
                NumericUpDown rx = host.Get<NumericUpDown>("NUM_NST_RX_FREQ");
                ComboBox gain = host.Get<ComboBox>("CB_NST_TX_RX_GAIN");
                // At the default 868.1 MHz the RX gain reads LOW.
                Assert.Equal("LOW", host.Do(() => gain.Text));

                // Moving TX to 433.5 MHz crosses into another band, so RX follows and the gain
                // switches to HIGH.
                host.Do(() => tx.Value = 433.5M);
                Assert.Equal(433.5M, host.Do(() => rx.Value));
                Assert.Equal("HIGH", host.Do(() => gain.Text));

                host.Do(() => tx.Value = 470M);
                // The form treats 470 MHz as the same band as 433.5, so RX stays where it was.
                Assert.Equal(433.5M, host.Do(() => rx.Value));

                // Moving RX to 915 MHz takes TX along and sets the gain back to LOW.
                host.Do(() => rx.Value = 915M);
                Assert.Equal(915M, host.Do(() => tx.Value));
                Assert.Equal("LOW", host.Do(() => gain.Text));
            }
        }

        [Fact]
        public void Tab_changes_move_the_shared_parts_and_show_the_lora_or_cw_panels()
        {
            using (FormHost host = new FormHost())
            {
                Button run = host.Get<Button>("BT_RUN_MP_TEST");
                Control pathLoss = host.Get<Control>("PN_PATHLOSS");
                // Selecting NST moves the run button, the flow picture and the path-loss panel
                // into the TX sub-tab.
                host.Do(() => host.Get<TabControl>("TAB_MAIN").SelectedIndex = 1);
                Assert.Equal("TAB_LORA_TX_TEST", host.Do(() => run.Parent.Name));
                Assert.Equal("TAB_LORA_TX_TEST", host.Do(() => host.Get<Control>("PN_FLOW").Parent.Name));
                Assert.Equal("GRB_NST_TX_DORRIBEX_PARAM", host.Do(() => pathLoss.Parent.Name));
                // The run button shows PaleGreen, the colour that TesterTests reads as settings
                // waiting to be sent.
                Assert.Equal(Color.PaleGreen, host.Do(() => run.BackColor));
                // NST shows the result box in place of the MFG grid. Both have the same bounds.
                Assert.True(host.Do(() => host.Get<Control>("RTB_RESULT").Visible));
                Assert.False(host.Do(() => host.Get<Control>("PN_MFG_WINDOW").Visible));

                // CW hides the LoRa parameter and packet panels and shows the CW measure panel in
                // the same spot.
                host.Do(() => host.Get<ComboBox>("CB_NST_TX_MOD").Text = "CW");
                Assert.True(host.Do(() => host.Get<Control>("PN_NST_TX_CW").Visible));
                Assert.False(host.Do(() => host.Get<Control>("PN_NST_TX_DUT_LORA_PKTS").Visible));
                Assert.False(host.Do(() => host.Get<Control>("PN_LORA_PARAMS").Visible));
                host.Do(() => host.Get<ComboBox>("CB_NST_TX_MOD").Text = "LORA");
                Assert.True(host.Do(() => host.Get<Control>("PN_NST_TX_DUT_LORA_PKTS").Visible));
                Assert.True(host.Do(() => host.Get<Control>("PN_LORA_PARAMS").Visible));

                // The RX sub-tab moves the same controls onto its own page and its tester group.
                host.Do(() => host.Get<TabControl>("TAB_NST_SUB").SelectedIndex = 1);
                Assert.Equal("TAB_LORA_RX_TEST", host.Do(() => run.Parent.Name));
                Assert.Equal("GRB_NST_RX_DORRIBEX_PARAM", host.Do(() => pathLoss.Parent.Name));

                // Back on MFG the button returns to TAB_MFG and the result box hides again.
                host.Do(() => host.Get<TabControl>("TAB_MAIN").SelectedIndex = 0);
                Assert.Equal("TAB_MFG", host.Do(() => run.Parent.Name));
                Assert.False(host.Do(() => host.Get<Control>("RTB_RESULT").Visible));
            }
        }

        [Fact]
        public void Payload_size_cuts_the_payload_and_the_key_filters_pass_only_their_characters()
        {
            using (FormHost host = new FormHost())
            {
                RichTextBox payload = host.Get<RichTextBox>("RTB_NSTRX_TESTER_TX_PL");
                // Four bytes allow eight hex characters, so the default 16-character payload is
                // cut to 01234567 and MaxLength drops from 16 to 8.
                host.Do(() => host.Get<NumericUpDown>("NUM_NSTRX_TESTER_PAYLOAD_SIZE").Value = 4);
                Assert.Equal("01234567", host.Do(() => payload.Text));
                Assert.Equal(8, host.Do(() => payload.MaxLength));
                // A full box refuses another character even when it is hex.
                Assert.True(Blocked(host, "RTB_NSTRX_TESTER_TX_PL", 'A'));

                host.Do(() => payload.Text = "0123");
                // With room left, hex digits pass in either case and G does not.
                Assert.False(Blocked(host, "RTB_NSTRX_TESTER_TX_PL", 'A'));
                Assert.False(Blocked(host, "RTB_NSTRX_TESTER_TX_PL", 'f'));
                Assert.True(Blocked(host, "RTB_NSTRX_TESTER_TX_PL", 'G'));

                // The IP box takes digits and dots and refuses letters such as x.
                Assert.False(Blocked(host, "TB_SERVER_IP", '7'));
                Assert.False(Blocked(host, "TB_SERVER_IP", '.'));
                Assert.True(Blocked(host, "TB_SERVER_IP", 'x'));
            }
        }

        private static bool Blocked(FormHost host, string name, char key)
        {
            // OnKeyPress is raised by name so the KeyPress handlers run. Handled comes back true
            // when a filter drops the key.
            KeyPressEventArgs e = new KeyPressEventArgs(key);
            host.Raise(name, "OnKeyPress", e);
            return e.Handled;
        }

        [Fact]
        public void Logs_clear_on_double_click_and_resizing_keeps_the_split_container_fitted()
        {
            using (FormHost host = new FormHost())
            {
                foreach (string log in new[] { "RTB_DORRIBEX_LOG", "RTB_DUT_LOG" })
                {
                    host.Do(() => host.Get<RichTextBox>(log).Text = "line");
                    // A double-click on either log must empty it.
                    host.Raise(log, "OnDoubleClick", System.EventArgs.Empty);
                    Assert.Equal("", host.Text(log));
                }
                // Worked case: a 1000 by 700 form leaves the split container 980 by 630, which is
                // 20 narrower and 70 shorter than the form.
                host.Do(() => host.Form.Size = new Size(1000, 700));
                Assert.Equal(new Size(980, 630), host.Do(() => host.Get<Control>("splitContainer5").Size));
            }
        }
    }
}
