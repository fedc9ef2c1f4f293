/*
 * Runs a Windows Forms test bench that talks to a DORRIBEX5020x instrument over UDP and to a
 * device under test over a serial port. CONNECT opens a UDP socket to port 5001. It accepts the
 * instrument only when the *IDN? reply contains "DORRIBEX5020", then sends the network setting and
 * raises the parameter flags. Every instrument exchange goes through query_dorribex_cmd, which
 * sends one line through SendCmd and waits for one datagram in DataReceived. Serial commands go
 * through query_uart_cmd. RUN starts a worker thread that picks a test from the selected tabs; it
 * touches the UI only through Invoke or SetText and ends when the shared stop flag is set or the
 * instrument reports STOP.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO.Ports;

namespace DrariLix
{
    public partial class Form1 : Form
    {

        /// <summary>
        /// Worker thread for auto_mp_test. A new thread is created on each RUN.
        /// </summary>
        Thread mp_test_Thr;

        /// <summary>
        /// Version text appended to the window title in the constructor.
        /// </summary>
        private string gVERSION_STR = "1.010";

        /// <summary>
        /// Set to true only after CONNECT gets an *IDN? reply containing DORRIBEX5020, and set back
        /// to false on disconnect or a failed identification. RUN refuses to start while it is
        /// false, and get_con_stat shows the server IP only while it is true.
        /// </summary>
        bool gSockStat = false;
        /// <summary>
        /// Static copy of NUM_NST_TX_FREQ's value, read once in the constructor.
        /// </summary>
        static decimal gNstTX_Freq_val;

        /// <summary>
        /// SendCmd replaces this array with the encoded bytes of each command, so the 1024-byte
        /// initial array only lasts until the first send.
        /// </summary>
        private byte[] tx_buff = new byte[1024];    //socket handler
        /// <summary>
        /// One buffer shared by every instrument query. DataReceived decodes only the first size
        /// bytes of it.
        /// </summary>
        private byte[] rx_buff = new byte[1600]; 
        /// <summary>
        /// Created anew on each CONNECT and closed on DISCONNECT or when the instrument is not
        /// identified.
        /// </summary>
        private Socket mySock;
        private IPAddress LocalAddress;   //test인터페이스가 사용하는 로컬 IP ADDRESS
        private IPAddress DestAddress;
        private IPEndPoint RemoteIpEndPoint;  //서버와 통신할 주소
        private IPEndPoint LocalIpEndPoint;    //클라이언트 자신의 주소
        /// <summary>
        /// Cached delegate that SetText builds on first use so it can re-invoke itself on the UI
        /// thread.
        /// </summary>
        private SetTextDelegate _textAppender;

        private System.ComponentModel.IContainer components;
        private Label label1;
        private TextBox TB_SERVER_IP;
        private Label label3;
        private RichTextBox RTB_DORRIBEX_LOG;
        private Button BT_CONNECT;
        private Button BT_SCAN_SERIAL;
        private Button BT_CON_SERIAL;
        private ComboBox CB_SERIAL_COMP;
        private SerialPort serialPort1;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel STAT_BAR;
        private Panel panel3;
        private SplitContainer splitContainer1;
        private Panel PN_MAIN_FRAME;
        private SplitContainer splitContainer5;
        private Panel PN_FLOW;
        private TabControl TAB_MAIN;
        private TabPage TAB_LORA_TX_TEST;
        private TabPage TAB_LORA_RX_TEST;
        private Label label5;
        private NumericUpDown NUM_NSTRX_TESTER_POW;
        private NumericUpDown NUM_NSTRX_TESTER_PKTS;
        private Label label4;
        private GroupBox GRB_TX_TEST_DUT_PARAM;
        private Label label11;
        private NumericUpDown NUM_MFG_FREQ;
        private Label label10;
        private Label label9;
        private RichTextBox RTB_NSTRX_TESTER_TX_PL;
        private Label label19;
        private Label label18;
        private Label label16;
        private NumericUpDown NUM_NSTRX_TESTER_PAYLOAD_SIZE;
        private NumericUpDown NUM_NSTRX_TESTER_PREAMBLE_SIZE;
        private NumericUpDown NUM_NSTRX_TESTER_TX_INTV;
        private Label label20;
        private ComboBox CB_MFG_BW;
        private Label label25;
        private ComboBox CB_MFG_SF;
        private ComboBox CB_MFG_MOD;
        private Label label24;
        private Label label21;
        private ComboBox CB_MFG_POL;
        private Label label23;
        private ComboBox CB_MFG_NETWORK;
        private Label label29;
        private ComboBox CB_MFG_CR;
        private Label label28;
        private Label label30;
        private NumericUpDown NUM_PATH_LOSS;
        private RichTextBox RTB_DUT_LOG;
        private Label label32;
        private Label label31;
        private Label label34;
        private NumericUpDown NUM_NSTTX_DUT_TX_PKTS;
        private SplitContainer splitContainer4;
        private Label label35;
        private RichTextBox RTB_RESULT;
        private Label label13;
        private Panel panel2;
        private Panel panel4;
        private Panel PN_MFG_WINDOW;
        private SplitContainer SPT_MFG;
        private Panel PN_MFG_WINDOW_TITLE;
        private Button BT_CLEAR_MFG_RESULT;
        private Button BT_SAVE_MFG_DATA;
        private Label label7;
        private DataGridView DGRID_MFG;
        private Label LB_MFG_STAT;
        private NumericUpDown NUM_MFG_POW_UCRI;
        private NumericUpDown NUM_MFG_POW_DCRI;
        private NumericUpDown NUM_MFG_PER_CRI;
        private Label label22;
        private Label label17;
        private Label label15;
        private GroupBox GRB_MFG_PARAMS;
        private TabPage TAB_MFG;
        private Label label27;
        private Label label36;
        private NumericUpDown NUM_MFG_TX_POW;
        private NumericUpDown NUM_MFG_TX_INTV;
        private NumericUpDown NUM_MFG_TX_PKTS;
        private Label label37;
        private Label label2;
        private Panel panel1;
        private DataGridViewTextBoxColumn DGRID_MFG_SEQ;
        private DataGridViewTextBoxColumn DGRID_MFG_TIME;
        private DataGridViewTextBoxColumn DGRID_MFG_UDAT;
        private DataGridViewTextBoxColumn DGRID_MFG_POW;
        private DataGridViewTextBoxColumn DGRID_MFG_RPKT;
        private DataGridViewTextBoxColumn DGRID_MFG_VERDICT;
        private Label label14;
        private Label label8;
        private NumericUpDown NUM_NSTTX_CW_NUMBER;
        private NumericUpDown NUM_NSTTX_CW_MEAS_INTV;
        private Panel PN_NST_TX_DUT_LORA_PKTS;
        private Panel PN_NST_TX_CW;
        private TabPage TAB_NST;
        private TabControl TAB_NST_SUB;
        private Button BT_RUN_MP_TEST;
        private Label label38;
        private GroupBox GRB_NST_MFG_DORRIBEX_PARAM;
        private GroupBox GRB_NST_TX_DORRIBEX_PARAM;
        private Panel PN_PATHLOSS;
        private Panel PN_LORA_PARAMS_;
        private GroupBox GRB_NST_RX_DORRIBEX_PARAM;
        private Panel panel6;
        private Label LB_EQUIP_MODEL;
        private GroupBox GRB_NSTTX_PARAMS;
        private Label label6;
        private ComboBox CB_NST_TX_MOD;
        private Panel PN_LORA_PARAMS;
        private ComboBox CB_NST_TX_BW;
        private Label label12;
        private ComboBox CB_NST_TX_POL;
        private ComboBox CB_NST_TX_NET;
        private Label label26;
        private ComboBox CB_NST_TX_SF;
        private Label label33;
        private Label label39;
        private Label label40;
        private ComboBox CB_NST_TX_CR;
        private Label label41;
        private NumericUpDown NUM_NST_TX_FREQ;
        private GroupBox GRB_NSTRX_PARAMS;
        private Label label42;
        private ComboBox CB_NST_RX_MOD;
        private Panel panel7;
        private ComboBox CB_NST_RX_BW;
        private Label label43;
        private ComboBox CB_NST_RX_POL;
        private ComboBox CB_NST_RX_NET;
        private Label label44;
        private ComboBox CB_NST_RX_SF;
        private Label label45;
        private Label label46;
        private Label label47;
        private ComboBox CB_NST_RX_CR;
        private Label label48;
        private NumericUpDown NUM_NST_RX_FREQ;
        private Label label49;
        private TabPage TAB_SIG_TX_TEST;
        private TabPage TAB_SIG_RX_TEST;
        private GroupBox groupBox1;
        private Label label50;
        private ComboBox comboBox1;
        private Label label56;
        private NumericUpDown numericUpDown1;
        private GroupBox groupBox2;
        private Panel panel8;
        private NumericUpDown numericUpDown2;
        private Label label57;
        private Label label58;
        private NumericUpDown numericUpDown3;
        private GroupBox groupBox3;
        private Panel panel9;
        private NumericUpDown numericUpDown4;
        private Label label59;
        private Label label60;
        private Label label61;
        private GroupBox groupBox4;
        private Label label62;
        private ComboBox comboBox7;
        private Panel panel10;
        private ComboBox comboBox8;
        private Label label63;
        private ComboBox comboBox9;
        private ComboBox comboBox10;
        private Label label64;
        private ComboBox comboBox11;
        private Label label65;
        private Label label66;
        private Label label67;
        private ComboBox comboBox12;
        private Label label68;
        private NumericUpDown numericUpDown5;
        private GroupBox groupBox5;
        private RichTextBox richTextBox1;
        private Label label69;
        private NumericUpDown numericUpDown6;
        private NumericUpDown numericUpDown7;
        private Label label70;
        private NumericUpDown numericUpDown8;
        private Label label71;
        private NumericUpDown numericUpDown9;
        private Label label72;
        private NumericUpDown numericUpDown10;
        private Label label73;
        private Label label74;
        private Panel PN_TX_TEST_RX_GAIN;
        private ComboBox CB_NST_TX_RX_GAIN;
        private Label label52;

        public Form1()
        {
            InitializeComponent();

            // The TX frequency control's value is cached right after InitializeComponent, so it
            // holds the designer value.
            gNstTX_Freq_val = NUM_NST_TX_FREQ.Value;
            change_rx_gain();

            this.Text = "NST/MFG Example application for testing LoRa device using DORRIBEX5020x (Ver" + gVERSION_STR + ")";

            Size = new Size(1120, 640);
            // With the 1120x640 window set just above, the split container becomes 1100x570.
            splitContainer5.Size = new Size(Size.Width - 20, Size.Height - 70);

            PN_NST_TX_DUT_LORA_PKTS.Visible = true;
            PN_NST_TX_CW.Visible = false;

            // The MFG result panel takes the size of RTB_RESULT.
            PN_MFG_WINDOW.Size = new Size(RTB_RESULT.Size.Width, RTB_RESULT.Size.Height);
            PN_MFG_WINDOW.Visible = true;

            CB_SERIAL_COMP.Items.Clear();

            // The ".\\" path resolves against the process working directory, not the executable
            // folder. The IPADDR key of section DORRIBEX fills the server IP box.
            ini iniFile = new ini();
            iniFile.INIFile(".\\dorribex_cmder.ini");
            string ipAddr = iniFile.IniReadValue("DORRIBEX", "IPADDR");
            TB_SERVER_IP.Text = ipAddr;

            CB_SERIAL_COMP.Text = "";
            TB_SERVER_IP.Enabled = true;
        }

        /// <summary>
        /// Writes incoming data to the instrument log in blue through SetText, so it can be called
        /// from any thread. The endpoint argument is not used in the text.
        /// </summary>
        void DataReceivedUI(IPEndPoint endPoint, string data)
        {
            SetText(RTB_DORRIBEX_LOG, Color.Blue, data);
        }

        /// <summary>
        /// Waits for one UDP datagram on mySock, making up to 10 receive attempts. Each attempt
        /// blocks for at most ReceiveTimeout, which CONNECT sets to 500 ms, so a silent instrument
        /// costs about 5 s per query. Timeouts and other receive exceptions are swallowed and count
        /// as failed attempts. A received reply is decoded as UTF-8, logged in blue and returned.
        /// </summary>
        string DataReceived()
        {
            try
            {
                int size = 0;
                int tryCount = 10;
                while (tryCount != 0)
                {
                    try
                    {
                        size = mySock.Receive(rx_buff);
                        // A zero-length datagram also counts as a failed attempt, and the loop
                        // goes on.
                        if (size != 0)
                            break;
                    }
                    catch (Exception) { }

                    tryCount--;
                    if (tryCount == 0)
                        break;
                }

                // When every attempt fails, an empty string is returned. Callers treat an empty
                // string as no reply, for example the *IDN? check on CONNECT and the Length checks
                // before double.Parse.
                if (size != 0)
                {
                    // Sizing the char array by the byte count is enough, because UTF-8 never
                    // yields more UTF-16 chars than it has bytes.
                    char[] chars = new char[size];
                    System.Text.Decoder d = System.Text.Encoding.UTF8.GetDecoder();
                    int charLen = d.GetChars(rx_buff, 0, size, chars, 0);
                    string received = new string(chars, 0, charLen);
                    SetText(RTB_DORRIBEX_LOG, Color.Blue, received);
                    return received;
                }
                else
                    return "";
            }
            catch (ObjectDisposedException)
            {
                // Thrown when the socket was already closed, for example by DISCONNECT during a
                // running test. The caller then sees the same empty string as on a timeout.
                return "";
            }
        }

        void check_only_nums(KeyPressEventArgs e)
        {
            char ch = e.KeyChar;
            if (!(ch >= '0' && ch <= '9') && ch != 46 && ch != 8 && ch != 127)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Builds the status-bar text, with an empty value for a link that is not up. With only
        /// COM3 open it gives "COM=COM3,LAN=".
        /// </summary>
        string get_con_stat()
        {
            string com_port = "COM=";
            string lan_ip = "LAN=";

            if (serialPort1.IsOpen)
                com_port += serialPort1.PortName;
            else
                com_port += "";

            if (gSockStat)
                lan_ip += TB_SERVER_IP.Text;
            else
                lan_ip += "";

            return com_port + "," + lan_ip;
        }

        /// <summary>
        /// Returns the instrument's *IDN? reply, or "" when no reply arrives.
        /// </summary>
        string find_equip()
        {
            return query_dorribex_cmd("*IDN?");
        }

        /// <summary>
        /// Toggles the UDP link, choosing the path by the button caption ("CONNECT" or
        /// "DISCONNECT").
        /// </summary>
        private void BT_CONNECT_Click(object sender, EventArgs e)
        {
            if (BT_CONNECT.Text.Equals("CONNECT"))
            {
                try
                {
                    LocalAddress = IPAddress.Any;
                    // The link to the instrument is UDP on port 5001 at both ends. Connect on a
                    // datagram socket sends nothing and only fixes the default peer, so it
                    // succeeds even with no instrument present. The *IDN? reply below is the real
                    // presence check; each receive waits at most 500 ms for it.
                    LocalIpEndPoint = new IPEndPoint(LocalAddress, 5001);
                    mySock = new Socket(LocalAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                    mySock.ReceiveTimeout = 500;
                    // IPAddress.Parse throws on malformed text. The catch below then closes any
                    // socket, re-enables the IP box and shows the message, leaving the state
                    // unchanged.
                    DestAddress = IPAddress.Parse(TB_SERVER_IP.Text);
                    RemoteIpEndPoint = new IPEndPoint(DestAddress, 5001);
                    mySock.Connect(RemoteIpEndPoint);
                }
                catch (Exception ex_c)
                {
                    mySock?.Close();
                    TB_SERVER_IP.Enabled = true;
                    MessageBox.Show(ex_c.Message);
                    return;
                }

                string rxStr = find_equip();
                // A substring test, so a reply with a longer model name or a trailing newline
                // still passes. An empty reply from a timeout fails.
                if (!rxStr.Contains("DORRIBEX5020"))
                {
                    MessageBox.Show("No DORRIBEX5020x");
                    try
                    {
                        // If Disconnect throws, the catch still closes the socket and clears
                        // gSockStat, so both paths end in the same disconnected state.
                        mySock.Disconnect(false);
                        mySock.Close();
                        gSockStat = false;
                        STAT_BAR.Text = get_con_stat();
                    }
                    catch (Exception ex_d)
                    {
                        mySock.Close();
                        gSockStat = false;
                        STAT_BAR.Text = get_con_stat();
                    }
                    return;
                }
                else
                {
                    // The full identification reply, including any trailing newline, becomes the
                    // model label.
                    LB_EQUIP_MODEL.Text = rxStr;
                }

                BT_CONNECT.Text = "DISCONNECT";
                gSockStat = true;
                STAT_BAR.Text = get_con_stat();
                TB_SERVER_IP.Enabled = false;

                // The network selection is sent as soon as the instrument is identified. Its reply
                // is read but not checked.
                query_dorribex_cmd("CONF:NST:MFG:NETWORK " + CB_MFG_NETWORK.Text);


                // To send values of parameters to DORRIBEX equipment
                gNST_params_configured = false;

                gSetAllParams2Tetser = true;
                gNstTrx_changed_flag = true;
                gMfgNst_changed_flag = true;

                set_run_btn_color();
            }
            else
            {
                // The disconnect path reverts the caption and the IP box before closing the
                // socket, so the UI returns to CONNECT even if closing throws.
                TB_SERVER_IP.Enabled = true;

                BT_CONNECT.Text = "CONNECT";
                try
                {
                    mySock.Disconnect(false);
                    mySock.Close();
                    gSockStat = false;
                    STAT_BAR.Text = get_con_stat();
                }
                catch
                {
                    mySock.Close();
                    gSockStat = false;
                    STAT_BAR.Text = get_con_stat();
                }
            }
        }

        /// <summary>
        /// Appends colored text to one of the three log boxes from any thread. Off the UI thread it
        /// re-invokes itself through the synchronous Invoke, so the worker waits until the text is
        /// written. The exact string "CLEAR RTB" clears the target box instead of appending. Any
        /// other control is ignored.
        /// </summary>
        void SetText(Control ctrl, Color c, string s)
        {
            if (_textAppender == null)
                _textAppender = new SetTextDelegate(SetText);

            if (ctrl.InvokeRequired)
            {
                ctrl.Invoke(_textAppender, ctrl, c, s);
                return;
            }

            if (ctrl == RTB_DORRIBEX_LOG)
            {
                if (s.Equals("CLEAR RTB"))
                {
                    RTB_DORRIBEX_LOG.Clear();
                    return;
                }

                // Lines containing the TX-status or RX-power polling commands are left out of the
                // instrument log. The MFG status poll is not filtered and is logged on each cycle.
                if (s.Contains("READ:NST:TX:STATUS?") || s.Contains("READ:NST:RX:POW_NUM?"))
                {
                    return;
                }
                else
                {
                    // SelectionColor is set before AppendText so that the appended text takes this
                    // color.
                    RTB_DORRIBEX_LOG.SelectionColor = c;
                    RTB_DORRIBEX_LOG.AppendText(s);
                    RTB_DORRIBEX_LOG.ScrollToCaret();
                }
            }
            else if (ctrl == RTB_DUT_LOG)
            {
                if (s.Equals("CLEAR RTB"))
                {
                    RTB_DUT_LOG.Clear();
                }
                else
                {
                    RTB_DUT_LOG.SelectionColor = c;
                    RTB_DUT_LOG.AppendText(s);
                    RTB_DUT_LOG.ScrollToCaret();
                }
            }
            else if (ctrl == RTB_RESULT)
            {
                if (s.Equals("CLEAR RTB"))
                {
                    RTB_RESULT.Clear();
                }
                else
                {
                    RTB_RESULT.SelectionColor = c;
                    RTB_RESULT.AppendText(s);
                    RTB_RESULT.ScrollToCaret();
                }
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Encodes the command as ASCII, logs it in black and sends the whole buffer as one
        /// datagram to RemoteIpEndPoint. ASCII encoding turns non-ASCII characters into '?'.
        /// </summary>
        public void SendCmd(string text)
        {
            tx_buff = System.Text.Encoding.ASCII.GetBytes(text);
            SetText(RTB_DORRIBEX_LOG, Color.Black, text);

            mySock.SendTo(tx_buff, tx_buff.Length,
                            SocketFlags.None, RemoteIpEndPoint);
        }

        /// <summary>
        /// One send followed by one receive. "*IDN?" goes out as "*IDN?\n", while a command that
        /// already contains a newline anywhere is sent unchanged.
        /// </summary>
        public string query_dorribex_cmd(string cmd)
        {
            // Zeroes the receive buffer before each query. Only the bytes received are decoded.
            Array.Clear(rx_buff, 0, 1024);
            if (!cmd.Contains("\n"))
                cmd = cmd + "\n";
            SendCmd(cmd);

            return DataReceived();
        }

        /// <summary>
        /// Writes a line to the DUT, waits a fixed 200 ms and returns whatever has arrived by then,
        /// which can be partial or empty. It returns "NOT CONNECTED" when the port is closed and ""
        /// when the write or read throws. Both command and reply are echoed to the DUT log.
        /// </summary>
        public string query_uart_cmd(string cmd)
        {
            if (!cmd.Contains("\n"))
                cmd = cmd + "\n";
            try
            {
                if (serialPort1.IsOpen)
                {
                    string res = "";

                    try
                    {
                        SetText(RTB_DUT_LOG, Color.DarkBlue, cmd);
                        serialPort1.Write(cmd);
                        Thread.Sleep(200);
                        res = serialPort1.ReadExisting();

                        SetText(RTB_DUT_LOG, Color.DarkBlue, res + "\n");
                    }
                    catch (Exception ex_uart)
                    {
                        res = "";
                    }

                    return res;
                }

                return "NOT CONNECTED";
            }
            catch (Exception ex_c)
            {
                // On an unexpected error the port is closed and the serial button reset to OPEN
                // PORT, so the UI does not claim an open port.
                if (serialPort1.IsOpen)
                {
                    try
                    {
                        serialPort1.Close();
                    }
                    catch (Exception ex_cc) { }
                }

                if (BT_CON_SERIAL.Text.Equals("CLOSE PORT"))
                {
                    BT_CON_SERIAL.Text = "OPEN PORT";
                    CB_SERIAL_COMP.Enabled = true;
                }

                return "";
            }
        }

        private void TB_SERVER_IP_KeyPress(object sender, KeyPressEventArgs e)
        {
            check_only_nums(e);
        }

        /// <summary>
        /// Lists usable serial ports by trying to open each name and closing it again. Ports that
        /// are absent or held by another program fail to open and are left out. The current port is
        /// closed first so that it can be probed and listed too.
        /// </summary>
        private void BT_SCAN_SERIAL_Click(object sender, EventArgs e)
        {
            BT_SCAN_SERIAL.Enabled = false;
            int i;

            if (serialPort1.IsOpen)
            {
                try
                {
                    serialPort1.Close();
                    BT_CON_SERIAL.Text = "OPEN PORT";
                    CB_SERIAL_COMP.Enabled = true;
                }
                catch (Exception ex_cls) { }
            }

            if (CB_SERIAL_COMP.Items.Count > 0)
            {
                try
                {
                    CB_SERIAL_COMP.Items.Clear();
                }
                catch (Exception ex_clear) { }
            }

            // Names run from COM1 to COM70, because the index is shifted by one.
            for (i = 0; i < 70; i++)
            {
                serialPort1.PortName = "COM" + (i + 1).ToString();
                try
                {
                    serialPort1.Open();
                }
                catch (Exception ex_op) { }

                if (serialPort1.IsOpen)
                {
                    CB_SERIAL_COMP.Items.Add(serialPort1.PortName);
                    serialPort1.Close();

                }
            }

            // The first port found is preselected and OPEN PORT is enabled. With none found, the
            // box is emptied and the open button disabled.
            if (CB_SERIAL_COMP.Items.Count > 0)
            {
                BT_CON_SERIAL.Enabled = true;
                CB_SERIAL_COMP.SelectedIndex = 0;
                CB_SERIAL_COMP.Text = CB_SERIAL_COMP.Items[CB_SERIAL_COMP.SelectedIndex].ToString();
            }
            else
            {
                CB_SERIAL_COMP.Text = "";
                BT_CON_SERIAL.Enabled = false;
            }

            BT_SCAN_SERIAL.Enabled = true;
        }

        /// <summary>
        /// Opens or closes the selected serial port, choosing by the button caption, and does
        /// nothing while the port list is empty.
        /// </summary>
        private void BT_CON_SERIAL_Click(object sender, EventArgs e)
        {
            if (CB_SERIAL_COMP.Items.Count > 0)
            {
                
                if (BT_CON_SERIAL.Text.Equals("OPEN PORT"))
                {
                    try
                    {
                        serialPort1.Close();
                    }
                    catch (Exception ex_cls)
                    { }

                    try
                    {
                        if (CB_SERIAL_COMP.Items.Count > 0)
                        {
                            // The DUT link always uses 9600 baud; other port settings keep the
                            // SerialPort defaults.
                            serialPort1.BaudRate = 9600;
                            serialPort1.PortName = CB_SERIAL_COMP.Text;
                            serialPort1.Open();

                            if (serialPort1.IsOpen)
                            {
                                BT_CON_SERIAL.Text = "CLOSE PORT";
                                CB_SERIAL_COMP.Enabled = false;

                                // Bytes already buffered when the port opens are flushed into the
                                // instrument log box, not the DUT log.
                                RTB_DORRIBEX_LOG.AppendText(serialPort1.ReadExisting() + "\n");


                                // After AT+TCONF=? it polls ReadExisting every 200 ms until a
                                // chunk contains "OK". Since the break is checked before the
                                // decrement, the loop makes at most 11 reads, about 2 s, on the UI
                                // thread.
                                int count = 10;
                                query_uart_cmd("AT+TCONF=?");
                                string res = "";
                                while (true)
                                {
                                    res = serialPort1.ReadExisting();
                                    RTB_DUT_LOG.Text += res;
                                    
                                    if (res.Contains("OK"))
                                        break;
                                    
                                    if (count-- == 0)
                                        break;

                                    Thread.Sleep(200);
                            }
                        }
                    }
                    

                    }
                    catch (Exception ex_op)
                    {
                        MessageBox.Show(ex_op.Message);
                    }
                }
                else
                {
                    try
                    {
                        serialPort1.Close();
                        BT_CON_SERIAL.Text = "OPEN PORT";
                        CB_SERIAL_COMP.Enabled = true;
                    }
                    catch (Exception ex_cls)
                    { }
                }

                // The status bar is refreshed after both opening and closing.
                STAT_BAR.Text = get_con_stat();
            }
        }

        /// <summary>
        /// With the NST tab selected, a caption still containing "OPEN" means the DUT port is
        /// closed, so RUN is refused. RUN starts the worker; STOP only sets the stop flag, which
        /// the worker checks before each status poll.
        /// </summary>
        private void BT_RUN_MP_TEST_Click(object sender, EventArgs e)
        {
            if ((TAB_MAIN.SelectedTab == TAB_NST) && BT_CON_SERIAL.Text.Contains("OPEN"))
            {
                MessageBox.Show("CONNECT DUT's COM PORT");
                return;
            }

            if (BT_RUN_MP_TEST.Text.Equals("RUN"))
            {
                if (!gSockStat)
                {
                    MessageBox.Show("FenveVia equipment should be connected through network first");
                    return;
                }

                SetText(RTB_RESULT, Color.Black, "CLEAR RTB");

                mp_testing_stop_flag = false;
                BT_RUN_MP_TEST.Enabled = true;
                BT_RUN_MP_TEST.Text = "STOP";
                try
                {
                    mp_test_Thr = new Thread(auto_mp_test);
                    mp_test_Thr.Start();
                    // The button is disabled only once the thread has started. If Start throws,
                    // the catch leaves the caption at STOP with the button enabled.
                    BT_RUN_MP_TEST.Enabled = false;
                }
                catch
                { }

                // CONNECT stays disabled while the worker runs, which keeps the socket from being
                // closed under it. auto_mp_test re-enables it when it ends.
                BT_CONNECT.Enabled = false;

                return;
            }
            else
            {
                // Setting the flag does not stop the worker at once. The MFG loop notices it at
                // its next check, after the current query, which can take up to about 5 s when the
                // instrument is silent.
                mp_testing_stop_flag = true;
                BT_CONNECT.Enabled = true;
            }
        }

        /// <summary>
        /// Worker-thread entry. It applies the test conditions, then picks one test: the MFG tab
        /// takes precedence, and otherwise the NST sub-tab chooses TX or RX. Parameter groups are
        /// disabled through Invoke because this runs off the UI thread. CONNECT is re-enabled at
        /// the end whichever branch ran, including when none matched.
        /// </summary>
        void auto_mp_test()
        {
            config_test_condition();

            if (TAB_MAIN.SelectedTab == TAB_MFG)
            {
                this.Invoke(new Action(() => GRB_NST_MFG_DORRIBEX_PARAM.Enabled = false));

                auto_nst_mfg_test();
            }
            else if (TAB_NST_SUB.SelectedTab == TAB_LORA_TX_TEST)
            {
                this.Invoke(new Action(() =>
                {
                    GRB_NST_TX_DORRIBEX_PARAM.Enabled = false;
                    GRB_TX_TEST_DUT_PARAM.Enabled = false;
                    GRB_MFG_PARAMS.Enabled = false;
                }));

                auto_nst_tx_test();
            }
            else if (TAB_NST_SUB.SelectedTab == TAB_LORA_RX_TEST)
            {
                this.Invoke(new Action(() =>
                {
                    GRB_MFG_PARAMS.Enabled = false;
                    GRB_NST_RX_DORRIBEX_PARAM.Enabled = false;
                }));
                auto_nst_rx_test();
            }

            this.Invoke(new Action(() => BT_CONNECT.Enabled = true));
        }

        /// <summary>
        /// Manufacturing loop. After starting the run, it polls READ:NST:MFG:STATUS? every 150 ms.
        /// BUSY and WAIT_REPORT keep polling, IDLE restarts the outer loop without a row, and PASS,
        /// FAIL or TIME_OUT add one grid row with power, PER and DUT info. STOP from the instrument
        /// or the stop flag ends the loop, and the instrument is then told to stop.
        /// </summary>
        void auto_nst_mfg_test()
        {
            this.Invoke(new Action(() => DGRID_MFG.Rows.Clear()));

            query_dorribex_cmd("EXEC:NST:MFG:RUN");
            mp_testing_stop_flag = false;
            enable_run_button();

            this.Invoke(new Action(() => LB_MFG_STAT.Text = ""));

            int listCount = 0;
            string rxStr = "";
            string str_pow = "";
            string str_per = "";
            string str_time = "";
            int sameDataCount = 0;
            int mfgState = MFG_IDLE;

            //test start
            while (true)
            {
                // The timer restarts on each outer pass, so a row's time covers polling since the
                // previous result or IDLE. PASS on the 10th poll gives about 10 × (150 ms + reply
                // time).
                int timeStart = System.Environment.TickCount;

                if (mp_testing_stop_flag)
                    break;

                while (true)
                {
                    // Reset on every poll; only PASS, FAIL and TIME_OUT leave it at 1, which is
                    // what creates a row.
                    sameDataCount = 0;

                    if (mp_testing_stop_flag)
                        break;

                    Thread.Sleep(150);

                    // The keywords are tested in a fixed order and the first match wins. An empty
                    // reply after a timeout matches none, so polling repeats.
                    rxStr = query_dorribex_cmd("READ:NST:MFG:STATUS?");
                    if (rxStr.Contains("STOP"))
                    {
                        this.Invoke(new Action(() => LB_MFG_STAT.Text = "STOP"));
                        mfgState = MFG_STOP;
                        break;
                    }
                    else if (rxStr.Contains("BUSY"))
                    {
                        this.Invoke(new Action(() => LB_MFG_STAT.Text = "BUSY"));
                        mfgState = MFG_BUSY;
                    }
                    else if (rxStr.Contains("WAIT_REPORT"))
                    {
                        this.Invoke(new Action(() => LB_MFG_STAT.Text = "WAIT_REPORT"));
                        mfgState = MFG_WAIT_R;
                    }
                    else if (rxStr.Contains("IDLE"))
                    {
                        this.Invoke(new Action(() => LB_MFG_STAT.Text = "IDLE"));
                        sameDataCount = 0;
                        mfgState = MFG_IDLE;
                        break;
                    }
                    else if (rxStr.Contains("PASS"))
                    {
                        this.Invoke(new Action(() => LB_MFG_STAT.Text = "PASS"));
                        sameDataCount = 1;
                        mfgState = MFG_PASS;
                        break;
                    }
                    else if (rxStr.Contains("FAIL"))
                    {
                        this.Invoke(new Action(() => LB_MFG_STAT.Text = "FAIL"));
                        sameDataCount = 1;
                        mfgState = MFG_FAIL;
                        break;
                    }
                    else if (rxStr.Contains("TIME_OUT"))
                    {
                        this.Invoke(new Action(() => LB_MFG_STAT.Text = "TIME_OUT"));
                        sameDataCount = 1;
                        mfgState = MFG_TO;
                        break;
                    }
                }

                // STOP exits before any row is written for the current pass.
                if (mfgState == MFG_STOP)
                    break;

                if (sameDataCount == 1)
                {

                    double pow_num = 0;
                    double per_num = 0;

                    sameDataCount = 0;

                    // TickCount is in milliseconds, so a difference of 1234 shows as "1234ms".
                    int timeEnd = System.Environment.TickCount - timeStart;
                    str_time = (timeEnd) + "ms";

                    str_pow = query_dorribex_cmd("READ:NST:MFG:POW?");
                    str_per = query_dorribex_cmd("READ:NST:MFG:PER?");

                    // An empty reply leaves the value at 0. That value colors the cell, while the
                    // cell text stays the raw string.
                    if (str_pow.Length > 0)
                        pow_num = double.Parse(str_pow);
                    if (str_per.Length > 0)
                        per_num = double.Parse(str_per);

                    string str_dut_sn = query_dorribex_cmd("READ:NST:MFG:DUT_INFO?");

                    // The label shows the raw power string but the parsed PER, so a missing PER
                    // shows as 0.
                    this.Invoke(new Action(() => LB_MFG_STAT.Text = "#" + (listCount + 1).ToString() + " POW=" + str_pow + " PER=" + per_num.ToString()));

                    this.Invoke(new Action(() =>
                    {
                        if (mfgState == MFG_TO)
                        {
                            // Time-out rows show "---" for power and PER instead of the values
                            // read.
                            DGRID_MFG.Rows.Add(new object[] { listCount, str_time, str_dut_sn, "---", "---", "TIME OUT" });
                        }
                        else
                        {
                            // The verdict column receives the whole status reply text.
                            DGRID_MFG.Rows.Add(new object[] { listCount, str_time, str_dut_sn, str_pow, str_per, rxStr });
                        }

                        int lastRowIdx = DGRID_MFG.Rows.Count - 1;

                        DGRID_MFG.FirstDisplayedScrollingRowIndex = lastRowIdx;

                        // The grid is cleared at the start and gets one row per result, so
                        // listCount equals the index of the row just added.
                        DataGridViewRow row = DGRID_MFG.Rows[listCount];
                        // Verdict field color
                        if (rxStr.Contains("PASS"))
                        {
                            row.Cells[MFG_VRD_POS].Style.BackColor = Color.White;
                            row.Cells[MFG_VRD_POS].Style.ForeColor = Color.Blue;
                        }
                        else if (rxStr.Contains("FAIL"))
                        {
                            row.Cells[MFG_VRD_POS].Style.BackColor = Color.Red;
                            row.Cells[MFG_VRD_POS].Style.ForeColor = Color.White;
                        }
                        else if (rxStr.Contains("TIME_OUT"))
                        {
                            row.Cells[MFG_VRD_POS].Style.BackColor = Color.White;
                            row.Cells[MFG_VRD_POS].Style.ForeColor = Color.Red;
                        }

                        // Power field color
                        if (pow_num >= (double)NUM_MFG_POW_DCRI.Value && pow_num <= (double)NUM_MFG_POW_UCRI.Value)
                            row.Cells[MFG_POW_POS].Style.ForeColor = Color.Blue;
                        else
                            row.Cells[MFG_POW_POS].Style.ForeColor = Color.Red;

                        // Per field color
                        if (per_num <= (double)NUM_MFG_PER_CRI.Value)
                            row.Cells[MFG_PER_POS].Style.ForeColor = Color.Blue;
                        else
                            row.Cells[MFG_PER_POS].Style.ForeColor = Color.Red;
                    }));

                    listCount++;
                }
            } // End of while true
            // Reached both when the stop flag is set and when the instrument reports STOP, so the
            // MFG stop command is always sent on exit.
            stop_auto_mp_test();
            query_dorribex_cmd("EXEC:NST:MFG:STOP");
        }

    }
}
