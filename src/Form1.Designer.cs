using System;
using System.Drawing;
using System.IO.Ports;
using System.Reflection;
using System.Windows.Forms;

namespace DrariLix
{
    public partial class Form1
    {
        /// <summary>
        /// Creates the window's controls. Every field that holds a control gets its field name as
        /// its Name. The handlers are wired last, so that setting the starting values fires none.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            serialPort1 = new SerialPort(components);

            // Left: the test tabs. Right: tester and DUT connection, result and logs.
            splitContainer5 = new SplitContainer();
            splitContainer5.Location = new Point(5, 5);
            splitContainer5.Size = new Size(1100, 570);
            splitContainer5.SplitterDistance = 630;
            Controls.Add(splitContainer5);

            statusStrip1 = new StatusStrip();
            STAT_BAR = new ToolStripStatusLabel("COM=,LAN=");
            statusStrip1.Items.Add(STAT_BAR);
            Controls.Add(statusStrip1);

            Control right = splitContainer5.Panel2;
            TB_SERVER_IP = new TextBox();
            Field(right, "TESTER IP", TB_SERVER_IP, 4, 4, 110, 75);
            BT_CONNECT = Add(right, new Button(), "CONNECT", 195, 3, 95, 24);
            LB_EQUIP_MODEL = Add(right, new Label(), "", 295, 8, 165, 18);
            CB_SERIAL_COMP = new ComboBox();
            Field(right, "DUT PORT", CB_SERIAL_COMP, 4, 32, 110, 75);
            BT_SCAN_SERIAL = Add(right, new Button(), "SCAN", 195, 31, 95, 24);
            BT_CON_SERIAL = Add(right, new Button(), "OPEN PORT", 295, 31, 95, 24);
            BT_CON_SERIAL.Enabled = false;

            RTB_RESULT = Add(right, new RichTextBox(), "", 4, 62, 458, 298);
            RTB_RESULT.Visible = false;
            RTB_RESULT.WordWrap = false;
            PN_MFG_WINDOW = Add(right, new Panel(), "", 4, 62, 458, 298);
            DGRID_MFG = new DataGridView();
            DGRID_MFG.Dock = DockStyle.Fill;
            DGRID_MFG.ReadOnly = true;
            DGRID_MFG.AllowUserToAddRows = false;
            DGRID_MFG.RowHeadersVisible = false;
            DGRID_MFG.Columns.AddRange(new DataGridViewColumn[] {
                DGRID_MFG_SEQ = Column("#", 35), DGRID_MFG_TIME = Column("TIME", 70),
                DGRID_MFG_UDAT = Column("DUT INFO", 110), DGRID_MFG_POW = Column("POWER", 70),
                DGRID_MFG_RPKT = Column("PER", 65), DGRID_MFG_VERDICT = Column("VERDICT", 85) });
            PN_MFG_WINDOW.Controls.Add(DGRID_MFG);
            LB_MFG_STAT = new Label();
            LB_MFG_STAT.Dock = DockStyle.Top;
            PN_MFG_WINDOW.Controls.Add(LB_MFG_STAT);

            Add(right, new Label(), "TESTER LOG", 4, 364, 200, 16);
            RTB_DORRIBEX_LOG = Add(right, new RichTextBox(), "", 4, 380, 458, 84);
            Add(right, new Label(), "DUT LOG", 4, 468, 200, 16);
            RTB_DUT_LOG = Add(right, new RichTextBox(), "", 4, 484, 458, 82);

            TAB_MAIN = new TabControl();
            TAB_MAIN.Dock = DockStyle.Fill;
            splitContainer5.Panel1.Controls.Add(TAB_MAIN);
            TAB_MFG = new TabPage("MFG");
            TAB_NST = new TabPage("NST");
            TAB_MAIN.TabPages.AddRange(new TabPage[] { TAB_MFG, TAB_NST });
            TAB_NST_SUB = new TabControl();
            TAB_NST_SUB.Dock = DockStyle.Fill;
            TAB_NST.Controls.Add(TAB_NST_SUB);
            TAB_LORA_TX_TEST = new TabPage("TX TEST");
            TAB_LORA_RX_TEST = new TabPage("RX TEST");
            TAB_NST_SUB.TabPages.AddRange(new TabPage[] { TAB_LORA_TX_TEST, TAB_LORA_RX_TEST });

