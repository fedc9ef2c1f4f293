/*
 * Holds the state shared across the form's partial class: a delegate type for setting a control's
 * colour and text, integer codes for the MFG test states, the grid columns that are coloured by
 * result, and boolean flags for the MFG and NST parameters and the test run. All of these members
 * are static, so every Form1 instance reads and writes the same values. Most of the flags start
 * out true.
 */
using System;
using System.Drawing;
using System.Net.Sockets;
using System.Windows.Forms;
using System.IO.Ports;

namespace DrariLix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// A delegate of this shape can be passed to Control.Invoke or BeginInvoke along with a
        /// control, a colour and a string. The matching method then runs on the thread that owns
        /// the control.
        /// </summary>
        delegate void SetTextDelegate(Control ctrl, Color c, string s);

        #region Global objects and variables
        /// <summary>
        /// The state codes take the distinct values 0 to 7. Because they are static fields rather
        /// than constants, they cannot serve as switch case labels.
        /// </summary>
        private static int MFG_STOP	= 0;
        private static int MFG_IDLE	= 1;
        private static int MFG_BUSY	= 2;
        private static int MFG_WAIT_R = 3;
        private static int MFG_PASS	= 4;
        private static int MFG_FAIL	= 5;
        private static int MFG_TO	= 6;
        private static int MFG_DUMMY = 7;

        /// <summary>
        /// Not states: the MFG grid's power, PER and verdict columns, which are coloured by result.
        /// </summary>
        private static int MFG_POW_POS = 3;
        /// <summary>
        /// Column positions share values with the state codes. For example, 4 is both MFG_PASS and
        /// MFG_PER_POS, so a column index and a state code must not be compared with each other.
        /// </summary>
        private static int MFG_PER_POS = 4;
        private static int MFG_VRD_POS = 5;
        //-------------------------------------------
        private static Boolean gNumPloss_changed_flag = true;
        private static Boolean gMFG_CbMod_changed_flag = true;
        private static Boolean gMFG_Numfreq_changed_flag = true;
        private static Boolean gMFG_CbPol_changed_flag = true;
        private static Boolean gMFG_CbCr_changed_flag = true;
        private static Boolean gMFG_CbNet_changed_flag = true;
        private static Boolean gMFG_CbSf_changed_flag = true;
        private static Boolean gMFG_CbBw_changed_flag = true;
        private static Boolean gMFG_NumTxPow_changed_flag = true;
        private static Boolean gMFG_NumPkts_changed_flag = true;
        private static Boolean gMFG_NumIntv_changed_flag = true;
        private static Boolean gMFG_NumPowDcri_changed_flag = true;
        private static Boolean gMFG_NumPowUcri_changed_flag = true;
        private static Boolean gMFG_NumPerCri_changed_flag = true;
        //-------------------------------------------
        private static Boolean nNstTx_Freq_jumped_flag = false;
        /// <summary>
        /// The NST TX and RX changed flags also start true, as do the DUT, CW and payload flags
        /// below them.
        /// </summary>
        private static Boolean gNstTx_CbMod_changed_flag = true;
        private static Boolean gNstTx_Numfreq_changed_flag = true;
        private static Boolean gNstTx_CbPol_changed_flag = true;
        private static Boolean gNstTx_CbCr_changed_flag = true;
        private static Boolean gNstTx_CbNet_changed_flag = true;
        private static Boolean gNstTx_CbSf_changed_flag = true;
        private static Boolean gNstTx_CbBw_changed_flag = true;
        private static Boolean gNstTx_CbGain_changed_flag = true;
        private static Boolean gNstRx_CbMod_changed_flag = true;
        private static Boolean gNstRx_Numfreq_changed_flag = true;
        private static Boolean gNstRx_CbPol_changed_flag = true;
        private static Boolean gNstRx_CbCr_changed_flag = true;
        private static Boolean gNstRx_CbNet_changed_flag = true;
        private static Boolean gNstRx_CbSf_changed_flag = true;
        private static Boolean gNstRx_CbBw_changed_flag = true;
        private static Boolean gNumDutPow_changed_flag = true;
        private static Boolean gNumTxDutPkt_changed_flag = true;
        private static Boolean gNumTxMod_changed_flag = true;
        private static Boolean gNumCwMeasIntv_changed_flag = true;
        private static Boolean gNumCwFcntAvg_changed_flag = true;
        private static Boolean gTesterMode_changed_flag = true;
        private static Boolean gNumTxPkt_changed_flag = true;
        private static Boolean gNumTxIntv_changed_flag = true;
        private static Boolean gNumPreambSize_changed_flag = true;
        private static Boolean gNumPayloadSize_changed_flag = true;
        private static Boolean gNumPLText_changed_flag = true;
        private static Boolean gNstRx_NumTxPow_changed_flag = true;
        //-------------------------------------------
        private static Boolean mp_testing_stop_flag = false;
        private static Boolean gMFG_params_configured = false;
        private static Boolean gNST_params_configured = false;
        /// <summary>
        /// These three flags start true.
        /// </summary>
        private static Boolean gSetAllParams2Tetser = true;
        private static Boolean gNstTrx_changed_flag = true;
        private static Boolean gMfgNst_changed_flag = true;

        #endregion
    }
}
