/*
 * Drives a serial-connected module: it finds the port, swaps in a protocol-specific ComModule
 * subclass, builds tab pages of radio-button groups from a colon-separated table file, and reads
 * or writes the module's settings and firmware. Startup runs timerCheckApp, then timer1, whose
 * CheckPort call feeds the CHECKPORT branch of cm_ResponseEvent; that branch reads settings,
 * queries no-sale status or starts an FTP download whose completion resumes the flow. The static
 * Bank.Banks and Feature.Features lists hold the parsed model, and controls find it by name: tab
 * name equals bank name, group box name is "gp" plus item name, radio Tag holds the option code.
 * Module callbacks reach controls through Invoke.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.IO;

namespace PCSetup
{

    public class frmPcSetup : System.Windows.Forms.Form
    {
        
        private System.Windows.Forms.Button btnAccept;        
        /// <summary>
        /// Single serial port object handed to each module instance through cm.Com; the designer's
        /// COM4 and 19200 are only starting values, since the CHECKPORT branch sets the port name,
        /// baud rate and stop bits for the detected protocol.
        /// </summary>
        private System.IO.Ports.SerialPort COM;               
        private System.Windows.Forms.Button btnResetToDefault;
        private System.Windows.Forms.ProgressBar pb1;        
        private System.Windows.Forms.Label lblInfo;          
        private System.Windows.Forms.Label lblVersion;       
        private System.Windows.Forms.Label lblFirwareVersion;
        private System.Windows.Forms.Button btnFirwareUpdate;
        private System.Windows.Forms.Button btnReDetect;     
        private System.Windows.Forms.PictureBox pibModule;   
        /// <summary>
        /// One-shot timer: timerCheckApp_Tick starts it, and its Tick handler stops it and calls
        /// CheckPort one second later.
        /// </summary>
        private Timer timer1;                                
        private System.Windows.Forms.Panel panel1;           
        private System.Windows.Forms.Panel panel2;           
        private System.Windows.Forms.TabControl tabPcsetup;  
        private OpenFileDialog opFile;                       
        private Label lblAppVersion;                         
        private PictureBox pictureBox1;                      
        /// <summary>
        /// Started by Form1_Load, so the FTP and application check runs from the message loop a
        /// second after Load returns.
        /// </summary>
        private System.Windows.Forms.Timer timerCheckApp;    
        private System.Windows.Forms.Button btnNoSaleStatus; 
        /// <summary>
        /// Started after a successful no-sale clear; five seconds later its Tick handler closes the
        /// port, resets the no-sale button and calls CheckSpcialPort.
        /// </summary>
        private System.Windows.Forms.Timer timerRetSetPIC;   
        /// <summary>
        /// Disposing the designer container also releases COM and the three timers, because
        /// InitializeComponent constructs them with this.components.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Builds the fixed layout: a banner image, the module picture, a panel of version labels,
        /// a no-sale button that starts hidden, the settings tab control, and a bottom row of four
        /// buttons whose positions the CHECKPORT branch rearranges per protocol. It also wires the
        /// Click handler of every button, the Tick handler of every timer and the form's Load
        /// handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmPcSetup));
            this.btnAccept = new System.Windows.Forms.Button();
            this.COM = new System.IO.Ports.SerialPort(this.components);
            this.btnResetToDefault = new System.Windows.Forms.Button();
            this.pb1 = new System.Windows.Forms.ProgressBar();
            this.lblInfo = new System.Windows.Forms.Label();
            this.lblVersion = new System.Windows.Forms.Label();
            this.lblFirwareVersion = new System.Windows.Forms.Label();
            this.btnFirwareUpdate = new System.Windows.Forms.Button();
            this.btnReDetect = new System.Windows.Forms.Button();
            this.pibModule = new System.Windows.Forms.PictureBox();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.panel1 = new System.Windows.Forms.Panel();
            this.lblAppVersion = new System.Windows.Forms.Label();
            this.panel2 = new System.Windows.Forms.Panel();
            this.btnNoSaleStatus = new System.Windows.Forms.Button();
            this.tabPcsetup = new System.Windows.Forms.TabControl();
            this.opFile = new System.Windows.Forms.OpenFileDialog();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.timerCheckApp = new System.Windows.Forms.Timer(this.components);
            this.timerRetSetPIC = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.pibModule)).BeginInit();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // btnAccept
            // 
            this.btnAccept.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnAccept.Location = new System.Drawing.Point(13, 589);
            this.btnAccept.Name = "btnAccept";
            this.btnAccept.Size = new System.Drawing.Size(87, 27);
            this.btnAccept.TabIndex = 0;
            this.btnAccept.Text = "&Accept";
            this.btnAccept.UseVisualStyleBackColor = true;
            this.btnAccept.Click += new System.EventHandler(this.Accept_Click);
            // 
            // COM
            // 
            this.COM.BaudRate = 19200;
            this.COM.PortName = "COM4";
            // 
            // btnResetToDefault
            // 
            this.btnResetToDefault.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnResetToDefault.Location = new System.Drawing.Point(108, 589);
            this.btnResetToDefault.Name = "btnResetToDefault";
            this.btnResetToDefault.Size = new System.Drawing.Size(120, 27);
            this.btnResetToDefault.TabIndex = 1;
            this.btnResetToDefault.Text = "&Reset to Default";
            this.btnResetToDefault.UseVisualStyleBackColor = true;
            this.btnResetToDefault.Click += new System.EventHandler(this.btnResetToDefault_Click);
            // 
            // pb1
            // 
            this.pb1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pb1.Location = new System.Drawing.Point(9, 678);
            this.pb1.Name = "pb1";
            this.pb1.Size = new System.Drawing.Size(945, 20);
            this.pb1.TabIndex = 2;
            // 
            // lblInfo
            // 
            this.lblInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblInfo.BackColor = System.Drawing.SystemColors.HighlightText;
            this.lblInfo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblInfo.Location = new System.Drawing.Point(9, 621);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new System.Drawing.Size(945, 53);
            this.lblInfo.TabIndex = 3;
            // 
            // lblVersion
            // 
            this.lblVersion.AutoSize = true;
            this.lblVersion.Font = new System.Drawing.Font("Tahoma", 15F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblVersion.Location = new System.Drawing.Point(24, 13);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(91, 24);
            this.lblVersion.TabIndex = 4;
            this.lblVersion.Text = "Module:";
            // 
            // lblFirwareVersion
            // 
            this.lblFirwareVersion.AutoSize = true;
            this.lblFirwareVersion.Font = new System.Drawing.Font("Tahoma", 15F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblFirwareVersion.Location = new System.Drawing.Point(24, 58);
            this.lblFirwareVersion.Name = "lblFirwareVersion";
            this.lblFirwareVersion.Size = new System.Drawing.Size(178, 24);
            this.lblFirwareVersion.TabIndex = 5;
            this.lblFirwareVersion.Text = "Firmare Version:";
            // 
            // btnFirwareUpdate
            // 
            this.btnFirwareUpdate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnFirwareUpdate.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            this.btnFirwareUpdate.Location = new System.Drawing.Point(369, 589);
            this.btnFirwareUpdate.Name = "btnFirwareUpdate";
            this.btnFirwareUpdate.Size = new System.Drawing.Size(133, 27);
            this.btnFirwareUpdate.TabIndex = 7;
            this.btnFirwareUpdate.Text = "Fireware Update";
            this.btnFirwareUpdate.UseVisualStyleBackColor = true;
            this.btnFirwareUpdate.Click += new System.EventHandler(this.btnFirwareUpdate_Click);
            // 
            // btnReDetect
            // 
            this.btnReDetect.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnReDetect.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            this.btnReDetect.Location = new System.Drawing.Point(237, 589);
            this.btnReDetect.Name = "btnReDetect";
            this.btnReDetect.Size = new System.Drawing.Size(126, 27);
            this.btnReDetect.TabIndex = 8;
            this.btnReDetect.Text = "Re-Detect";
            this.btnReDetect.UseVisualStyleBackColor = true;
            this.btnReDetect.Click += new System.EventHandler(this.btnReDetect_Click);
            // 
            // pibModule
            // 
            this.pibModule.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pibModule.Location = new System.Drawing.Point(9, 88);
            this.pibModule.Name = "pibModule";
            this.pibModule.Size = new System.Drawing.Size(219, 143);
            this.pibModule.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pibModule.TabIndex = 9;
            this.pibModule.TabStop = false;
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.lblAppVersion);
            this.panel1.Controls.Add(this.lblFirwareVersion);
            this.panel1.Controls.Add(this.lblVersion);
            this.panel1.Location = new System.Drawing.Point(235, 88);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(548, 143);
            this.panel1.TabIndex = 10;
            // 
            // lblAppVersion
            // 
            this.lblAppVersion.AutoSize = true;
            this.lblAppVersion.Font = new System.Drawing.Font("Tahoma", 15F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblAppVersion.Location = new System.Drawing.Point(24, 103);
            this.lblAppVersion.Name = "lblAppVersion";
            this.lblAppVersion.Size = new System.Drawing.Size(202, 24);
            this.lblAppVersion.TabIndex = 6;
            this.lblAppVersion.Text = "AP Version: 1.0.0.1";
            // 
            // panel2
            // 
            this.panel2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel2.Controls.Add(this.btnNoSaleStatus);
            this.panel2.Location = new System.Drawing.Point(789, 88);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(167, 143);
            this.panel2.TabIndex = 11;
            // 
            // btnNoSaleStatus
            // 
            this.btnNoSaleStatus.BackColor = System.Drawing.Color.Gray;
            this.btnNoSaleStatus.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.btnNoSaleStatus.Location = new System.Drawing.Point(13, 17);
            this.btnNoSaleStatus.Name = "btnNoSaleStatus";
            this.btnNoSaleStatus.Size = new System.Drawing.Size(139, 114);
            this.btnNoSaleStatus.TabIndex = 0;
            this.btnNoSaleStatus.Text = "No Sale";
            this.btnNoSaleStatus.UseVisualStyleBackColor = false;
            this.btnNoSaleStatus.Visible = false;
            this.btnNoSaleStatus.Click += new System.EventHandler(this.btnNoSaleStatus_Click);
            // 
            // tabPcsetup
            // 
            this.tabPcsetup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabPcsetup.Location = new System.Drawing.Point(9, 238);
            this.tabPcsetup.Name = "tabPcsetup";
            this.tabPcsetup.SelectedIndex = 0;
            this.tabPcsetup.Size = new System.Drawing.Size(945, 345);
            this.tabPcsetup.TabIndex = 6;
            // 
            // opFile
            // 
            this.opFile.Filter = "*bin File| *.bin";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.InitialImage = ((System.Drawing.Image)(resources.GetObject("pictureBox1.InitialImage")));
            this.pictureBox1.Location = new System.Drawing.Point(12, 3);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(942, 81);
            this.pictureBox1.TabIndex = 12;
            this.pictureBox1.TabStop = false;
            // 
            // timerCheckApp
            // 
            this.timerCheckApp.Interval = 1000;
            this.timerCheckApp.Tick += new System.EventHandler(this.timerCheckApp_Tick);
            // 
            // timerRetSetPIC
            // 
            this.timerRetSetPIC.Interval = 5000;
            this.timerRetSetPIC.Tick += new System.EventHandler(this.timerRetSetPIC_Tick);
            // 
            // frmPcSetup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(966, 702);
            this.Controls.Add(this.btnFirwareUpdate);
            this.Controls.Add(this.btnReDetect);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.pibModule);
            this.Controls.Add(this.tabPcsetup);
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.pb1);
            this.Controls.Add(this.btnResetToDefault);
            this.Controls.Add(this.btnAccept);
            this.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmPcSetup";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pibModule)).EndInit();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Current module object. It starts as a plain ComModule used for port detection; the
        /// CHECKPORT branch replaces it with a CustomerModule, PIC or GarvatoModule, and the casts
        /// throughout assume cm.ModuleType matches the subclass held here.
        /// </summary>
        private ComModule cm = new ComModule();
        /// <summary>
        /// Full path of the table file for the ProtocolType.Garvato path, or "NA" when none is
        /// known; LoadPTMPCSetup reads whatever it holds, so it has to be set before that method
        /// runs.
        /// </summary>
        private string PCSetupConfig = "NA";
        /// <summary>
        /// FTP helper that checks the server, finds newer firmware and downloads files; its
        /// DownLoadStep event reports progress, completion and failure to ftpClient_DownLoadStep,
        /// and ftpDownLoadType tells that handler what the download was for.
        /// </summary>
        private FtpHelp ftpClient = new FtpHelp();
        /// <summary>
        /// Firmware file to flash. Empty means btnFirwareUpdate_Click asks the user through opFile;
        /// a finished download fills it first so the dialog is skipped. It goes back to empty after
        /// a step-100 report, a BOOTLOAD_ERROR response or an exception in the update click.
        /// </summary>
        private string FirmareFileName = "";
        /// <summary>
        /// Set by timerCheckApp_Tick from CheckFtpServer; only a true value lets the application
        /// version check run.
        /// </summary>
        private bool isRunFtpOk = false;
        

        public frmPcSetup()
        {
            InitializeComponent();
        }        
        /// <summary>
        /// Builds the settings tabs for a ProtocolType.Customer module. Version is a "Module_major"
        /// key into PCSETUP_Table.Table (module ABC at firmware 3.2.1 gives "ABC_3"), whose entry
        /// names a file under CA_table. The file becomes a key/value dictionary, the keys become
        /// Banks, Items and SelectItems in the static Bank.Banks list, and each bank becomes a tab
        /// of radio groups. Any exception is shown in a message box, and the tabs built so far
        /// stay.
        /// </summary>
        private void LoadPCSetup(string Version)
        {
            try
            {
                // Key/value pairs from the table file; when a key repeats, the value read last
                // wins.
                Dictionary<string,string> draw = new Dictionary<string,string>();
                string config = string.Empty;
                if (PCSETUP_Table.Table.ContainsKey(Version))
                {
                    config = PCSETUP_Table.Table[Version];
                }
                else
                {
                    MessageBox.Show("the version of moduble is error");
                    return;
                }
                string imgPath = System.Windows.Forms.Application.StartupPath + "\\Image\\" + this.cm.Module + ".png";
                StreamReader sr = new StreamReader(System.Windows.Forms.Application.StartupPath + "\\CA_table\\" + config);
                string s = string.Empty;
                // Peek returns -1 at end of stream, which ends the loop; blank and whitespace-only
                // lines are skipped.
                while (sr.Peek() > 0)
                {
                    s = sr.ReadLine();
                    if (s.Trim() != string.Empty)
                    {
                       // Splitting on every colon: two parts is a plain key:value line, more than
                       // two means the value itself contains colons.
                       string[] ss = s.Split(":".ToCharArray());
                       // Key and value must both be non-blank, but neither is trimmed, so
                       // surrounding spaces stay part of them.
                       if (ss.Length == 2)
                       {                           
                           if (ss[0].Trim() != string.Empty && ss[1].Trim() != String.Empty)
                           {
                               if (!draw.ContainsKey(ss[0]))
                               {
                                   draw.Add(ss[0], ss[1]);
                               }
                               else
                               {
                                   draw[ss[0]] = ss[1];
                               }
                           }
                       }
                       else
                       {
                           // The value is the whole line with "key:" removed, so "B2-01-00:Time:
                           // 10:30" yields key "B2-01-00" and value "Time: 10:30"; Replace removes
                           // every occurrence of "key:", not only the leading one.
                           if (ss.Length > 2)
                           {
                               if (ss[0].Trim() != string.Empty)
                               {
                                   if (!draw.ContainsKey(ss[0]))
                                   {
                                       draw.Add(ss[0], s.Replace(ss[0] + ":", ""));
                                   }
                                   else
                                   {
                                       draw[ss[0]] = s.Replace(ss[0] + ":", "");
                                   }
                               }
                           }
                       }
                    }
                }
                sr.Close();
                // First pass. Three key shapes are read: "R1-bank-item" gives an item's Feature
                // name, "bank-item-option" with a bank starting with B gives captions, and
                // "&R1bank-item" gives the item's Tag. Banks and Items are created on first
                // mention by any shape; other keys are ignored.
                foreach (KeyValuePair<string, string> p in draw)
                {
                    string[] keyS = null;
                    // The bank name is the middle part here but the first part of a B key, so
                    // "R1-B2-01" and "B2-01-00" land on the same Item. The Feature is set only
                    // when this key creates the Item; if a B or &R1 key reached it first, the Item
                    // keeps no Feature.
                    if (p.Key.StartsWith("R1"))
                    {
                        keyS = p.Key.Split("-".ToCharArray());
                        if (keyS.Length == 3)
                        {
                            Bank bank = Bank.GetBank(keyS[1].Trim());
                            if (bank == null)
                            {
                                bank = new Bank();
                                bank.Name = keyS[1];
                                Bank.Banks.Add(bank);
                            }
                            Item item = bank.GetItem(keyS[2]);
                            if (item == null)
                            {
                                item = new Item();
                                item.Name = keyS[2];
                                item.Feature = p.Value.Trim();
                                bank.Items.Add(item);
                            }
                        }
                    }
                    // Option "00" sets the group caption; every other option code adds one
                    // SelectItem in dictionary order, with "NA" displayed as "N/A". A value of
                    // exactly "00" skips the key, so such an option gets no radio button.
                    if (p.Key.StartsWith("B") && p.Value != "00")
                    {
                        keyS = p.Key.Split("-".ToCharArray());
                        if (keyS.Length == 3)
                        {
                            Bank bank = Bank.GetBank(keyS[0]);
                            if (bank == null)
                            {
                                bank = new Bank();
                                bank.Name = keyS[0];
                                Bank.Banks.Add(bank);
                            }

                            Item item = bank.GetItem(keyS[1]);
                            if (item == null)
                            {
                                item = new Item();
                                item.Name = keyS[1];
                                bank.Items.Add(item);
                            }
                            if (keyS[2] == "00")
                            {
                                item.Text = p.Value;
                            }
                            else
                            {
                                SelectItem si = item.GetSelectItem(keyS[2]);
                                if (si == null)
                                {
                                    si = new SelectItem();
                                    si.Name = keyS[2];
                                    if (p.Value == "NA")
                                    {
                                        si.Text = "N/A";
                                    }
                                    else
                                    {
                                        si.Text = p.Value;
                                    }
                                    item.SelectItems.Add(si);
                                }
                            }                            
                        }
                    }
                    // "&R1B2-01" becomes bank "B2" and item "01" once the prefix is removed; the
                    // trimmed value is the item's Tag, later copied to its group box.
                    if (p.Key.StartsWith("&R1"))
                    {
                        keyS = p.Key.Replace("&R1", "").Split("-".ToCharArray());
                        if (keyS.Length == 2)
                        {
                            Bank bank = Bank.GetBank(keyS[0]);
                            if (bank == null)
                            {
                                bank = new Bank();
                                bank.Name = keyS[0];
                                Bank.Banks.Add(bank);
                            }
                            Item item = bank.GetItem(keyS[1]);
                            if (item == null)
                            {
                                item = new Item();
                                item.Name = keyS[1];
                                bank.Items.Add(item);
                            }
                            item.Tag = p.Value.Trim();
                        }
                    }
                }
                // Second pass, run after the first pass has created every SelectItem: a
                // "|R1bank-item" value holds option tags as two-character pairs in option order.
                // With three options, "000408" gives "00", "04" and "08". Length / 2 rounds down,
                // so one stray extra character is ignored, but any other count mismatch leaves the
                // tags unset.
                foreach (KeyValuePair<string, string> p in draw)
                {
                    string[] keyS = null;
                    if (p.Key.StartsWith("|R1"))
                    {
                        keyS = p.Key.Replace("|R1", "").Split("-".ToCharArray());
                        if (keyS.Length == 2)
                        {
                            Bank bank = Bank.GetBank(keyS[0]);
                            if (bank == null)
                            {
                                bank = new Bank();
                                bank.Name = keyS[0];
                                Bank.Banks.Add(bank);
                            }
                            Item item = bank.GetItem(keyS[1]);
                            if (item == null)
                            {
                                item = new Item();
                                item.Name = keyS[1];
                                bank.Items.Add(item);
                            }
                            if (item.SelectItems.Count == p.Value.Length / 2)
                            {
                                for (int i = 0; i < item.SelectItems.Count; i++)
                                {
                                    item.SelectItems[i].Tag = p.Value.Substring(i*2,2).Trim();
                                }
                            }
                        }
                    }
                }
                // Only the pages are cleared; Bank.Banks is not cleared here, btnReDetect_Click
                // clears it before each detection.
                this.tabPcsetup.TabPages.Clear();
                for (int i = 0; i < Bank.Banks.Count; i++)
                {
                    TabPage tp = new TabPage();
                    tp.Name = Bank.Banks[i].Name;
                    // Tabs are labelled from 2 upward, so the first bank shows as "Bank-2"; the
                    // tab Name carries the bank name that the read and write methods look up.
                    tp.Text = string.Format("Bank-{0}",i + 2);
                    tp.BackColor = System.Drawing.Color.Wheat;
                    tp.AutoScroll = true;
                    int top = 0;
                    int groupNo = 1;
                    foreach (Item item in Bank.Banks[i].Items)
                    {
                        // An item that never got an "00" caption gets no group or radios, but it
                        // stays in its bank's Items list, which SetFeature and GetFeature still
                        // walk.
                        if (item.Text == null)
                        {
                            continue;
                        }
                        GroupBox gb = new GroupBox();
                        gb.Name = "gp" + item.Name;
                        // Caption format is "tab-group caption", e.g. "2-1 Timer" for the first
                        // shown item of the first bank; groupNo counts only items that received a
                        // group. An item with a caption but no "&R1" Tag throws at
                        // item.Tag.Trim(), ending the build.
                        gb.Text = string.Format("{0}-{1} {2}",(i+2),groupNo, item.Text);
                        gb.Tag = item.Tag.Trim();
                        gb.ForeColor = System.Drawing.Color.Blue;
                        gb.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point,((byte)(0)));
                        gb.Location = new System.Drawing.Point(0, top);
                        gb.Width = 1020;
                        // More than three options need a second row, so the group is 90 high and
                        // the next group moves down 95; otherwise 50 and 55.
                        if (item.SelectItems.Count > 3)
                        {
                            gb.Height = 90;
                            top += 95;
                        }
                        else
                        {
                            gb.Height = 50;
                            top += 55;
                        }
                        // Radios are 330 wide, placed 335 apart from x 10 at y 15; after the third
                        // (j == 2) the row wraps to y 45 and x 10, giving (10,15), (345,15),
                        // (680,15), then (10,45), (345,45).
                        int left = 10;
                        int itop = 15;
                        for(int j=0;j<item.SelectItems.Count;j++)
                        {
                            RadioButton cb = new RadioButton();
                            // An N/A option becomes a disabled placeholder with no Tag or Name,
                            // yet it still takes a layout slot and its index, so the LED FLASH
                            // number of each real option equals its position plus one.
                            if (item.SelectItems[j].Text != "N/A")
                            {
                                cb.Tag = item.SelectItems[j].Tag.Trim();
                                cb.Name = item.SelectItems[j].Name;
                                cb.Text = string.Format("{0}({1} LED FLASH)", item.SelectItems[j].Text, j+1);
                                cb.Width = 330;
                                cb.ForeColor = System.Drawing.Color.Black;
                                // The option whose tag equals item.GetMaxTag() is the default:
                                // checked and bold. Radios in one group box exclude each other, so
                                // one stays checked, and ReSetPcSetup uses the same test to
                                // restore it.
                                if (cb.Tag.ToString().Equals(item.GetMaxTag()))
                                {
                                    cb.Checked = true;
                                    cb.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                                }
                                else
                                {
                                    cb.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                                }
                                
                            }
                            else
                            {
                                cb.Text = "N/A";
                                cb.Enabled = false;
                            }
                            cb.Height = 40;
                            cb.Location = new System.Drawing.Point(left, itop);
                            left += 335;
                            if (j == 2) itop = 45;
                            if (j == 2) left = 10;
                            gb.Controls.Add(cb);
                        }
                        tp.Controls.Add(gb);
                        groupNo++;
                    }
                    this.tabPcsetup.TabPages.Add(tp);
                }

            }
            catch (Exception e)
            {
                // Errors from opening or reading the file or from building controls end here;
                // pages already added to the tab control stay.
                MessageBox.Show(e.Message);
            }
        }
        /// <summary>
        /// Builds the settings tabs for a ProtocolType.Garvato module from the file at
        /// PCSetupConfig, once the module object's Check_PCSETUPConfig accepts it. Keys are
        /// "bank-item-option": option "00" is the group caption and every other option becomes a
        /// radio whose Tag is its zero-based position, so an item's value is the index of the
        /// chosen option. Unlike LoadPCSetup it clears Bank.Banks first and has no Feature, mask or
        /// N/A handling.
        /// </summary>
        private void LoadPTMPCSetup(string Version)
        {
            try
            {
                Dictionary<string, string> draw = new Dictionary<string, string>();
                if (!((GarvatoModule)this.cm).Check_PCSETUPConfig(PCSetupConfig))
                {
                    MessageBox.Show("the version of moduble is error");
                    return;
                }
                StreamReader sr = new StreamReader(PCSetupConfig);
                string s = string.Empty;
                while (sr.Peek() > 0)
                {
                    s = sr.ReadLine();
                    if (s.Trim() != string.Empty)
                    {
                        // Same line format as LoadPCSetup: key:value, or a key followed by a value
                        // that keeps its own colons.
                        string[] ss = s.Split(":".ToCharArray());
                        if (ss.Length == 2)
                        {
                            if (ss[0].Trim() != string.Empty && ss[1].Trim() != String.Empty)
                            {
                                if (!draw.ContainsKey(ss[0]))
                                {
                                    draw.Add(ss[0], ss[1]);
                                }
                                else
                                {
                                    draw[ss[0]] = ss[1];
                                }
                            }
                        }
                        else
                        {
                            if (ss.Length > 2)
                            {
                                if (ss[0].Trim() != string.Empty)
                                {
                                    if (!draw.ContainsKey(ss[0]))
                                    {
                                        draw.Add(ss[0], s.Replace(ss[0] + ":", ""));
                                    }
                                    else
                                    {
                                        draw[ss[0]] = s.Replace(ss[0] + ":", "");
                                    }
                                }
                            }
                        }
                    }
                }
                sr.Close();
                // Cleared so banks from an earlier load are not mixed into this one.
                Bank.Banks.Clear();
                foreach (KeyValuePair<string, string> p in draw)
                {
                    // Keys with other than two dashes are skipped.
                    string[] keyS = p.Key.Split("-".ToCharArray());
                    if (keyS.Length == 3)
                    {
                        Bank bank = Bank.GetBank(keyS[0].Trim());
                        if (bank == null)
                        {
                            bank = new Bank();
                            bank.Name = keyS[0];
                            Bank.Banks.Add(bank);
                        }
                        Item item = bank.GetItem(keyS[1]);
                        if (item == null)
                        {
                            item = new Item();
                            item.Name = keyS[1];
                            bank.Items.Add(item);
                        }
                        if (keyS[2] == "00")
                        {
                            item.Text = p.Value.Trim();
                        }
                        else
                        {
                            SelectItem si = item.GetSelectItem(keyS[2]);
                            if (si == null)
                            {
                                si = new SelectItem();
                                si.Name = keyS[2];
                                si.Text = p.Value.Trim();
                                // Tag is the option's index among those already added: the first
                                // option listed for an item gets "0", the next "1", and so on, in
                                // dictionary enumeration order.
                                si.Tag = item.SelectItems.Count.ToString();
                                item.SelectItems.Add(si);

                            }
                        }
                    }
                }
                // Hidden while pages are built; it is shown again after the try block, so it
                // reappears even when the build throws.
                this.tabPcsetup.Visible = false;
                this.tabPcsetup.TabPages.Clear();
                for (int i = 0; i < Bank.Banks.Count; i++)
                {
                    TabPage tp = new TabPage();
                    tp.Name = Bank.Banks[i].Name;
                    tp.Text = string.Format("Bank-{0}", i + 2);
                    tp.BackColor = System.Drawing.Color.Wheat;
                    tp.AutoScroll = true;
                    int top = 0;
                    int groupNo = 1;
                    foreach (Item item in Bank.Banks[i].Items)
                    {
                        if (item.Text == null)
                        {
                            continue;
                        }
                        GroupBox gb = new GroupBox();
                        gb.Name = "gp" + item.Name;
                        gb.Text =string.Format("{0}", item.Text);
                        gb.ForeColor = System.Drawing.Color.Blue;
                        gb.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                        gb.Location = new System.Drawing.Point(0, top);
                        gb.Width = 1020;
                       

                        int left = 10;
                        int itop = 15;
                        // An item with a caption but no options becomes a disabled 20-high
                        // heading; items with options get one 45-high row of radios 150 wide and
                        // 170 apart from x 10, i.e. x 10, 180, 350.
                        if (item.SelectItems.Count == 0)
                        {
                            gb.Enabled = false;
                            gb.Height = 20;
                            top += 25;
                        }
                        else
                        {
                            gb.Height = 45;
                            top += 50;
                        }
                        for (int j = 0; j < item.SelectItems.Count; j++)
                        {
                            RadioButton cb = new RadioButton();
                            cb.Tag = item.SelectItems[j].Tag.Trim();
                            cb.Name = item.SelectItems[j].Name;
                            cb.Text = item.SelectItems[j].Text;
                            cb.Width = 150;
                            cb.ForeColor = System.Drawing.Color.Black;
                            // Option "0", the first one listed, is the default: checked and bold.
                            // ReSetPTMPcSetup restores the same choice.
                            if (cb.Tag.ToString() == "0")
                            {
                                cb.Checked = true;
                                cb.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                            }
                            else
                            {
                                cb.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                            }

                            cb.Height = 30;
                            cb.Location = new System.Drawing.Point(left, itop);
                            left += 170;
                            gb.Controls.Add(cb);
                        }
                        tp.Controls.Add(gb);
                        groupNo++;
                    }
                    this.tabPcsetup.TabPages.Add(tp);
                }

            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
            this.tabPcsetup.Visible = true;
        }
        
        /// <summary>
        /// Restores the defaults chosen by LoadPCSetup: in each group it checks the radio whose Tag
        /// equals the Item's GetMaxTag(). Tab and group names lead back to the Bank and Item, so
        /// the bank-named tabs and "gp" prefix must stay as LoadPCSetup sets them. N/A placeholders
        /// are skipped because their Tag is null; checking one radio clears the others in its group
        /// box, and break moves to the next group.
        /// </summary>
        public void ReSetPcSetup()
        {
            foreach (Control tb in this.tabPcsetup.TabPages)
            {
                foreach (Control gb in tb.Controls)
                {
                    foreach (Control rd in gb.Controls)
                    {
                        if (rd.GetType().Name == "RadioButton" && rd.Text != "N/A")
                        {
                            Bank bank = Bank.GetBank(tb.Name);
                            if (bank != null)
                            {
                                Item item = bank.GetItem(gb.Name.Replace("gp", ""));
                                if (item != null)
                                {
                                    if (item.GetMaxTag() == rd.Tag.ToString())
                                    {
                                        ((RadioButton)rd).Checked = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same walk as ReSetPcSetup for ProtocolType.Garvato tabs, where the default is the radio
        /// tagged "0", the first option listed for each item.
        /// </summary>
        public void ReSetPTMPcSetup()
        {
            foreach (Control tb in this.tabPcsetup.TabPages)
            {
                foreach (Control gb in tb.Controls)
                {
                    foreach (Control rd in gb.Controls)
                    {
                        if (rd.GetType().Name == "RadioButton" && rd.Text != "N/A")
                        {
                            Bank bank = Bank.GetBank(tb.Name);
                            if (bank != null)
                            {
                                Item item = bank.GetItem(gb.Name.Replace("gp", ""));
                                if (item != null)
                                {
                                    if (rd.Tag.ToString() == "0")
                                    {
                                        ((RadioButton)rd).Checked = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }        
        /// <summary>
        /// Applies a settings reply from a ProtocolType.Customer module to the radios. Items are
        /// grouped into Features by Feature name, the Features are sorted by name, and feature i
        /// takes byte 3 + i of buffer minus its GetFixValue(), passed to SetItemValue; then each
        /// group's radio whose Tag matches its Item's Value is checked. GetFeature groups and sorts
        /// the same way, so byte positions agree between read and write.
        /// </summary>
        public void SetFeature(byte[] buffer)
        {
            Feature.Features.Clear();
            byte[] b = new byte[21];
            // buffer must hold at least 24 bytes: three leading bytes then 21 feature bytes, the
            // layout Accept_Click builds. A shorter buffer makes Array.Copy throw, and this method
            // has no catch.
            Array.Copy(buffer, 3, b, 0, 21);
            foreach (Bank bank in Bank.Banks)
            {
                foreach (Item item in bank.Items)
                {                    
                    Feature f = Feature.GetFeature(item.Feature);
                    if (f == null)
                    {
                        f = new Feature();
                        f.FeatureName = item.Feature;
                        f.Items.Add(item);
                        Feature.Features.Add(f);
                    }
                    else
                    {
                        f.Items.Add(item);
                    }
                }
            }
            // Exchange sort by FeatureName with culture-sensitive CompareTo: for C, A, B, pass i =
            // 0 swaps C and A, pass i = 1 swaps C and B, leaving A, B, C.
            for (int i = 0; i < Feature.Features.Count - 1; i++)
            {                
                Feature f = Feature.Features[i];
                for (int j = i + 1; j < Feature.Features.Count; j++)
                {
                    if (f.FeatureName.CompareTo(Feature.Features[j].FeatureName) > 0)
                    {
                        f = Feature.Features[j];
                        Feature.Features[j] = Feature.Features[i];
                        Feature.Features[i] = f;
                    }
                }
            }
            // Only the first min(21, feature count) Features get a value; extra bytes are ignored.
            // A byte 0x0F with a fix value of 0x0C gives Value 3.
            for (int i = 0; i < b.Length;i++)
            {
                if (i > Feature.Features.Count - 1)
                {
                    break;
                }
                Feature.Features[i].Value = b[i] - Feature.Features[i].GetFixValue(); 
                Feature.Features[i].SetItemValue(Feature.Features[i].Value);
            }
            foreach (Control tb in this.tabPcsetup.TabPages)
            {
                foreach (Control gb in tb.Controls)
                {
                    foreach (Control rd in gb.Controls)
                    {
                        if (rd.GetType().Name == "RadioButton" && rd.Text != "N/A")
                        {
                            Bank bank = Bank.GetBank(tb.Name);
                            if (bank != null)
                            {
                                Item item = bank.GetItem(gb.Name.Replace("gp", ""));
                                if (item != null)
                                {
                                    // Matching is by string, so Item.Value's ToString must equal
                                    // the radio's Tag text exactly, including leading zeros and
                                    // letter case.
                                    if (item.Value.ToString() == rd.Tag.ToString())
                                    {
                                        ((RadioButton)rd).Checked = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Checks, in every group, the radio whose Tag equals its Item's current Value, for
        /// ProtocolType.Garvato tabs; no byte buffer is decoded here. There is no N/A test because
        /// every radio LoadPTMPCSetup creates has a Tag. Any exception, such as from an Item whose
        /// Value is null, is swallowed and leaves the remaining groups unchanged.
        /// </summary>
        public void SetPTMFeature()
        {
            try
            {
                foreach (Control tb in this.tabPcsetup.TabPages)
                {
                    foreach (Control gb in tb.Controls)
                    {
                        foreach (Control rd in gb.Controls)
                        {
                            if (rd.GetType().Name == "RadioButton")
                            {
                                Bank bank = Bank.GetBank(tb.Name);
                                if (bank != null)
                                {
                                    Item item = bank.GetItem(gb.Name.Replace("gp", ""));
                                    if (item != null)
                                    {
                                        if (item.Value.ToString() == rd.Tag.ToString())
                                        {
                                            ((RadioButton)rd).Checked = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Encodes the checked radios into one byte per Feature for Accept_Click. Each checked
        /// radio's Tag is copied into its Item's Value, Features are regrouped and sorted exactly
        /// as in SetFeature, and a Feature's byte is the AND of its items' hex Tags plus the sum of
        /// their hex Values. The result, in Feature name order, fills positions 3 onward of the
        /// write frame.
        /// </summary>
        public byte[] GetFeature()
        {            
            foreach (Control tb in this.tabPcsetup.TabPages)
            {
                foreach (Control gb in tb.Controls)
                {
                    foreach (Control rd in gb.Controls)
                    {
                        if (rd.GetType().Name == "RadioButton")
                        {
                            if (((RadioButton)rd).Checked)
                            {
                                Bank bank = Bank.GetBank(tb.Name);
                                if (bank != null)
                                {
                                    Item item = bank.GetItem(gb.Name.Replace("gp", ""));
                                    if (item != null)
                                        item.Value = rd.Tag.ToString();
                                }
                                // Only the first checked radio in a group counts; a group with
                                // none checked leaves its Item's Value as it was.
                                break;
                            }
                        }
                    }
                }
            }
            Feature.Features.Clear();
            foreach (Bank bank in Bank.Banks)
            {
                foreach (Item item in bank.Items)
                {
                    Feature f = Feature.GetFeature(item.Feature);
                    if (f == null)
                    {
                        f = new Feature();
                        f.FeatureName = item.Feature;
                        f.Items.Add(item);
                        Feature.Features.Add(f);
                    }
                    else
                    {
                        f.Items.Add(item);
                    }
                }
            }
            for (int i = 0; i < Feature.Features.Count - 1; i++)
            {
                Feature f = Feature.Features[i];
                for (int j = i + 1; j < Feature.Features.Count; j++)
                {
                    if (f.FeatureName.CompareTo(Feature.Features[j].FeatureName) > 0)
                    {
                        f = Feature.Features[j];
                        Feature.Features[j] = Feature.Features[i];
                        Feature.Features[i] = f;
                    }
                }
            }
            // The "0x" prefix is accepted by Convert.ToInt16 with base 16. With Tags "0C" and "0E"
            // and Values "01" and "02", the mask is 0x0C & 0x0E = 0x0C and the sum 3, giving 0x0F,
            // written "0F". While the running mask is still 0, the next Tag replaces it instead of
            // being ANDed.
            StringBuilder sb = new StringBuilder();
            foreach (Feature f in Feature.Features)
            {
                f.Value = 0;
                int feVale = 0;
                for (int i = 0; i < f.Items.Count; i++)
                {
                    if (f.Value == 0) f.Value = Convert.ToInt16("0x" + f.Items[i].Tag, 16);
                    else f.Value = f.Value & Convert.ToInt16("0x" + f.Items[i].Tag, 16);
                    feVale += Convert.ToInt16("0x" + f.Items[i].Value, 16);
                }
                f.Value += feVale;
                // Each total must stay within 0x00 to 0xFF so every Feature adds exactly two hex
                // digits and the byte array lines up with the Features.
                sb.Append(Convert.ToString(f.Value, 16).PadLeft(2, '0').ToUpper());
            }
            return cm.ConvertHexStringToByteArray(sb.ToString());
        }
        /// <summary>
        /// Copies each group's checked radio Tag, the option index on ProtocolType.Garvato tabs,
        /// into its Item's Value; Accept_Click calls it right before GarvatoModule.WritePCSetup,
        /// and nothing is returned.
        /// </summary>
        public void GetPTMFeature()
        {           
            foreach (Control tb in this.tabPcsetup.TabPages)
            {
                foreach (Control gb in tb.Controls)
                {
                    foreach (Control rd in gb.Controls)
                    {
                        if (rd.GetType().Name == "RadioButton")
                        {
                            if (((RadioButton)rd).Checked)
                            {
                                Bank bank = Bank.GetBank(tb.Name);
                                if (bank != null)
                                {
                                    Item item = bank.GetItem(gb.Name.Replace("gp", ""));
                                    if (item != null)
                                        item.Value = rd.Tag.ToString();
                                }
                                break;
                            }
                        }
                    }
                }
            }
        }
        

        /// <summary>
        /// Writes the chosen settings. The four action buttons are disabled first; on the Garvato
        /// path they come back through the WRITE_PCSETUP response or a step-100 report, and on the
        /// Customer path this method re-enables them only after a failed write or an exception.
        /// </summary>
        private void Accept_Click(object sender, EventArgs e)
        {
            try
            {
                Action_Disnable();
                if (cm.ModuleType == ProtocolType.Garvato)
                {
                    GetPTMFeature();
                    ((GarvatoModule)cm).WritePCSetup();
                    return;
                }
                // 25-byte frame: three fixed leading bytes, up to 21 feature bytes at positions 3
                // to 23, and at position 24 the cm.CheckSum result over bytes 0 to 23. Positions
                // past the bytes GetFeature returns stay 0.
                byte[] buffer = new byte[25];
                buffer[0] = 0x09;
                buffer[1] = 0x18;
                buffer[2] = 0x83;
                byte[] ff = GetFeature();
                for (int i = 0; i < ff.Length; i++)
                {
                    buffer[3 + i] = ff[i];
                }
                buffer[24] = this.cm.CheckSum(buffer, 0, 24);
                
                // After a successful write the buttons stay disabled and are left to the
                // WRITE_PCSETUP branch of cm_ResponseEvent, which calls Action_Enable.
                if (((CustomerModule)this.cm).WriteFeture(buffer, 0, 25))
                {
                    MessageBox.Show("Module feature set Ok");
                }
                else
                {
                    Action_Enable();
                }
            }
            catch (Exception ee)
            {
                this.lblInfo.Text = "Accept Error:[" + ee.Message + "]";
                this.lblInfo.Refresh();
                Action_Enable();
            }
        }
        /// <summary>
        /// Subscribes to the first module object's events and gives it COM, then starts
        /// timerCheckApp. These subscriptions cover only this first object; the CHECKPORT branch
        /// repeats them for each replacement.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            cm.BootLoadStepEvent += new ComModule.BootLoadHandler(cm_BootLoadStepEvent);
            cm.InfoEvent += new ComModule.InfoHandler(cm_InfoEvent);
            cm.ResponseEvent += new ComModule.DeviceResponse(cm_ResponseEvent);
            cm.Com = this.COM;
            this.timerCheckApp.Enabled = true;
            this.timerCheckApp.Start();
        }
        
        /// <summary>
        /// Handles FTP download reports for the purpose stored in ftpClient.ftpDownLoadType
        /// (firmware, table file or application). Len == -1 means failure, current == Len
        /// completion (0 of 0 counts), anything else progress as a percentage, e.g. 512 of 2048
        /// gives 25. Completion continues the flow: firmware goes to btnFirwareUpdate_Click, a
        /// table file reruns detection through btnReDetect_Click, and an application package starts
        /// the updater.
        /// </summary>
        private void ftpClient_DownLoadStep(string FilePath,long current,long Len)
        {
            try
            {

                if (Len == -1)
                {
                    if (ftpClient.ftpDownLoadType == DownLoadType.Firmare)
                    {
                        this.lblInfo.Text = "Dowload new version  firmware error from ftp server";
                        this.lblInfo.Refresh();
                        return;
                    }
                    if (ftpClient.ftpDownLoadType == DownLoadType.PCSetUp)
                    {
                        this.lblInfo.Text = "Dowload App error from ftp server";
                        this.lblInfo.Refresh();
                        this.btnReDetect.Enabled = true;
                        // With no fresh table from the server, the newest local table for this
                        // module is used instead, when GetPCSetupOldConfig finds one.
                        PCSetupConfig = GetPCSetupOldConfig();
                        if (this.PCSetupConfig != "NA")
                        {
                            ReadPcSetup_Disnable();
                            ((GarvatoModule)this.cm).ReadPCSetup();
                        }
                        else
                        {
                            System.Windows.Forms.MessageBox.Show("Sorry, the corresponding app configuration item could not be found");
                        }
                        return;
                    }
                    if (ftpClient.ftpDownLoadType ==  DownLoadType.App)
                    {
                        System.Windows.Forms.MessageBox.Show("Sorry, the corresponding app could not be found");
                        return;
                    }
                }
                if (current == Len)
                {
                    if (ftpClient.ftpDownLoadType == DownLoadType.Firmare)
                    {
                        this.lblInfo.Text = "Dowload new version  firmware complete from ftp server. begin update new version firmware to device...";
                        this.lblInfo.Refresh();
                        if (cm.ModuleType == ProtocolType.Customer)
                        {
                            // For Customer modules the downloaded file is decrypted first; Decrypt
                            // returns the .bin path, or "NA" on failure, which stops the update
                            // here.
                            FilePath = this.Decrypt(FilePath);
                            if (FilePath == "NA")
                            {
                                return;
                            }                            
                        }                        
                        this.FirmareFileName = FilePath;
                        // PerformClick raises Click only on an enabled button, hence the enable
                        // first. With FirmareFileName now set, the click handler skips the file
                        // dialog and keeps isDownLoad true, so the file is deleted after a
                        // successful boot load.
                        if (!this.btnFirwareUpdate.Enabled) this.btnFirwareUpdate.Enabled = true;
                        this.btnFirwareUpdate.PerformClick();                        
                        return;
                    }
                    if (ftpClient.ftpDownLoadType == DownLoadType.PCSetUp)
                    {
                        this.lblInfo.Text = "Dowload the new app complete from ftp server...";
                        this.lblInfo.Refresh();
                        this.pb1.Value = 0;
                        if (!btnReDetect.Enabled) this.btnReDetect.Enabled = true;
                        // Called directly with null arguments to run detection again now that the
                        // table file exists; the enable mirrors the firmware case.
                        this.btnReDetect_Click(null,null);                        
                        return;
                    }
                    if (ftpClient.ftpDownLoadType == DownLoadType.App)
                    {
                        this.lblInfo.Text = "Dowload the new app complete from ftp server...";
                        this.lblInfo.Refresh();
                        this.pb1.Value = 0;
                        this.pb1.Refresh();
                        // The package is renamed to PCSetup.zip in the startup folder, replacing
                        // any old copy, and the updater executable there is started; the
                        // two-second sleep blocks the UI thread before the move.
                        string newFile = System.Windows.Forms.Application.StartupPath + "\\PCSetup.zip";
                        if (File.Exists(newFile))
                        {
                            File.Delete(newFile);
                        }
                        System.Threading.Thread.Sleep(2000);
                        File.Move(FilePath, newFile);
                        System.Diagnostics.Process.Start(System.Windows.Forms.Application.StartupPath + "\\AutoUpdate-GalneTor");                      
                        return;
                    }
                }
                else
                {
                    // ProgressBar's default Maximum is 100; a value outside its range throws
                    // ArgumentOutOfRangeException, which the catch below reports.
                    this.pb1.Value = (int)((double)current * 100 / Len);
                    this.pb1.Refresh();
                }

            }
            catch (Exception ex)
            {
                this.lblInfo.Text = "Down Load file Error:[" + ex.Message + "]";
                this.lblInfo.Refresh();
                return;
            }
        }

        /// <summary>
        /// Turns an encrypted firmware file into a binary one: each line is decrypted with
        /// AES.AesDecrypt to a hex string, converted to bytes and appended to a file named like the
        /// input with ".ebin" replaced by ".bin". The loop ends at end of file or at the first
        /// empty line. On success the input is deleted and the new path returned; on any exception
        /// both streams are closed and "NA" is returned for the caller to test.
        /// </summary>
        private string Decrypt(string FileName)
        {
            System.IO.FileStream dfs = null;
            System.IO.StreamReader sr = null;
            try
            {
                string dFileName = FileName.Replace(".ebin", ".bin");
                if (System.IO.File.Exists(dFileName)) System.IO.File.Delete(dFileName);
                // FileMode.CreateNew fails if the file exists, so a leftover output is deleted
                // just before.
                dfs = new System.IO.FileStream(dFileName, System.IO.FileMode.CreateNew);
                sr = new System.IO.StreamReader(FileName);

                string s = sr.ReadLine();
                int len = s.Length;
                while (s.Length > 0)
                {
                    s = PCSetup.AES.AesDecrypt(s, AES.key);
                    byte[] bb = this.cm.ConvertHexStringToByteArray(s);
                    dfs.Write(bb, 0, bb.Length);
                    s = sr.ReadLine();
                    if (s == null)
                    {                        
                        break;
                    }
                    len += s.Length;                
                        this.lblInfo.Text = "Decrypt File ...";
                        this.lblInfo.Refresh();
                    

                }
                dfs.Close();
                sr.Close();
                this.lblInfo.Text = "Decrypted file successfully";
                this.lblInfo.Refresh();
                System.IO.File.Delete(FileName);
                return dFileName;
            }
            catch (Exception e)
            {
                if (dfs != null) dfs.Close();
                if (sr != null) sr.Close();
                this.lblInfo.Text = "Decrypt File Error:" + e.Message;
                this.lblInfo.Refresh();
                return "NA";
            }           
        } 
        

        #region Module Command       
        delegate void BootLoad(string Info, int step);
        delegate void ResponseHandler(string flag, byte[] buffer, int index, int count);
        /// <summary>
        /// Central handler for module responses, dispatched on flag; string == is case-sensitive,
        /// so each flag must match exactly, e.g. "WRITE_PCSETUP" and "Write_PCSETUP_ERROR" as
        /// written. From another thread it re-enters itself through lblInfo.Invoke, which blocks
        /// the caller until the UI thread has run it. For the no-sale flags index carries a status
        /// code, not a position in buffer.
        /// </summary>
        private void cm_ResponseEvent(string flag,byte[] buffer,int index,int Count)
        {
            if (this.lblInfo.InvokeRequired)
            {
                this.lblInfo.Invoke(new ResponseHandler(this.cm_ResponseEvent), 
                    new object[] {flag,buffer,index,Count});
            }
            else
            {
                // Status 1 means the clear succeeded: the button turns blue and blank, firmware
                // update is disabled, and timerRetSetPIC resets things five seconds later. Any
                // other status only re-enables the button; its color stays yellow, so the clear
                // can be sent again.
                if (flag == "CLEARE_NOSALE") 
                {
                    if (index == 1)
                    {
                        this.lblInfo.Text = "Clear No Sale Status  Complete";
                        this.lblInfo.Refresh();
                        this.btnNoSaleStatus.Enabled = true;
                        this.btnNoSaleStatus.BackColor = System.Drawing.Color.Blue;
                        this.btnNoSaleStatus.Text = "";                        
                        this.btnFirwareUpdate.Enabled = false;
                        this.btnFirwareUpdate.Refresh();
                        this.timerRetSetPIC.Enabled = true;
                        this.timerRetSetPIC.Start();
                        
                    }
                    else
                    {
                        this.lblInfo.Text = "Clear No Sale Status  failure";
                        this.lblInfo.Refresh();
                        this.btnNoSaleStatus.Enabled = true;
                    }
                    return; 
                }
                // Status 0 paints the button white and 1 yellow; only yellow lets
                // btnNoSaleStatus_Click send a clear. Status -1 reports failure, and other values
                // change nothing beyond re-enabling firmware update.
                if (flag == "GETNOSALESTATUS")
                {
                    this.btnFirwareUpdate.Enabled = true;
                    this.btnFirwareUpdate.Refresh();
                    if (index == 0)
                    {
                        this.lblInfo.Text = "Get No Sale Status  Complete";
                        this.lblInfo.Refresh();
                        this.btnNoSaleStatus.BackColor = System.Drawing.Color.White;
                        this.btnNoSaleStatus.Refresh();
                        return;
                    }
                    if (index == 1)
                    {
                        this.lblInfo.Text = "Get No Sale Status  Complete";
                        this.lblInfo.Refresh();
                        this.btnNoSaleStatus.BackColor = System.Drawing.Color.Yellow;
                        this.btnNoSaleStatus.Refresh();
                        return;
                    }
                    if (index == -1)
                    {
                        this.lblInfo.Text = "Get No Sale Status  failure";
                        this.lblInfo.Refresh();
                        return;
                    
                    }
                }
                if (flag == "READ_PCSETUP")
                {
                    // The major version, the part before the first dot, forms the "Module_major"
                    // table key; module ABC at 3.2.1 gives "ABC_3". Without a matching entry
                    // Accept is disabled at this point.
                    string[] ss = cm.FirmwareVersion.Split(".".ToCharArray());
                    if (cm.ModuleType == ProtocolType.Customer)
                    {        
                        if (!PCSETUP_Table.Table.ContainsKey(string.Format("{0}_{1}", cm.Module, ss[0])))
                        {
                            this.btnAccept.Enabled = false;
                        }
                        else
                        {
                            this.btnAccept.Enabled = true;
                        }
                        SetFeature(buffer);
                    }
                    else
                    {
                        SetPTMFeature();
                    }
                    this.lblInfo.Text = "Find the Module Please select the Module function or[Firmware Update]";
                    this.lblInfo.Refresh();
                    this.btnReDetect.Enabled = true;
                    this.btnReDetect.Refresh();
                    this.ReadPcSetup_Enable();
                }
                if (flag == "WRITE_PCSETUP")
                {
                    // The reply is applied to the radios again as in READ_PCSETUP, then the action
                    // buttons are re-enabled.
                    if (cm.ModuleType == ProtocolType.Garvato) SetPTMFeature(); else SetFeature(buffer);                    
                    this.lblInfo.Text = "Module feature set OK";
                    this.lblInfo.Refresh();
                    Action_Enable();
                }
                if (flag == "READDEVICE")
                {
                    // Shows the detected module and builds its tabs: Customer modules key the
                    // table by firmware major version, Garvato modules by PCSetupVerion. The old
                    // image is disposed before loading the new one because Image.FromFile keeps
                    // the file locked until disposal.
                    this.lblVersion.Text = string.Format("Module:{0}", cm.Module);
                    string file = Application.StartupPath + "\\Image\\" + this.cm.Module + ".png";
                    if (System.IO.File.Exists(file))
                    {
                        if (pibModule.Image != null) pibModule.Image.Dispose();
                        pibModule.Image = System.Drawing.Image.FromFile(file);
                    }
                    this.Text = cm.Module;
                    this.lblVersion.Refresh();
                    this.lblFirwareVersion.Text = string.Format("Firmare Version:{0}", cm.FirmwareVersion);
                    string[] ss = cm.FirmwareVersion.Split(".".ToCharArray());
                    if (cm.ModuleType == ProtocolType.Customer)
                    {
                        if (!PCSETUP_Table.Table.ContainsKey(string.Format("{0}_{1}", cm.Module, ss[0])))
                        {
                            this.btnAccept.Enabled = false;
                        }
                        else
                        {
                            this.btnAccept.Enabled = true;
                        } 
                        this.LoadPCSetup(string.Format("{0}_{1}", cm.Module,ss[0]));
                    }
                    else if (cm.ModuleType == ProtocolType.Garvato)
                    {
                        this.LoadPTMPCSetup(string.Format("{0}_{1}", cm.Module, cm.PCSetupVerion));
                        
                    }else
                    {
                        // Other protocols build no tabs: module "PROPLME" shows the no-sale
                        // button, and an "NA" PCSetupVerion returns before the firmware label is
                        // refreshed.
                        if (cm.Module == "PROPLME")
                        {
                            this.btnNoSaleStatus.Visible = true;
                        }
                        if (cm.PCSetupVerion == "NA")
                        {
                            return;
                        }
                    }
                    this.lblFirwareVersion.Refresh();
                }
                if (flag == "READ_PCSETUP_ERROR")
                {
                    // Both error flags disable the tabs and Accept while enabling the rest through
                    // ReadPcSetup_Enable, so firmware update and re-detect stay available.
                    System.Windows.Forms.MessageBox.Show("The Module does not response conrrectly");
                    this.ReadPcSetup_Enable();
                    this.btnAccept.Enabled = false;
                    this.tabPcsetup.Enabled = false;
                    this.btnReDetect.Enabled = true;
                    this.btnReDetect.Refresh();
                    this.lblInfo.Text = "Find the Module Please select the Module function or[Firmware Update]";
                    this.lblInfo.Refresh();
                }
                if (flag == "Write_PCSETUP_ERROR")
                {
                    System.Windows.Forms.MessageBox.Show("The Module does not response conrrectly");
                    this.ReadPcSetup_Enable();
                    this.btnAccept.Enabled = false;
                    this.tabPcsetup.Enabled = false;
                    this.lblInfo.Text = "Find the Module Please select the Module function or[Firmware Update]";
                    this.lblInfo.Refresh();
                }
                if (flag == "BOOTLOAD_ERROR")
                {
                    // Clearing the file name makes the next update ask for a file instead of
                    // retrying this one.
                    this.FirmareFileName = "";
                    this.Action_Enable();
                }
                if (flag == "CHECKPORT")
                {
                    // Portname "NA" means detection found no port.
                    if (cm.Portname == "NA")
                    {
                        this.lblInfo.Text = "Check the VEPROG hardware connection and driver...";
                        this.lblInfo.Refresh();
                        this.btnReDetect.Enabled = true;
                        this.btnReDetect.Refresh();
                    }
                    else
                    {                      
                        try
                        {
                            // SerialPort refuses a new PortName while open, so the port is closed
                            // first.
                            if (this.COM.IsOpen) COM.Close();
                            this.COM.PortName = this.cm.Portname;
                            // cm is replaced by a protocol-specific object carrying over the
                            // module name and versions read during detection; as a new object it
                            // needs the three event handlers attached again. Serial settings:
                            // Customer 19200 baud, PIC 1200 baud with one stop bit, and any other
                            // type becomes a GarvatoModule at 9600 baud with two stop bits.
                            if (this.cm.ModuleType == ProtocolType.Customer)
                            {
                                this.COM.BaudRate = 19200;
                                string m = this.cm.Module;
                                string fv = cm.FirmwareVersion;
                                string dv = cm.DeviceVersion;
                                this.cm = new CustomerModule();
                                this.cm.Com = COM;
                                this.cm.Module = m;
                                this.cm.FirmwareVersion = fv;
                                this.cm.DeviceVersion = dv;
                                this.cm.BootLoadStepEvent += new ComModule.BootLoadHandler(cm_BootLoadStepEvent);
                                this.cm.InfoEvent += new ComModule.InfoHandler(cm_InfoEvent);
                                this.cm.ResponseEvent += new ComModule.DeviceResponse(cm_ResponseEvent); 
                            }
                            else if (this.cm.ModuleType == ProtocolType.PIC)
                            {
                                this.COM.BaudRate = 1200;
                                this.COM.StopBits = System.IO.Ports.StopBits.One;
                                string m = this.cm.Module;
                                string fv = cm.FirmwareVersion;
                                string pv = this.cm.PCSetupVerion;
                                string dv = cm.DeviceVersion;
                                this.cm = new PIC();
                                cm.ModuleType = ProtocolType.PIC;
                                this.cm.Module = m;
                                this.cm.FirmwareVersion = fv;
                                this.cm.PCSetupVerion = pv;
                                this.cm.Portname = this.COM.PortName;
                                this.cm.DeviceVersion = dv;
                                this.cm.Com = COM;
                                this.cm.BootLoadStepEvent += new ComModule.BootLoadHandler(cm_BootLoadStepEvent);
                                this.cm.InfoEvent += new ComModule.InfoHandler(cm_InfoEvent);
                                this.cm.ResponseEvent += new ComModule.DeviceResponse(cm_ResponseEvent);
                                ((PIC)this.cm).InitCom();
                            }
                            else
                            {                                
                                this.COM.BaudRate = 9600;
                                this.COM.StopBits = System.IO.Ports.StopBits.Two;
                                string m = this.cm.Module;
                                string fv = cm.FirmwareVersion;
                                string pv = this.cm.PCSetupVerion;
                                string dv = cm.DeviceVersion;
                                this.cm = new GarvatoModule();
                                cm.ModuleType = ProtocolType.Garvato;
                                this.cm.Module = m;
                                this.cm.FirmwareVersion = fv;
                                this.cm.PCSetupVerion = pv;
                                this.cm.Portname = this.COM.PortName;
                                this.cm.DeviceVersion = dv;
                                this.cm.Com = COM;
                                this.cm.BootLoadStepEvent += new ComModule.BootLoadHandler(cm_BootLoadStepEvent);
                                this.cm.InfoEvent += new ComModule.InfoHandler(cm_InfoEvent);
                                this.cm.ResponseEvent += new ComModule.DeviceResponse(cm_ResponseEvent); 
                            }
                            this.lblVersion.Text = string.Format("Module:{0}", cm.Module);
                            string file = Application.StartupPath + "\\Image\\" + this.cm.Module + ".png";
                            if (System.IO.File.Exists(file))
                            {
                                if (pibModule.Image != null) pibModule.Image.Dispose();
                                pibModule.Image = System.Drawing.Image.FromFile(file);
                                
                            }
                            this.Text = cm.Module;
                            

                            // Non-Customer modules with a known PCSetupVerion show it after the
                            // module name in the title.
                            if (this.cm.ModuleType != ProtocolType.Customer && this.cm.PCSetupVerion != "NA")
                            {
                                this.Text = this.Text + "  " + this.cm.PCSetupVerion;
                            }
                            
                            

                            this.lblVersion.Refresh();
                            this.lblFirwareVersion.Text = string.Format("Firmare Version:{0}", cm.FirmwareVersion);
                            // GetModuleNewVersion returns "NA" when nothing newer exists for this
                            // module and device version; otherwise the user is asked. No returns
                            // without reading settings; Yes downloads into the Firmare folder, and
                            // ftpClient_DownLoadStep continues once the file arrives.
                            string newVersion = this.ftpClient.GetModuleNewVersion(cm.Module, cm.DeviceVersion);
                            if (newVersion != "NA")
                            {
                                if (System.Windows.Forms.MessageBox.Show("A new  firmare  version of the  module  is available ,Do you want to update the new version ?", "Caution", System.Windows.Forms.MessageBoxButtons.YesNo)
                                    == DialogResult.No)
                                {
                                    return;

                                }
                                string fileName = System.Windows.Forms.Application.StartupPath + "\\Firmare\\" + newVersion;
                                if (System.IO.File.Exists(fileName))
                                {
                                    System.IO.File.Delete(fileName);
                                }
                                bool st = false;
                                ftpClient.ftpDownLoadType = DownLoadType.Firmare;
                                this.lblInfo.Text = "Begin download new firmware from ftp...";
                                this.lblInfo.Refresh();
                                this.ftpClient.DowLoad(fileName,newVersion,out st);

                                return;
                            }
                            // Customer: the full button row at its designer positions, then the
                            // settings are read from the module.
                            if (this.cm.ModuleType == ProtocolType.Customer)
                            {
                                this.btnNoSaleStatus.Visible = false;
                                this.btnNoSaleStatus.Refresh();
                                this.btnAccept.Visible = true;
                                this.btnReDetect.Visible = true;
                                this.btnResetToDefault.Visible = true;
                                this.btnAccept.Location = new System.Drawing.Point(13, this.btnAccept.Top);
                                this.btnResetToDefault.Location = new System.Drawing.Point(108, this.btnResetToDefault.Top);
                                this.btnReDetect.Location = new System.Drawing.Point(237, this.btnReDetect.Top);
                                this.btnFirwareUpdate.Location = new System.Drawing.Point(369, this.btnFirwareUpdate.Top);
                                ((CustomerModule)this.cm).ReadPCSetup();
                                return;
                            }
                            // PIC: no settings tabs, so Accept and Reset are hidden, firmware
                            // update moves to the left and the no-sale button appears. The
                            // one-second sleep blocks the UI thread before GetNoSaleStatus, whose
                            // reply the GETNOSALESTATUS branch handles.
                            if (this.cm.ModuleType == ProtocolType.PIC)
                            {
                                this.btnAccept.Visible = false;
                                this.btnReDetect.Location = new System.Drawing.Point(150, this.btnReDetect.Top);
                                this.btnReDetect.Enabled = true;
                                this.btnReDetect.Refresh();
                                this.btnResetToDefault.Visible = false;
                                this.btnFirwareUpdate.Location = new System.Drawing.Point(13, this.btnFirwareUpdate.Top);
                                this.btnNoSaleStatus.Visible = true;
                                this.btnNoSaleStatus.Refresh();
                                this.lblInfo.Text = "Get No Sale Status ...";
                                this.lblInfo.Refresh();
                                System.Threading.Thread.Sleep(1000);
                                ((PIC)this.cm).GetNoSaleStatus();
                                return;
                            }
                            // The remaining case is a GarvatoModule: its table is
                            // CA_table\Module_PCSetupVerion.txt, e.g. "ABC_2.txt" for
                            // PCSetupVerion 2. If Check_PCSETUPConfig rejects it, the file is
                            // fetched from the server's /PCSETUP/ folder and
                            // ftpClient_DownLoadStep reruns detection on completion; otherwise the
                            // settings are read now.
                            this.btnNoSaleStatus.Visible = false;
                            this.btnNoSaleStatus.Refresh();
                            this.btnAccept.Visible = true;
                            this.btnReDetect.Visible = true;
                            this.btnResetToDefault.Visible = true;
                            this.btnAccept.Location = new System.Drawing.Point(13, this.btnAccept.Top);
                            this.btnResetToDefault.Location = new System.Drawing.Point(108, this.btnResetToDefault.Top);
                            this.btnReDetect.Location = new System.Drawing.Point(237, this.btnReDetect.Top);
                            this.btnFirwareUpdate.Location = new System.Drawing.Point(369, this.btnFirwareUpdate.Top);

                            PCSetupConfig = System.Windows.Forms.Application.StartupPath + "\\CA_table\\" + string.Format("{0}_{1}.txt", cm.Module, this.cm.PCSetupVerion);
                            if (!((GarvatoModule)this.cm).Check_PCSETUPConfig(PCSetupConfig))
                            {
                                ftpClient.RelatePath = "/PCSETUP/";
                                string name = string.Format("{0}_{1}.txt", this.cm.Module, cm.PCSetupVerion);
                                this.ftpClient.ftpDownLoadType = DownLoadType.PCSetUp;
                                this.lblInfo.Text = " Begin dowload the app from  ftp server...";
                                this.lblInfo.Refresh();
                                bool st = false;
                                this.ftpClient.DowLoad(Application.StartupPath + "\\CA_table\\" + name, name,out st);
                                return;
                            }
                            ((GarvatoModule)this.cm).ReadPCSetup();
                            return;
                        }
                        catch (Exception ex)
                        {
                            System.Windows.Forms.MessageBox.Show(ex.Message);
                        }
                    }

                }
            }
        }
        delegate void info(string Info);
        /// <summary>
        /// Shows a module status text, invoking itself on the UI thread when raised from another
        /// thread.
        /// </summary>
        private void cm_InfoEvent(string Info)
        {
            if (this.lblInfo.InvokeRequired)
            {
                this.lblInfo.Invoke(new info(this.cm_InfoEvent), new object[] { Info });
            }
            else
            {
                this.lblInfo.Text = Info;
                this.lblInfo.Refresh();
            }
        }
        /// <summary>
        /// Progress for boot loads and settings transfers: a step below 100 sets the bar, 100
        /// finishes. A step above 100 is ignored, and a negative step throws inside the try and is
        /// shown as text. Info names the finished operation and must match exactly, including
        /// "READ_PCSETU".
        /// </summary>
        private void cm_BootLoadStepEvent(string Info, int step)
        {
            if (this.pb1.InvokeRequired)
            {
                this.pb1.Invoke(new BootLoad(this.cm_BootLoadStepEvent), new object[] { Info, step });
            }
            else
            {
                try
                {
                    if (step < 100)
                    {
                        this.pb1.Value = step;
                        this.pb1.Refresh();

                    }
                    if (step == 100)
                    {
                        this.pb1.Value = 0;
                        this.pb1.Refresh();
                        Action_Enable();
                        if (Info == "READ_PCSETU")
                        {
                            this.lblInfo.Text = " Read Firmware Settings  Complete";
                            this.lblInfo.Refresh();
                        }
                        if (Info == "WritePCSetup")
                        {
                            this.lblInfo.Text = " Write Firmware Settings  Complete";
                            this.lblInfo.Refresh();
                        }
                        if (Info == "BootLoad")
                        {
                            this.lblInfo.Text = "Boot load successful....";
                            this.lblInfo.Refresh();
                            MessageBox.Show("Firmware Updating Complete");
                            // Only a downloaded firmware file is deleted (isDownLoad true); a file
                            // the user picked with opFile stays. A PIC module's port is released
                            // with DisCom before CheckSpcialPort.
                            if (System.IO.File.Exists(this.FirmareFileName) && this.isDownLoad) System.IO.File.Delete(this.FirmareFileName);
                            if (this.cm.ModuleType == ProtocolType.PIC)
                            {
                                ((PIC)this.cm).DisCom();
                            }
                            cm.CheckSpcialPort();
                        }
                        // Cleared after every step-100 report, so a later update asks for a file
                        // again.
                        this.FirmareFileName = "";
                    }
                }
                catch (Exception e)
                {
                    lblInfo.Text = e.Message;
                    lblInfo.Refresh();
                }
            }
        }

        #endregion  Module Command
        /// <summary>
        /// True when the file being flashed came from an FTP download; set at the start of each
        /// update click and cleared when the user picks a file instead.
        /// </summary>
        bool isDownLoad = false;
        /// <summary>
        /// Starts a boot load for the current protocol. A file already in FirmareFileName is used
        /// as is; otherwise opFile asks for one, .bin for Customer and .enc for the others, and
        /// Cancel returns before any button is disabled. Buttons come back through a step-100
        /// report or BOOTLOAD_ERROR.
        /// </summary>
        private void btnFirwareUpdate_Click(object sender, EventArgs e)
        {
            try
            {
                if (cm.Portname=="NA") return;
                isDownLoad = true;


                if (cm.ModuleType == ProtocolType.Customer)
                {
                    this.pb1.Value = 0;
                    this.pb1.Maximum = 100;
                    this.opFile.Filter = "*bin File| *.bin";
                    if (this.FirmareFileName == "")
                    {
                        this.isDownLoad = false;
                        if (this.opFile.ShowDialog() == DialogResult.Cancel)
                        {
                            return;
                        }
                        this.FirmareFileName = this.opFile.FileName;
                    }
                    Action_Disnable();
                    ((CustomerModule)this.cm).BootLoad(this.FirmareFileName);
                }
                if (cm.ModuleType == ProtocolType.Garvato)
                {

                    this.pb1.Value = 0;
                    this.pb1.Maximum = 100;
                    this.opFile.Filter = "Enc File| *.enc";
                    if (this.FirmareFileName == "")
                    {
                        this.isDownLoad = false;
                        if (this.opFile.ShowDialog() == DialogResult.Cancel)
                        {
                            return;
                        }
                        this.FirmareFileName = this.opFile.FileName;
                    }
                    Action_Disnable();
                    ((GarvatoModule)this.cm).BootLoad(this.FirmareFileName);
                }
                if (cm.ModuleType == ProtocolType.PIC)
                {
                    this.pb1.Value = 0;
                    this.pb1.Maximum = 100;
                    this.opFile.Filter = "Enc File| *.enc";
                    if (this.FirmareFileName == "")
                    {
                        this.isDownLoad = false;
                        if (this.opFile.ShowDialog() == DialogResult.Cancel)
                        {
                            return;
                        }
                        this.FirmareFileName = this.opFile.FileName;
                    }
                    // The PIC object's BaudRate is set to 9600 for the boot load, while detection
                    // configured COM at 1200.
                    this.Action_Disnable();
                    ((PIC)this.cm).BaudRate = 9600;
                    ((PIC)this.cm).BootLoad(this.FirmareFileName);
                }
            }
            catch (Exception ex)
            {
                this.FirmareFileName = "";
                this.lblInfo.Text = "FirwareUpdate:Error:[" + ex.Message + "]";
                this.lblInfo.Refresh();
            }
        }
        private void btnResetToDefault_Click(object sender, EventArgs e)
        {
            // Restores the default selections by the rule of the protocol that built the tabs.
            if (cm.ModuleType == ProtocolType.Customer) ReSetPcSetup(); else ReSetPTMPcSetup();
        }
        
        /// <summary>
        /// Resets the window and runs detection again. The port is closed with DTR and RTS dropped
        /// and stop bits back at one, Bank.Banks is cleared because LoadPCSetup only adds to it,
        /// and cm.Portname is set to "NA" before CheckPort so the CHECKPORT branch sees a fresh
        /// result. cm is not replaced here, so CheckPort runs on the object from the previous
        /// detection.
        /// </summary>
        private void btnReDetect_Click(object sender, EventArgs e)
        {
            try
            {
                this.lblFirwareVersion.Text = "";
                this.lblFirwareVersion.Refresh();
                this.lblVersion.Text = "";
                this.lblVersion.Refresh();
                this.btnNoSaleStatus.Visible = false;
                this.btnNoSaleStatus.Refresh();
                ReadPcSetup_Disnable();
                this.Text = "";
                if (this.cm.ModuleType == ProtocolType.PIC)
                {
                    ((PIC)this.cm).DisCom();
                }
                if (this.cm.Portname != "NA")
                {
                    if (this.cm.Com.IsOpen)
                    {
                        this.cm.Com.DtrEnable = false;
                        this.cm.Com.RtsEnable = false;
                        this.cm.Com.StopBits = StopBits.One;
                        this.cm.Com.Close();
                    }
                }
                Bank.Banks.Clear();
                this.cm.Portname = "NA";
                this.cm.CheckPort();
            }
            catch (Exception ex)
            {
                this.lblInfo.Text = "ReDetect Error:[ " + ex.Message + "]";
                this.lblInfo.Refresh();
            }
        }

        /// <summary>
        /// Stops itself first so CheckPort runs once per start.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            this.timer1.Enabled = false;
            this.timer1.Stop();
            this.cm.CheckPort();
        }


        /// <summary>
        /// Puts the window in its waiting state while a module is detected or read: tabs removed
        /// and hidden, labels reset and greyed, picture cleared, the four action buttons disabled.
        /// ReadPcSetup_Enable reverses it, except for the label texts and picture, and also
        /// re-enables the tab control that the error branches disable.
        /// </summary>
        private void ReadPcSetup_Disnable()
        {
            this.tabPcsetup.TabPages.Clear();
            this.lblVersion.Text = "Module:";
            this.lblVersion.Enabled = false;
            this.lblVersion.Refresh();
            this.lblFirwareVersion.Text = "Firmare Version:";
            this.lblFirwareVersion.Enabled = false;
            this.lblFirwareVersion.Refresh();
            this.pibModule.Image = null;
            this.pibModule.Refresh();
            this.btnAccept.Enabled = false;
            this.btnFirwareUpdate.Enabled = false;
            this.btnResetToDefault.Enabled = false;
            this.btnReDetect.Enabled = false;
            this.tabPcsetup.Visible = false;
        }
        private void ReadPcSetup_Enable()
        {
            this.lblVersion.Enabled = true;
            this.lblVersion.Refresh();
            this.lblFirwareVersion.Enabled = true;
            this.lblFirwareVersion.Refresh();
            this.btnAccept.Enabled = true;
            this.btnFirwareUpdate.Enabled = true;
            this.btnResetToDefault.Enabled = true;
            this.btnReDetect.Enabled = true;
            this.tabPcsetup.Visible = true;
            this.tabPcsetup.Enabled = true;
            this.tabPcsetup.Refresh();
        }

        /// <summary>
        /// Disables only the four action buttons around a write or boot load, leaving tabs and
        /// labels untouched; Action_Enable undoes it.
        /// </summary>
        private void Action_Disnable()
        {
            this.btnAccept.Enabled = false;
            this.btnFirwareUpdate.Enabled = false;
            this.btnResetToDefault.Enabled = false;
            this.btnReDetect.Enabled = false;
        }
        private void Action_Enable()
        {
            this.btnAccept.Enabled = true;
            this.btnFirwareUpdate.Enabled = true;
            this.btnResetToDefault.Enabled = true;
            this.btnReDetect.Enabled = true;
        }
        

        /// <summary>
        /// Picks a fallback table for the current module: among CA_table files whose full path
        /// contains the module name past its first character, the greatest by culture-sensitive
        /// comparison, or "NA" when none matches or listing fails. The comparison is textual, so
        /// "ABC_9.txt" wins over "ABC_10.txt".
        /// </summary>
        private string GetPCSetupOldConfig()
        {
            try
            {

                string[] ss = System.IO.Directory.GetFiles(System.Windows.Forms.Application.StartupPath + "\\CA_table\\");
                string s1 = "NA";
                for (int i = 0; i < ss.Length; i++)
                {
                    if (ss[i].IndexOf(cm.Module) > 0)
                    {
                        if (s1 == "NA") s1 = ss[i];
                        if (s1.CompareTo(ss[i]) < 0)
                        {
                            s1 = ss[i];
                        }
                    }
                }
                return s1;
            }
            catch (Exception)
            {
                return "NA";
            }
            
        }




        /// <summary>
        /// Runs once after load: attaches the download handler, disables the window, checks the FTP
        /// server and kills the first running updater process it finds. When the server answers and
        /// CheckApp returns true, the method stops there without starting detection; otherwise
        /// timer1 starts port detection a second later. The current version passed to CheckApp is
        /// read from lblAppVersion's text.
        /// </summary>
        private void timerCheckApp_Tick(object sender, EventArgs e)
        {
            this.timerCheckApp.Stop();
            this.timerCheckApp.Enabled = false;
            // This timer stops itself, so the handler is attached only once.
            ftpClient.DownLoadStep += new FtpHelp.DownLoadFileStepHandle(ftpClient_DownLoadStep);
            this.ReadPcSetup_Disnable();
            this.lblInfo.Text = "Check App  version...";
            if (!ftpClient.CheckFtpServer())
            {                
                isRunFtpOk = false;
                MessageBox.Show("Computer is not connected to the network may not be up to date");
            }
            else
            {
                isRunFtpOk = true;
            }
            System.Diagnostics.Process pp = null;
            System.Diagnostics.Process[] pps = System.Diagnostics.Process.GetProcesses();
            for (int i = 0; i < pps.Length; i++)
            {
                pp = pps[i];
                if ((pp.ProcessName == "AutoUpdate-GalneTor") || (pp.ProcessName == "AutoUpdate-GalneTor.exe"))
                {
                    pp.Kill();                    
                    break;
                }
            }
            if (isRunFtpOk)
            {
                string appPath = Application.StartupPath+"\\";
                if (ftpClient.CheckApp(appPath, this.lblAppVersion.Text.Replace("AP Version: ", "")))
                {

                    return;
                }                
            }
            this.timer1.Enabled = true;
            this.timer1.Start();
        }

        /// <summary>
        /// Sends a no-sale clear only for a detected PIC module whose status showed yellow (status
        /// 1); the button stays disabled and shows "..." until the CLEARE_NOSALE branch answers.
        /// </summary>
        private void btnNoSaleStatus_Click(object sender, EventArgs e)
        {
            
            if (this.cm.Portname == "NA") return;
            if (this.cm.ModuleType != ProtocolType.PIC) return;
            if (this.btnNoSaleStatus.BackColor != System.Drawing.Color.Yellow) return;
            ((PIC)this.cm).ClearNoSale();
            this.btnNoSaleStatus.Enabled = false;
            this.btnNoSaleStatus.Text = "...";
            this.btnNoSaleStatus.Refresh();
        }

        /// <summary>
        /// Runs once, five seconds after a successful clear: closes the PIC port, returns the
        /// button to its grey "No Sale" state, then calls DisCom and CheckSpcialPort. Other
        /// protocols return without changes, and any exception is swallowed.
        /// </summary>
        private void timerRetSetPIC_Tick(object sender, EventArgs e)
        {
            this.timerRetSetPIC.Stop();
            this.timerRetSetPIC.Enabled = false;
            try
            {
                if (this.cm.ModuleType != ProtocolType.PIC) return;
                if (this.cm.Com.IsOpen)
                {
                    this.cm.Com.Close();
                }
                this.btnNoSaleStatus.Text = "No Sale";
                this.btnNoSaleStatus.BackColor = System.Drawing.Color.Gray;
                this.btnNoSaleStatus.Refresh();
                ((PIC)this.cm).DisCom();
                ((PIC)this.cm).CheckSpcialPort();               
            }
            catch
            {


            }

        }

    }


}