            // MFG tab. PN_PATHLOSS, BT_RUN_MP_TEST and PN_FLOW start here; arrange_component moves
            // them to the same places in the tab that is chosen.
            GRB_NST_MFG_DORRIBEX_PARAM = Add(TAB_MFG, new GroupBox(), "DORRIBEX5020x MFG PARAMETERS", 6, 6, 590, 260);
            PN_PATHLOSS = Add(GRB_NST_MFG_DORRIBEX_PARAM, new Panel(), "", 4, 18, 280, 28);
            NUM_PATH_LOSS = Num(0, 100, 1, 0);
            Field(PN_PATHLOSS, "PATH LOSS (dB)", NUM_PATH_LOSS, 6, 2, 140);
            Control g = GRB_NST_MFG_DORRIBEX_PARAM;
            Field(g, "FREQUENCY (MHz)", NUM_MFG_FREQ = Num(150, 1000, 3, 868.1M, 0.1M), 10, 50);
            Field(g, "MODULATION", CB_MFG_MOD = Combo("LORA"), 10, 78);
            Field(g, "BW (kHz)", CB_MFG_BW = Combo("125", "250", "500"), 10, 106);
            Field(g, "SF", CB_MFG_SF = Combo("SF7", "SF8", "SF9", "SF10", "SF11", "SF12"), 10, 134);
            Field(g, "CR", CB_MFG_CR = Combo("4_5", "4_6", "4_7", "4_8"), 10, 162);
            Field(g, "POLARITY", CB_MFG_POL = Combo("NORMAL", "INVERTED"), 10, 190);
            Field(g, "NETWORK", CB_MFG_NETWORK = Combo("PUBLIC", "PRIVATE"), 10, 218);
            Field(g, "TX POWER (dBm)", NUM_MFG_TX_POW = Num(-150, 20, 1, -50), 300, 50);
            Field(g, "PACKETS", NUM_MFG_TX_PKTS = Num(1, 1000, 0, 20), 300, 78);
            Field(g, "INTERVAL (sec)", NUM_MFG_TX_INTV = Num(0.01M, 10, 2, 0.05M, 0.01M), 300, 106);
            Field(g, "POWER UPPER (dBm)", NUM_MFG_POW_UCRI = Num(-150, 50, 1, 20), 300, 134);
            Field(g, "POWER LOWER (dBm)", NUM_MFG_POW_DCRI = Num(-150, 50, 1, 5), 300, 162);
            Field(g, "PER CRITERION", NUM_MFG_PER_CRI = Num(0, 1, 2, 0.1M, 0.01M), 300, 190);
            GRB_MFG_PARAMS = Add(TAB_MFG, new GroupBox(), "MFG", 6, 272, 590, 40);
            GRB_MFG_PARAMS.Enabled = false;
            BT_RUN_MP_TEST = Add(TAB_MFG, new Button(), "RUN", 10, 420, 110, 60);
            PN_FLOW = Add(TAB_MFG, new Panel(), "", 130, 420, 460, 60);
            PN_FLOW.BorderStyle = BorderStyle.FixedSingle;
            PN_FLOW.BackgroundImageLayout = ImageLayout.Stretch;
            PN_FLOW.BackgroundImage = TalvoZo.Properties.Resources.mfg2;

