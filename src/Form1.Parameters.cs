/*
 * Handles the parameter side of the test window. Each settings handler records which value changed
 * in its own flag and turns the run button green. Tab switches stop any running test, move the
 * shared run button, flow panel and path-loss panel into the active tab, and set the flag for a
 * full parameter send. The TX and RX frequency handlers keep both frequencies on the same side of
 * 500 and re-pick the receive gain when TX crosses that line. set_st_l702z turns the selected NST
 * sub-tab's LoRa settings into an AT+TCONF command sent through query_uart_cmd.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace DrariLix
{
    public partial class Form1 : Form
    {
        private void set_st_l702z()
        {
            // str stays empty when the MFG tab is active or neither NST sub-tab is selected, so
            // the command then goes out as a bare AT+TCONF= with nothing after the equals sign.
            string str = "";
            if (TAB_MAIN.SelectedTab != TAB_MFG)
            {
                if (TAB_NST_SUB.SelectedTab == TAB_LORA_TX_TEST)
                {
                    // Fields are joined with colons in a fixed order: frequency in Hz, a constant
                    // 10, bandwidth text, spreading factor, coding rate, then two trailing zeros.
                    // The box holds MHz, so 915.5 becomes 915500000, and F0 writes it with no
                    // decimal places.
                    str = str + (NUM_NST_TX_FREQ.Value * 1000000M).ToString("F0") + ":";
                    str += "10:";
                    str = str + CB_NST_TX_BW.Text + ":";
                    // Strips the SF prefix so only the number is sent (SF9 becomes 9), and the
                    // coding rate's underscore becomes a slash (4_5 becomes 4/5). A TX line then
                    // reads 915500000:10:<bandwidth text>:9:4/5:0:0.
                    str = str + CB_NST_TX_SF.Text.Replace("SF", "") + ":";
                    str = str + CB_NST_TX_CR.Text.Replace("_", "/") + ":0:0";
                }
                else if (TAB_NST_SUB.SelectedTab == TAB_LORA_RX_TEST)
                {
                    // Same layout as the TX branch, read from the RX controls.
                    str = str + (NUM_NST_RX_FREQ.Value * 1000000M).ToString("F0") + ":";
                    str += "10:";
                    str = str + CB_NST_RX_BW.Text + ":";
                    str = str + CB_NST_RX_SF.Text.Replace("SF", "") + ":";
                    str = str + CB_NST_RX_CR.Text.Replace("_", "/") + ":0:0";
                }
            }
            query_uart_cmd("AT+TCONF=" + str);
        }

        private void RTB_DORRIBEX_LOG_DoubleClick(object sender, EventArgs e)
        {
            // Double-clicking a log box wipes its contents; no flag or other state is reset.
            RTB_DORRIBEX_LOG.Clear();
        }

        private void RTB_DUT_LOG_DoubleClick(object sender, EventArgs e)
        {
            RTB_DUT_LOG.Clear();
        }

        private void TAB_NST_SUB_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Flags the TX/RX sub-tab switch, then rebuilds the layout, which also stops a running
            // test.
            gNstTrx_changed_flag = true;
            arrange_component();
        }

        private void TAB_MAIN_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A main-tab switch flags the mode change and asks for every parameter to be sent to
            // the tester again, not only the changed ones, before the layout is rebuilt and the
            // run button marked.
            gMfgNst_changed_flag = true;
            gSetAllParams2Tetser = true;
            arrange_component();
            set_test_params_chagned();
        }

        /// <summary>
        /// Turns the run button green so the pending change is visible. Only the changed settings
        /// are re-sent; a full resend is asked for by a tab change or a new connection.
        /// </summary>
        private void set_test_params_chagned()
        {
            BT_RUN_MP_TEST.BackColor = Color.PaleGreen;
        }

        private void arrange_component()
        {
            // Raising the stop flag and resetting the button text come first, so any tab switch
            // ends a running test even when no branch below matches.
            mp_testing_stop_flag = true;
            BT_RUN_MP_TEST.Text = "RUN";
            if (TAB_MAIN.SelectedTab == TAB_MFG)
            {
                // The run button, flow panel and path-loss panel are single controls shared by all
                // tabs. Adding a control to another container's Controls removes it from its
                // previous parent in WinForms, so these controls move to the active tab.
                TAB_MFG.Controls.Add(BT_RUN_MP_TEST);
                TAB_MFG.Controls.Add(PN_FLOW);
                GRB_NST_MFG_DORRIBEX_PARAM.Controls.Add(PN_PATHLOSS);
                PN_FLOW.BackgroundImage = TalvoZo.Properties.Resources.mfg2;
                RTB_RESULT.Visible = false;
                PN_MFG_WINDOW.Visible = true;
                // In MFG mode the result box and RX-gain panel are hidden and the MFG parameter
                // group is disabled.
                GRB_MFG_PARAMS.Enabled = false;
                PN_TX_TEST_RX_GAIN.Visible = false;
            }
            else if (TAB_NST_SUB.SelectedTab == TAB_LORA_TX_TEST)
            {
                TAB_LORA_TX_TEST.Controls.Add(BT_RUN_MP_TEST);
                TAB_LORA_TX_TEST.Controls.Add(PN_FLOW);
                GRB_NST_TX_DORRIBEX_PARAM.Controls.Add(PN_PATHLOSS);
                PN_FLOW.BackgroundImage = TalvoZo.Properties.Resources.nst_tx_ex;
                RTB_RESULT.Visible = true;
                PN_MFG_WINDOW.Visible = false;
                GRB_NSTTX_PARAMS.Enabled = true;
                // Only the TX tab refines panel visibility by modulation and shows the RX-gain
                // selector.
                set_nsttx_lora_param_visible();
                PN_TX_TEST_RX_GAIN.Visible = true;
            }
            else if (TAB_NST_SUB.SelectedTab == TAB_LORA_RX_TEST)
            {
                TAB_LORA_RX_TEST.Controls.Add(BT_RUN_MP_TEST);
                TAB_LORA_RX_TEST.Controls.Add(PN_FLOW);
                GRB_NST_RX_DORRIBEX_PARAM.Controls.Add(PN_PATHLOSS);
                PN_FLOW.BackgroundImage = TalvoZo.Properties.Resources.nst_rx_ex;
                RTB_RESULT.Visible = true;
                PN_MFG_WINDOW.Visible = false;
                GRB_NSTRX_PARAMS.Enabled = true;
                PN_TX_TEST_RX_GAIN.Visible = false;
            }
        }

        private void set_nsttx_lora_param_visible()
        {
            // Both tabs are checked here because the modulation handler calls this whatever tab is
            // showing.
            if (TAB_MAIN.SelectedTab == TAB_NST && TAB_NST_SUB.SelectedTab == TAB_LORA_TX_TEST)
            {
                // LORA is tested before CW. A modulation text containing neither leaves all three
                // panels as they were.
                if (CB_NST_TX_MOD.Text.Contains("LORA"))
                {
                    PN_NST_TX_DUT_LORA_PKTS.Visible = true;
                    PN_NST_TX_CW.Visible = false;
                    PN_LORA_PARAMS.Visible = true;
                }
                else if (CB_NST_TX_MOD.Text.Contains("CW"))
                {
                    PN_NST_TX_DUT_LORA_PKTS.Visible = false;
                    PN_NST_TX_CW.Visible = true;
                    PN_LORA_PARAMS.Visible = false;
                }
            }
            else
            {
                // Outside the NST TX tab this only shows the LoRa parameter panel.
                PN_LORA_PARAMS.Visible = true;
            }
        }

        /// <summary>
        /// Each handler below sets its own changed flag, then marks the change on the run button.
        /// </summary>
        private void NUM_DUT_POW_ValueChanged(object sender, EventArgs e)
        {
            gNumDutPow_changed_flag = true;
            set_test_params_chagned();
        }

        private void NUM_TESTER_TX_POW_ValueChanged(object sender, EventArgs e)
        {
            gNstRx_NumTxPow_changed_flag = true;
            set_test_params_chagned();
        }

        private void NUM_TX_PKTS_ValueChanged(object sender, EventArgs e)
        {
            gNumTxPkt_changed_flag = true;
            set_test_params_chagned();
        }

        private void NUM_TX_INTV_ValueChanged(object sender, EventArgs e)
        {
            gNumTxIntv_changed_flag = true;
            set_test_params_chagned();
        }

        private void NUM_TX_PREAMBLE_SIZE_ValueChanged(object sender, EventArgs e)
        {
            gNumPreambSize_changed_flag = true;
            set_test_params_chagned();
        }

        private void NUM_TESTER_PAYLOAD_SIZE_ValueChanged_1(object sender, EventArgs e)
        {
            gNumPayloadSize_changed_flag = true;
            set_test_params_chagned();
        }

        private void RTB_TESTER_TX_PL_TextChanged(object sender, EventArgs e)
        {
            // Any edit to the payload text, even one keystroke, raises the flag.
            gNumPLText_changed_flag = true;
            set_test_params_chagned();
        }


        private void NUM_MFG_TX_POW_ValueChanged(object sender, EventArgs e)
        {
            gMFG_NumTxPow_changed_flag = true;
            set_test_params_chagned();
        }

        private void NUM_MFG_TX_PKTS_ValueChanged(object sender, EventArgs e)
        {
            gMFG_NumPkts_changed_flag = true;
            set_test_params_chagned();
        }

        private void NUM_MFG_TX_INTV_ValueChanged(object sender, EventArgs e)
        {
            gMFG_NumIntv_changed_flag = true;
            set_test_params_chagned();
        }

        private void NUM_MFG_POW_DCRI_ValueChanged(object sender, EventArgs e)
        {
            gMFG_NumPowDcri_changed_flag = true;
            set_test_params_chagned();
        }

        private void NUM_MFG_POW_UCRI_ValueChanged(object sender, EventArgs e)
        {
            gMFG_NumPowUcri_changed_flag = true;
            set_test_params_chagned();
        }

        private void NUM_MFG_PER_CRI_ValueChanged(object sender, EventArgs e)
        {
            gMFG_NumPerCri_changed_flag = true;
            set_test_params_chagned();
        }

        private void NUM_CW_MEAS_INTV_ValueChanged(object sender, EventArgs e)
        {
            gNumCwMeasIntv_changed_flag = true;
            set_test_params_chagned();
        }

        private void NUM_CW_FCNT_AVG_ValueChanged(object sender, EventArgs e)
        {
            gNumCwFcntAvg_changed_flag = true;
            set_test_params_chagned();
        }

        private void NUM_DUT_TX_PKTS_ValueChanged(object sender, EventArgs e)
        {
            gNumTxDutPkt_changed_flag = true;
            set_test_params_chagned();
        }

        private void CB_MFG_MOD_SelectedIndexChanged(object sender, EventArgs e)
        {
            gMFG_CbMod_changed_flag = true;
            set_test_params_chagned();
        }

        private void NUM_MFG_FREQ_ValueChanged(object sender, EventArgs e)
        {
            gMFG_Numfreq_changed_flag = true;
            set_test_params_chagned();
        }

        private void NUM_PATH_LOSS_ValueChanged(object sender, EventArgs e)
        {
            gNumPloss_changed_flag = true;
            set_test_params_chagned();
        }

        private void CB_MFG_POL_SelectedIndexChanged(object sender, EventArgs e)
        {
            gMFG_CbPol_changed_flag = true;
            set_test_params_chagned();
        }
        private void CB_MFG_CR_SelectedIndexChanged(object sender, EventArgs e)
        {
            gMFG_CbCr_changed_flag = true;
            set_test_params_chagned();
        }

        private void CB_MFG_NETWORK_SelectedIndexChanged(object sender, EventArgs e)
        {
            gMFG_CbNet_changed_flag = true;
            set_test_params_chagned();
        }

        private void CB_MFG_SF_SelectedIndexChanged(object sender, EventArgs e)
        {
            gMFG_CbSf_changed_flag = true;
            set_test_params_chagned();
        }

        private void CB_MFG_BW_SelectedIndexChanged(object sender, EventArgs e)
        {
            gMFG_CbBw_changed_flag = true;
            set_test_params_chagned();
        }

        private void CB_NST_TX_MOD_SelectedIndexChanged(object sender, EventArgs e)
        {
            gNstTx_CbMod_changed_flag = true;
            // Panel visibility is updated before the change is marked, so the LoRa or CW fields
            // shown match the new modulation.
            set_nsttx_lora_param_visible();
            set_test_params_chagned();
        }

        private void NUM_NST_TX_FREQ_ValueChanged(object sender, EventArgs e)
        {
            gNstTx_Numfreq_changed_flag = true;
            nNstTx_Freq_jumped_flag = false;
            // Keeps TX and RX on the same side of 500 (MHz, since set_st_l702z scales by a
            // million). If TX drops below 500 while RX is above, or TX reaches 500 or more while
            // RX is below, RX is set equal to TX. An RX of exactly 500 is left alone when TX goes
            // below. Assigning RX fires its handler, which then finds both on the same side and
            // does not write TX back. The TX value must fit the RX control's range, or the setter
            // throws.
            if (NUM_NST_TX_FREQ.Value < 500M)
            {
                if (NUM_NST_RX_FREQ.Value > 500M)
                {
                    NUM_NST_RX_FREQ.Value = NUM_NST_TX_FREQ.Value;
                }
            }
            else if (NUM_NST_RX_FREQ.Value < 500M)
            {
                NUM_NST_RX_FREQ.Value = NUM_NST_TX_FREQ.Value;
            }
            // A jump is a crossing of 500 between the previous value and the new one: 868 to 433
            // is a jump, but 433 to 470 is not. gNstTX_Freq_val must still hold the old value
            // here, which is why it is updated only after this test.
            if ((gNstTX_Freq_val < 500m && NUM_NST_TX_FREQ.Value >= 500m) ||
                (gNstTX_Freq_val >= 500m && NUM_NST_TX_FREQ.Value < 500m))
            {
                nNstTx_Freq_jumped_flag = true;
            }
            else
            {
                nNstTx_Freq_jumped_flag = false;
            }

            gNstTX_Freq_val = NUM_NST_TX_FREQ.Value;
            if (nNstTx_Freq_jumped_flag)
            {
                // Only a crossing re-picks the gain, so a gain chosen by hand survives frequency
                // edits on the same side.
                change_rx_gain();
            }
            set_test_params_chagned();
        }

        private void change_rx_gain()
        {
            // Also syncs the stored previous frequency, so the next jump test compares against
            // this value.
            gNstTX_Freq_val = NUM_NST_TX_FREQ.Value;
            if (NUM_NST_TX_FREQ.Value < 500M)
            {
                // Below 500 selects HIGH, otherwise LOW, so 433 gives HIGH and 915 gives LOW. If
                // the item is missing, IndexOf returns -1 and the selection is cleared. An actual
                // change fires the gain handler, which sets its own changed flag.
                CB_NST_TX_RX_GAIN.SelectedIndex = CB_NST_TX_RX_GAIN.Items.IndexOf("HIGH");
            }
            else
            {
                CB_NST_TX_RX_GAIN.SelectedIndex = CB_NST_TX_RX_GAIN.Items.IndexOf("LOW");
            }
        }

        private void CB_NST_TX_POL_SelectedIndexChanged(object sender, EventArgs e)
        {
            gNstTx_CbPol_changed_flag = true;
            set_test_params_chagned();
        }

        private void CB_NST_TX_CR_SelectedIndexChanged(object sender, EventArgs e)
        {
            gNstTx_CbCr_changed_flag = true;
            set_test_params_chagned();
        }

        private void CB_NST_TX_NET_SelectedIndexChanged(object sender, EventArgs e)
        {
            gNstTx_CbNet_changed_flag = true;
            set_test_params_chagned();
        }

        private void CB_NST_TX_SF_SelectedIndexChanged(object sender, EventArgs e)
        {
            gNstTx_CbSf_changed_flag = true;
            set_test_params_chagned();
        }

        private void CB_NST_TX_BW_SelectedIndexChanged(object sender, EventArgs e)
        {
            gNstTx_CbBw_changed_flag = true;
            set_test_params_chagned();
        }

        private void CB_NST_RX_MOD_SelectedIndexChanged(object sender, EventArgs e)
        {
            gNstRx_CbMod_changed_flag = true;
            set_test_params_chagned();
        }

        private void NUM_NST_RX_FREQ_ValueChanged(object sender, EventArgs e)
        {
            gNstRx_Numfreq_changed_flag = true;
            // Mirrors the TX rule: RX moving across 500 pulls TX along. That TX assignment runs
            // the TX handler, which may switch the receive gain. A TX of exactly 500 is not copied
            // when RX drops below.
            if (NUM_NST_RX_FREQ.Value < 500M)
            {
                if (NUM_NST_TX_FREQ.Value > 500M)
                {
                    NUM_NST_TX_FREQ.Value = NUM_NST_RX_FREQ.Value;
                }
            }
            else if (NUM_NST_TX_FREQ.Value < 500M)
            {
                NUM_NST_TX_FREQ.Value = NUM_NST_RX_FREQ.Value;
            }
            set_test_params_chagned();
        }

        private void CB_NST_RX_POL_SelectedIndexChanged(object sender, EventArgs e)
        {
            gNstRx_CbPol_changed_flag = true;
            set_test_params_chagned();
        }

        private void CB_NST_RX_CR_SelectedIndexChanged(object sender, EventArgs e)
        {
            gNstRx_CbCr_changed_flag = true;
            set_test_params_chagned();
        }

        private void CB_NST_RX_NET_SelectedIndexChanged(object sender, EventArgs e)
        {
            gNstRx_CbNet_changed_flag = true;
            set_test_params_chagned();
        }

        private void CB_NST_RX_SF_SelectedIndexChanged(object sender, EventArgs e)
        {
            gNstRx_CbSf_changed_flag = true;
            set_test_params_chagned();
        }

        private void CB_NST_RX_BW_SelectedIndexChanged(object sender, EventArgs e)
        {
            gNstRx_CbBw_changed_flag = true;
            set_test_params_chagned();
        }

        private void CB_NST_TX_RX_GAIN_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Raised both by a manual choice and by change_rx_gain when the TX frequency crosses
            // 500.
            gNstTx_CbGain_changed_flag = true;
            set_test_params_chagned();
        }

        protected override void Dispose(bool disposing)
        {
            // Designer pattern: the components container is released only when disposing is true,
            // and the base form then disposes the rest.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