            // NST TX tab: the DUT sends, the tester measures.
            GRB_NSTTX_PARAMS = Add(TAB_LORA_TX_TEST, new GroupBox(), "DUT TX PARAMETERS", 6, 6, 590, 140);
            Field(GRB_NSTTX_PARAMS, "MODULATION", CB_NST_TX_MOD = Combo("LORA", "CW"), 10, 20);
            Field(GRB_NSTTX_PARAMS, "FREQUENCY (MHz)", NUM_NST_TX_FREQ = Num(150, 1000, 3, 868.1M, 0.1M), 300, 20);
            PN_LORA_PARAMS = Add(GRB_NSTTX_PARAMS, new Panel(), "", 2, 46, 585, 88);
            Field(PN_LORA_PARAMS, "BW (kHz)", CB_NST_TX_BW = Combo("125", "250", "500"), 8, 2);
            Field(PN_LORA_PARAMS, "SF", CB_NST_TX_SF = Combo("SF7", "SF8", "SF9", "SF10", "SF11", "SF12"), 8, 30);
            Field(PN_LORA_PARAMS, "CR", CB_NST_TX_CR = Combo("4_5", "4_6", "4_7", "4_8"), 8, 58);
            Field(PN_LORA_PARAMS, "RX POLARITY", CB_NST_TX_POL = Combo("NORMAL", "INVERTED"), 298, 2);
            Field(PN_LORA_PARAMS, "NETWORK", CB_NST_TX_NET = Combo("PUBLIC", "PRIVATE"), 298, 30);
            GRB_NST_TX_DORRIBEX_PARAM = Add(TAB_LORA_TX_TEST, new GroupBox(), "DORRIBEX5020x", 6, 152, 590, 54);
            PN_TX_TEST_RX_GAIN = Add(GRB_NST_TX_DORRIBEX_PARAM, new Panel(), "", 294, 18, 290, 28);
            PN_TX_TEST_RX_GAIN.Visible = false;
            Field(PN_TX_TEST_RX_GAIN, "RX GAIN", CB_NST_TX_RX_GAIN = Combo("HIGH", "LOW"), 6, 2);
            GRB_TX_TEST_DUT_PARAM = Add(TAB_LORA_TX_TEST, new GroupBox(), "DUT", 6, 212, 590, 54);
            PN_NST_TX_DUT_LORA_PKTS = Add(GRB_TX_TEST_DUT_PARAM, new Panel(), "", 2, 18, 585, 30);
            Field(PN_NST_TX_DUT_LORA_PKTS, "TX PACKETS", NUM_NSTTX_DUT_TX_PKTS = Num(1, 1000, 0, 10), 8, 2);
            PN_NST_TX_CW = Add(GRB_TX_TEST_DUT_PARAM, new Panel(), "", 2, 18, 585, 30);
            Field(PN_NST_TX_CW, "MEAS INTERVAL (sec)", NUM_NSTTX_CW_MEAS_INTV = Num(0.1M, 10, 1, 0.1M, 0.1M), 8, 2);
            Field(PN_NST_TX_CW, "MEASURE #", NUM_NSTTX_CW_NUMBER = Num(1, 1000, 0, 10), 298, 2);

            // NST RX tab: the tester sends, the DUT counts.
            GRB_NSTRX_PARAMS = Add(TAB_LORA_RX_TEST, new GroupBox(), "DUT RX PARAMETERS", 6, 6, 590, 140);
            Field(GRB_NSTRX_PARAMS, "MODULATION", CB_NST_RX_MOD = Combo("LORA"), 10, 20);
            Field(GRB_NSTRX_PARAMS, "FREQUENCY (MHz)", NUM_NST_RX_FREQ = Num(150, 1000, 3, 868.1M, 0.1M), 300, 20);
            panel7 = Add(GRB_NSTRX_PARAMS, new Panel(), "", 2, 46, 585, 88);
            Field(panel7, "BW (kHz)", CB_NST_RX_BW = Combo("125", "250", "500"), 8, 2);
            Field(panel7, "SF", CB_NST_RX_SF = Combo("SF7", "SF8", "SF9", "SF10", "SF11", "SF12"), 8, 30);
            Field(panel7, "CR", CB_NST_RX_CR = Combo("4_5", "4_6", "4_7", "4_8"), 8, 58);
            Field(panel7, "TX POLARITY", CB_NST_RX_POL = Combo("NORMAL", "INVERTED"), 298, 2);
            Field(panel7, "NETWORK", CB_NST_RX_NET = Combo("PUBLIC", "PRIVATE"), 298, 30);
            GRB_NST_RX_DORRIBEX_PARAM = Add(TAB_LORA_RX_TEST, new GroupBox(), "DORRIBEX5020x TX PARAMETERS", 6, 152, 590, 196);
            g = GRB_NST_RX_DORRIBEX_PARAM;
            Field(g, "TX POWER (dBm)", NUM_NSTRX_TESTER_POW = Num(-150, 20, 1, -50), 10, 50);
            Field(g, "PACKETS", NUM_NSTRX_TESTER_PKTS = Num(1, 1000, 0, 20), 10, 78);
            Field(g, "TX INTERVAL (sec)", NUM_NSTRX_TESTER_TX_INTV = Num(0.01M, 10, 2, 0.05M, 0.01M), 10, 106);
            Field(g, "PREAMBLE SIZE", NUM_NSTRX_TESTER_PREAMBLE_SIZE = Num(6, 65535, 0, 8), 300, 50);
            Field(g, "PAYLOAD SIZE", NUM_NSTRX_TESTER_PAYLOAD_SIZE = Num(1, 255, 0, 8), 300, 78);
            RTB_NSTRX_TESTER_TX_PL = new RichTextBox();
            RTB_NSTRX_TESTER_TX_PL.Text = "0123456789ABCDEF";
            RTB_NSTRX_TESTER_TX_PL.MaxLength = 16;
            Field(g, "PAYLOAD (hex)", RTB_NSTRX_TESTER_TX_PL, 10, 134, 440);
            RTB_NSTRX_TESTER_TX_PL.Height = 50;

            ClientSize = new Size(1110, 600);
            Text = "Form1";

            foreach (FieldInfo f in typeof(Form1).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                object o = f.GetValue(this);
                if (o is Control) ((Control)o).Name = f.Name;
                else if (o is DataGridViewColumn) ((DataGridViewColumn)o).Name = f.Name;
                else if (o is ToolStripItem) ((ToolStripItem)o).Name = f.Name;
            }

            BT_CONNECT.Click += BT_CONNECT_Click;
            BT_SCAN_SERIAL.Click += BT_SCAN_SERIAL_Click;
            BT_CON_SERIAL.Click += BT_CON_SERIAL_Click;
            BT_RUN_MP_TEST.Click += BT_RUN_MP_TEST_Click;
            TB_SERVER_IP.KeyPress += TB_SERVER_IP_KeyPress;
            RTB_NSTRX_TESTER_TX_PL.KeyPress += RTB_TX_PL_KeyPress;
            RTB_NSTRX_TESTER_TX_PL.TextChanged += RTB_TESTER_TX_PL_TextChanged;
            RTB_DORRIBEX_LOG.DoubleClick += RTB_DORRIBEX_LOG_DoubleClick;
            RTB_DUT_LOG.DoubleClick += RTB_DUT_LOG_DoubleClick;
            ResizeEnd += Form1_ResizeEnd;
            SizeChanged += Form1_SizeChanged;
            FormClosing += Form1_FormClosing;
            TAB_MAIN.SelectedIndexChanged += TAB_MAIN_SelectedIndexChanged;
            TAB_NST_SUB.SelectedIndexChanged += TAB_NST_SUB_SelectedIndexChanged;
            NUM_NSTRX_TESTER_PAYLOAD_SIZE.ValueChanged += NUM_PAYLOAD_SIZE_ValueChanged;
            NUM_NSTRX_TESTER_PAYLOAD_SIZE.ValueChanged += NUM_TESTER_PAYLOAD_SIZE_ValueChanged_1;
            NUM_NSTRX_TESTER_POW.ValueChanged += NUM_TESTER_TX_POW_ValueChanged;
            NUM_NSTRX_TESTER_PKTS.ValueChanged += NUM_TX_PKTS_ValueChanged;
            NUM_NSTRX_TESTER_TX_INTV.ValueChanged += NUM_TX_INTV_ValueChanged;
            NUM_NSTRX_TESTER_PREAMBLE_SIZE.ValueChanged += NUM_TX_PREAMBLE_SIZE_ValueChanged;
            NUM_NSTTX_DUT_TX_PKTS.ValueChanged += NUM_DUT_TX_PKTS_ValueChanged;
            NUM_NSTTX_CW_MEAS_INTV.ValueChanged += NUM_CW_MEAS_INTV_ValueChanged;
            NUM_PATH_LOSS.ValueChanged += NUM_PATH_LOSS_ValueChanged;
            NUM_NST_TX_FREQ.ValueChanged += NUM_NST_TX_FREQ_ValueChanged;
            NUM_NST_RX_FREQ.ValueChanged += NUM_NST_RX_FREQ_ValueChanged;
            NUM_MFG_FREQ.ValueChanged += NUM_MFG_FREQ_ValueChanged;
            NUM_MFG_TX_POW.ValueChanged += NUM_MFG_TX_POW_ValueChanged;
            NUM_MFG_TX_PKTS.ValueChanged += NUM_MFG_TX_PKTS_ValueChanged;
            NUM_MFG_TX_INTV.ValueChanged += NUM_MFG_TX_INTV_ValueChanged;
            NUM_MFG_POW_UCRI.ValueChanged += NUM_MFG_POW_UCRI_ValueChanged;
            NUM_MFG_POW_DCRI.ValueChanged += NUM_MFG_POW_DCRI_ValueChanged;
            NUM_MFG_PER_CRI.ValueChanged += NUM_MFG_PER_CRI_ValueChanged;
            CB_MFG_MOD.SelectedIndexChanged += CB_MFG_MOD_SelectedIndexChanged;
            CB_MFG_BW.SelectedIndexChanged += CB_MFG_BW_SelectedIndexChanged;
            CB_MFG_SF.SelectedIndexChanged += CB_MFG_SF_SelectedIndexChanged;
            CB_MFG_CR.SelectedIndexChanged += CB_MFG_CR_SelectedIndexChanged;
            CB_MFG_POL.SelectedIndexChanged += CB_MFG_POL_SelectedIndexChanged;
            CB_MFG_NETWORK.SelectedIndexChanged += CB_MFG_NETWORK_SelectedIndexChanged;
            CB_NST_TX_MOD.SelectedIndexChanged += CB_NST_TX_MOD_SelectedIndexChanged;
            CB_NST_TX_BW.SelectedIndexChanged += CB_NST_TX_BW_SelectedIndexChanged;
            CB_NST_TX_SF.SelectedIndexChanged += CB_NST_TX_SF_SelectedIndexChanged;
            CB_NST_TX_CR.SelectedIndexChanged += CB_NST_TX_CR_SelectedIndexChanged;
            CB_NST_TX_POL.SelectedIndexChanged += CB_NST_TX_POL_SelectedIndexChanged;
            CB_NST_TX_NET.SelectedIndexChanged += CB_NST_TX_NET_SelectedIndexChanged;
            CB_NST_TX_RX_GAIN.SelectedIndexChanged += CB_NST_TX_RX_GAIN_SelectedIndexChanged;
            CB_NST_RX_MOD.SelectedIndexChanged += CB_NST_RX_MOD_SelectedIndexChanged;
            CB_NST_RX_BW.SelectedIndexChanged += CB_NST_RX_BW_SelectedIndexChanged;
            CB_NST_RX_SF.SelectedIndexChanged += CB_NST_RX_SF_SelectedIndexChanged;
            CB_NST_RX_CR.SelectedIndexChanged += CB_NST_RX_CR_SelectedIndexChanged;
            CB_NST_RX_POL.SelectedIndexChanged += CB_NST_RX_POL_SelectedIndexChanged;
            CB_NST_RX_NET.SelectedIndexChanged += CB_NST_RX_NET_SelectedIndexChanged;
        }

        private static T Add<T>(Control parent, T c, string text, int x, int y, int w, int h) where T : Control
        {
            c.Text = text;
            c.SetBounds(x, y, w, h);
            parent.Controls.Add(c);
            return c;
        }

        /// <summary>An input with its caption label on the left.</summary>
        private static void Field(Control parent, string caption, Control input, int x, int y, int w = 140, int captionWidth = 130)
        {
            Add(parent, new Label(), caption, x, y + 3, captionWidth - 4, 18);
            input.SetBounds(x + captionWidth, y, w, input.Height);
            parent.Controls.Add(input);
        }

        private static NumericUpDown Num(decimal min, decimal max, int decimals, decimal value, decimal increment = 1)
        {
            NumericUpDown num = new NumericUpDown();
            num.Minimum = min;
            num.Maximum = max;
            num.DecimalPlaces = decimals;
            num.Increment = increment;
            num.Value = value;
            return num;
        }

        private static ComboBox Combo(params string[] items)
        {
            ComboBox cb = new ComboBox();
            cb.DropDownStyle = ComboBoxStyle.DropDownList;
            cb.Items.AddRange(items);
            cb.SelectedIndex = 0;
            return cb;
        }

        private static DataGridViewTextBoxColumn Column(string header, int width)
        {
            DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();
            col.HeaderText = header;
            col.Width = width;
            return col;
        }
    }
}
