/*
 * Watches two request folders for JSON files and answers each with a JSON file in a matching
 * response folder. Files in the ECR request folder become fixed-width text commands that go out
 * over a serial port through ecr32.dll. The reply is polled for, cut into named fields and written
 * to the res folder. Files in the other folder go to OctopusPayment.Connect on a worker thread,
 * and the result is written under the request's file name. The constructor runs init, which reads
 * settings and creates folders, before the watchers start in CreateHandle. The static isUsing flag
 * and octopusPayment.isUsing let one request run at a time per channel.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Drawing;
using System.Configuration;
using System.Text.RegularExpressions;
using System.Threading;
using System.ComponentModel;

using Pritebex.Payment.Octopus;

namespace Pritebex.Printing
{
    public partial class MainForm : Form
    {
        #region Octopus KS
        /// <summary>
        /// Created in init and shared between the UI thread, which reads and sets isUsing and
        /// interrupt, and the worker threads that run Init and Connect.
        /// </summary>
        private OctopusPayment octopusPayment;
        /// <summary>
        /// The thread of the most recently started request. A later request replaces it, and the
        /// result callback checks it before writing.
        /// </summary>
        private Thread octoThread = null;
        #endregion

        #region ECR

        string DefaultPrinter = "";
        int RetryTimes = 5;

        /// <summary>
        /// init overwrites these defaults with app settings even when a key is absent. In that case
        /// the value becomes null, which adds nothing when concatenated into a request.
        /// </summary>
        string EDC_Settlement_Password = "000000";
        string CUP_Settlement_Password = "FFFFFF";
        string CUP_Void_Password = "0000FF";

        /// <summary>
        /// Read from the isDev setting in init. When true, every amount sent to the terminal is
        /// forced to 1 and each log line is also shown in messageBox.
        /// </summary>
        Boolean isDev = true;

        /// <summary>
        /// Each value is the ASCII code of the one character that starts both a request and the
        /// terminal's reply: 0x30 is '0', 0x61 is 'a' and 0x70 is 'p'. Connect2ECR and sendRequest
        /// map that character back to a member through Enum.ToObject.
        /// </summary>
        enum serviceType : int
        {
            EDC_Sales = 0x30, // Sends a sale request to the EFT terminal
            EDC_EPS = 0x35, // EDC_EPS_Sales
            EDC_Request_Sales_Total = 0x3F, // Request sales total
            EDC_Refund = 0x32, // Sends a Refund request to the EFT terminal
            EDC_EPS_Void = 0x33,
            EDC_Settlement = 0x40, // Sends a Settlement request to the EFT terminal
            CUP_Sales = 0x61, // Sends a Union Pay sale request to the EFT terminal
            CUP_BatchNumber = 0x67, // Sends a Batch number request to the EFT terminal
            CUP_Settlement = 0x66, // CUP_Settlement
            CUP_Refund = 0x6C, // Sends a Union Pay Refund request to the EFT terminal
            CUP_Trace = 0x6A, // Sends a CUP_Trace request to the EFT terminal
            CUP_Void = 0x64, // Sends a VOID request to the EFT terminal
            CUP_EPS_Sales = 0x4A, // CUP_EPS_Sales
            CUP_EPS_Void = 0x4F, // CUP_EPS_Void

            Pending=0x70 //p 可能响应很久 1分钟等待
        };
        /// <summary>
        /// Connect2ECR treats a return of 1 from OpenConnection as an open port. sendRequest reads
        /// a reply only when ReceiveStatus returns 1.
        /// </summary>
        [DllImport("ecr32.dll")]
        public static extern Int16 OpenConnection(String Port, String Param);
        [DllImport("ecr32.dll")]
        public static extern Int16 CloseConnection();
        [DllImport("ecr32.dll")]
        public static extern Int32 SendComm(Byte[] Buff, int length);
        /// <summary>
        /// The DLL writes the reply text into the StringBuilder supplied by the caller. sendRequest
        /// gives it a fresh builder of capacity 256 on each poll.
        /// </summary>
        [DllImport("ecr32.dll")]
        public static extern Int32 ReceiveComm(
                            [Out] StringBuilder dBuff);
        [DllImport("ecr32.dll")]
        public static extern Int16 ReceiveStatus();
        [DllImport("ecr32.dll")]
        public static extern Int16 SendStatus();

        /// <summary>
        /// A number only, because Connect2ECR prefixes it with "COM"; for example "1" opens "COM1".
        /// </summary>
        string COM_Port = "1";
        /// <summary>
        /// Built in init as the ecr_Path setting, a backslash, then till_name. The req, req\backup,
        /// res and res\backup folders hang below it.
        /// </summary>
        string ecrPath = "";
        /// <summary>
        /// The number of one-second polls sendRequest makes before giving up, so 180 waits about
        /// three minutes. The ecr_Timeout setting overrides it.
        /// </summary>
        int ecrTimeout = 180;

        #endregion


        /// <summary>
        /// init runs here, before any window handle exists, so settings and folders are ready
        /// before CreateHandle starts the file watchers.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            this.Text = "RARe Payment";
            notifyIcon1.Text = "RARe Payment";
            // When the user closes a balloon tip, the tray icon is hidden and disposed.
            notifyIcon1.BalloonTipClosed += (sender, e) => {
                                             var thisIcon = (NotifyIcon)sender;
                                             thisIcon.Visible = false;
                                             thisIcon.Dispose();
            };
              
            init();
        }

        /// <summary>
        /// Each close stage clears and hides the tray icon so it does not stay in the notification
        /// area after the process ends.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            notifyIcon1.Icon = null;
            notifyIcon1.Visible = false;
        }

        /// <summary>
        /// This runs before base.OnFormClosed raises FormClosed, whose handler ends the process
        /// with Environment.Exit.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            notifyIcon1.Icon = null;
            notifyIcon1.Visible = false;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            notifyIcon1.Icon = null;
            notifyIcon1.Visible = false;
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            base.OnHandleDestroyed(e);
            notifyIcon1.Icon = null;
            notifyIcon1.Visible = false;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            notifyIcon1.Icon = null;
            notifyIcon1.Visible = false;
        }


        /// <summary>
        /// Reads settings and creates the folders for both channels. An exception here is logged
        /// and rethrown, so the constructor fails and no form is shown.
        /// </summary>
        private void init()
        {
            try
            {
                #region ECR
                // Get Data From Config
                EDC_Settlement_Password = ConfigurationManager.AppSettings["EDC_Settlement_Password"];
                CUP_Settlement_Password = ConfigurationManager.AppSettings["CUP_Settlement_Password"];
                CUP_Void_Password = ConfigurationManager.AppSettings["CUP_Void_Password"];
                COM_Port = ConfigurationManager.AppSettings["COM_Port"];
                // The timeout is replaced only when the key exists. A non-numeric value throws
                // FormatException, which the catch below logs and rethrows.
                if (ConfigurationManager.AppSettings["ecr_Timeout"] != null)
                {
                    ecrTimeout = Convert.ToInt32(ConfigurationManager.AppSettings["ecr_Timeout"]);
                }
                // Convert.ToBoolean returns false for a null string, so a missing isDev key turns
                // dev mode off.
                isDev = Convert.ToBoolean(ConfigurationManager.AppSettings["isDev"]);

                // ecrPath starts empty, so after these two lines it is exactly ecr_Path, a
                // backslash and till_name.
                ecrPath += ConfigurationManager.AppSettings["ecr_Path"];
                ecrPath += "\\" + ConfigurationManager.AppSettings["till_name"];

                // Each folder is checked on its own. Directory.CreateDirectory also creates any
                // missing parents, so req is created on the way to req\backup if needed.
                string reqPath = ecrPath + "\\req";
                if (!Directory.Exists(reqPath))
                {
                    Directory.CreateDirectory(reqPath);
                }
                string reqBackupPath = ecrPath + "\\req\\backup";
                if (!Directory.Exists(reqBackupPath))
                {
                    Directory.CreateDirectory(reqBackupPath);
                }
                string resPath = ecrPath + "\\res";
                if (!Directory.Exists(resPath))
                {
                    Directory.CreateDirectory(resPath);
                }
                string resBackupPath = ecrPath + "\\res\\backup";
                if (!Directory.Exists(resBackupPath))
                {
                    Directory.CreateDirectory(resBackupPath);
                }
                #endregion


                #region Octopus KS
                // BasePath must be set before CreateDirectory, which builds the folders below it.
                // AlertMsgLang is changed only when its setting is present.
                octopusPayment = new OctopusPayment();
                octopusPayment.BasePath = ConfigurationManager.AppSettings["octopus_Path"]
                                          + "\\" + ConfigurationManager.AppSettings["till_name"];
                if (ConfigurationManager.AppSettings["octopus_alert_msg_lang"] != null)
                {
                    octopusPayment.AlertMsgLang = Convert.ToInt32(ConfigurationManager.AppSettings["octopus_alert_msg_lang"]);
                }
                octopusPayment.CreateDirectory();

                // Routes the payment object's progress messages into this form's log file.
                octopusPayment.ProcessLog += OctopusPayment_ProcessLog;
                #endregion


            }
            catch (Exception e)
            {
                writeLog(e.ToString());
                throw;
            }
        }




        /// <summary>
        /// Can run on any thread, because writeLog serialises file access and msgAppend marshals to
        /// the UI thread.
        /// </summary>
        private void OctopusPayment_ProcessLog(object sender, String msg)
        {
            writeLog(msg);
        }






        /// <summary>
        /// Watches req for new *.json files. Only Created is handled, so rewriting a file that
        /// already exists raises no request. The events arrive on thread-pool threads, and
        /// FileOnChange marshals them to the UI thread.
        /// </summary>
        private void PaymentService()
        {
            FileSystemWatcher watcher = new FileSystemWatcher();

            string requestPath = ecrPath + "\\req";
            if (!Directory.Exists(requestPath))
            {
                Directory.CreateDirectory(requestPath);
            }
            // The folder is created first when missing, because setting Path on a folder that does
            // not exist throws ArgumentException.
            watcher.Path = requestPath;
            watcher.Filter = "*.json";
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;

            watcher.Created += new FileSystemEventHandler(FileOnChange);
            watcher.EnableRaisingEvents = true;

        }



        /// <summary>
        /// Starts octopusPayment.Init on its own STA thread and turns on the request watcher
        /// without waiting for Init to finish. A file that arrives early is therefore dispatched
        /// while Init may still be running.
        /// </summary>
        private void OctopusPaymentService()
        {
            Thread t = new Thread(delegate ( )
            {
                octopusPayment.Init();
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();

            FileSystemWatcher watcher = new FileSystemWatcher
            {
                Path = octopusPayment.ReqPath
            };
            watcher.Filter = "*.json";
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
            
            watcher.Created += new FileSystemEventHandler(OctopusFileOnChange);
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// The watchers start only once the handle exists, because both handlers drop events while
        /// IsHandleCreated is false and need the handle for Invoke.
        /// </summary>
        protected override void CreateHandle()
        {
            base.CreateHandle();
            PaymentService();
            OctopusPaymentService();
        }

        /// <summary>
        /// A right click on the status strip calls buildStatusMenuStrip, and other buttons are
        /// ignored.
        /// </summary>
        private void statusStrip_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                buildStatusMenuStrip();
            }
        }

        private void buildStatusMenuStrip()
        {
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
        }

        private void MainForm_Activated(object sender, EventArgs e)
        {
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {

        }





















        #region ECR 

        /// <summary>
        /// Cuts an EDC sale or refund reply into fixed-width fields, with index 0 holding the
        /// command character. For example, Amount is the 12 characters at 17 to 28. The last field
        /// ends at index 184, so a shorter reply throws ArgumentOutOfRangeException, which is
        /// logged and rethrown to sendRequest. Values keep their padding.
        /// </summary>
        JObject getDetailInObjectByEDC_Sales(StringBuilder ss)
        {
            JObject result = new JObject();
            try
            {
                result["ECR_Ref"] = ss.ToString().Substring(1, 16);
                result["Amount"] = ss.ToString().Substring(17, 12);
                result["Tips"] = ss.ToString().Substring(29, 12);
                result["Resp_Code"] = ss.ToString().Substring(41, 2);
                result["Resp_Text"] = ss.ToString().Substring(43, 20);
                result["DateTime"] = ss.ToString().Substring(63, 12);
                result["Card_Type"] = ss.ToString().Substring(75, 10);
                result["Card_No"] = ss.ToString().Substring(85, 19);
                result["Expiry_Date"] = ss.ToString().Substring(104, 4);
                result["Card_Holder"] = ss.ToString().Substring(108, 23);
                result["Terminal_Number"] = ss.ToString().Substring(131, 8);
                result["Merchant_Number"] = ss.ToString().Substring(139, 15);
                result["Trace_Number"] = ss.ToString().Substring(154, 6);
                result["Batch_Number"] = ss.ToString().Substring(160, 6);
                result["Approval_Code"] = ss.ToString().Substring(166, 6);
                result["Retrieval_Reference"] = ss.ToString().Substring(172, 12);
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
                throw;
            }
            finally
            {
                GC.Collect();
            }
            return result;
        }


        /// <summary>
        /// Same layout as the EDC sale up to Expiry_Date, but with no Card_Holder. Terminal_Number
        /// therefore starts at 108 instead of 131, and the reply must be at least 161 characters.
        /// </summary>
        JObject getDetailInObjectByCUP_Sales(StringBuilder ss)
        {
            JObject result = new JObject();
            try
            {
                result["ECR_Ref"] = ss.ToString().Substring(1, 16);
                result["Amount"] = ss.ToString().Substring(17, 12);
                result["Tips"] = ss.ToString().Substring(29, 12);
                result["Resp_Code"] = ss.ToString().Substring(41, 2);
                result["Resp_Text"] = ss.ToString().Substring(43, 20);
                result["DateTime"] = ss.ToString().Substring(63, 12);
                result["Card_Type"] = ss.ToString().Substring(75, 10);
                result["Card_No"] = ss.ToString().Substring(85, 19);
                result["Expiry_Date"] = ss.ToString().Substring(104, 4);
                result["Terminal_Number"] = ss.ToString().Substring(108, 8);
                result["Merchant_Number"] = ss.ToString().Substring(116, 15);
                result["Trace_Number"] = ss.ToString().Substring(131, 6);
                result["Batch_Number"] = ss.ToString().Substring(137, 6);
                result["Approval_Code"] = ss.ToString().Substring(143, 6);
                result["Retrieval_Reference"] = ss.ToString().Substring(149, 12);
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
                throw;
            }
            finally
            {
                GC.Collect();
            }
            return result;
        }


        /// <summary>
        /// Resp_Code here is three characters at 41, so every later field moves one place to the
        /// right. Characters 76 to 85 are skipped, so Card_No starts at 86. The reply must reach
        /// index 126.
        /// </summary>
        JObject getDetailInObjectByEDC_EPS_Sales(StringBuilder ss)
        {
            JObject result = new JObject();
            try
            {
                result["ECR_Ref"] = ss.ToString().Substring(1, 16);
                result["Amount"] = ss.ToString().Substring(17, 12);
                result["Tips"] = ss.ToString().Substring(29, 12);
                result["Resp_Code"] = ss.ToString().Substring(41, 3);
                result["Resp_Text"] = ss.ToString().Substring(44, 20);
                result["DateTime"] = ss.ToString().Substring(64, 12);
                result["Card_No"] = ss.ToString().Substring(86, 19);
                result["Merchant_Number"] = ss.ToString().Substring(105, 9);
                result["Batch_Number"] = ss.ToString().Substring(114, 3);
                result["Terminal_Number"] = ss.ToString().Substring(117, 3);
                result["Trace_Number"] = ss.ToString().Substring(120, 6);
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
                throw;
            }
            finally
            {
                GC.Collect();
            }
            return result;
        }


        /// <summary>
        /// Settlement replies have no reference or amount, so Resp_Code follows the command
        /// character at index 1. Batch_Upload is the single character at 23.
        /// </summary>
        JObject getDetailInObjectByEDC_CUP_Settlement(StringBuilder ss)
        {
            JObject result = new JObject();
            try
            {
                result["Resp_Code"] = ss.ToString().Substring(1, 2);
                result["Resp_Text"] = ss.ToString().Substring(3, 20);
                result["Batch_Upload"] = ss.ToString().Substring(23, 1);
            }
            catch (Exception e)
            {
                writeLog(e.ToString());
                throw;
            }
            finally
            {
                GC.Collect();
            }
            return result;
        }

        /// <summary>
        /// Sends one command and polls once a second for the reply. It returns a JObject whose
        /// responseCode is "1" on success and "0" on failure or timeout, with the raw reply in
        /// detail and parsed fields in detailInObject where the reply type has a parser.
        /// </summary>
        JObject sendRequest(String requestString)
        {
            JObject result = new JObject();
            try
            {

                bool loop = true;
                short status = 0;
                int polls = 0;


                // Both the bytes and their count come from the same Encoding.Default conversion,
                // the system ANSI code page, so the length passed matches the buffer.
                SendComm(System.Text.Encoding.Default.GetBytes(requestString), System.Text.Encoding.Default.GetBytes(requestString).Length);

                StringBuilder ss = new StringBuilder();

                /* 響應 start */ 
                while (loop)
                {
                    // Polls once a second; the loop ends when a reply of a handled type arrives,
                    // or after ecrTimeout polls with responseCode "0", so a silent terminal does
                    // not hold the port.
                    if (++polls > ecrTimeout)
                    {
                        result["responseCode"] = "0";
                        break;
                    }
                    Thread.Sleep(1000);
                    // Room for the longest reply, the 184-character EDC sale.
                    ss = new StringBuilder(256);
                    // A status other than 1 leaves the builder unread, and the loop just waits
                    // another second. Every non-zero status is logged.
                    status = ReceiveStatus();

                    if (status != 0)
                    {
                        writeLog("ReceiveStatus:" + status);
                    }

                    if (status == 1)
                    {
                        Int32 ret = 0;
                        ret = ReceiveComm(ss);
                        writeLog("ReceiveComm:" + ret);
                        writeLog("ReceiveComm ss:" + ss);
                        // An empty reply makes Substring(0, 1) throw here. The exception is logged
                        // and rethrown to Connect2ECR.
                        writeLog("ReceiveComm type:" + ss.ToString().Substring(0, 1));

                        // A reply starting with 'X' ends the request at once as a failure.
                        if (ss.ToString().Substring(0, 1) == "X")
                        {
                            result["responseCode"] = "0";
                            loop = false;
                            break;
                        }

                        // char.Parse turns the one-character string into its char, and its code
                        // becomes a serviceType; for example "0…" gives 0x30, EDC_Sales. Codes
                        // with no named member still cast, fall to default and keep the loop
                        // polling.
                        serviceType type = (serviceType)Enum.ToObject(typeof(serviceType), (UInt16)char.Parse(ss.ToString().Substring(0, 1)));
                        switch (type)
                        {
                            // The loop goes on after a 'p' reply, but each poll still counts
                            // toward ecrTimeout, so a pending wait is bounded too.
                            case serviceType.Pending:
                                //等待響應 pending service
                                break;

                            // Settlement replies count as success whatever their response code,
                            // which stays visible in detailInObject.
                            case serviceType.CUP_Settlement:
                            case serviceType.EDC_Settlement:
                                result["responseCode"] = "1";
                                result["detail"] = ss.ToString();
                                result["detailInObject"] = JObject.FromObject(getDetailInObjectByEDC_CUP_Settlement(ss));
                                loop = false;
                                break;

                            // The raw reply is always kept in detail. Only the two-character code
                            // "00" at index 41 makes the request succeed and adds the parsed
                            // fields.
                            case serviceType.EDC_Sales:
                            case serviceType.EDC_Refund:
                                result["detail"] = ss.ToString();
                                if (ss.ToString().Substring(41, 2) == "00")
                                {
                                    result["responseCode"] = "1";
                                    result["detailInObject"] = JObject.FromObject(getDetailInObjectByEDC_Sales(ss));
                                }
                                else
                                {
                                    result["responseCode"] = "0";
                                }
                                loop = false;
                                break;

                            // These replies use a three-character code at 41, so success needs
                            // "000". Unlike the other branches, detail is not set here.
                            case serviceType.EDC_EPS:
                            case serviceType.EDC_EPS_Void:
                            case serviceType.CUP_EPS_Sales:
                            case serviceType.CUP_EPS_Void:
                                if (ss.ToString().Substring(41, 3) == "000")
                                {
                                    result["responseCode"] = "1";
                                    result["detailInObject"] = JObject.FromObject(getDetailInObjectByEDC_EPS_Sales(ss));
                                }
                                else
                                {
                                    result["responseCode"] = "0";
                                }
                                loop = false;
                                break;

                            case serviceType.CUP_Sales:
                            case serviceType.CUP_Refund:
                            case serviceType.CUP_Void:
                                result["detail"] = ss.ToString();
                                if (ss.ToString().Substring(41, 2) == "00")
                                {
                                    result["responseCode"] = "1";
                                    result["detailInObject"] = JObject.FromObject(getDetailInObjectByCUP_Sales(ss));
                                }
                                else
                                {
                                    result["responseCode"] = "0";
                                }
                                loop = false;
                                break;

                            // These replies are passed back raw with responseCode "1" and no
                            // parsing.
                            case serviceType.CUP_BatchNumber:
                            case serviceType.CUP_Trace:
                            case serviceType.EDC_Request_Sales_Total:
                                result["responseCode"] = "1";
                                result["detail"] = ss.ToString();
                                // 結束循環
                                loop = false;
                                break;

                            default:
                                break;
                        }
                    }
                }
                /* 響應 end */

            }
            catch (Exception e)
            {
                writeLog(e.ToString());
                throw;
            }
            finally
            {
                GC.Collect();
            }
            return result;
        }


        /// <summary>
        /// Runs on a worker thread for one request. It builds the command from jo's service
        /// character and opens the port at 9600 baud, 8 data bits, no parity and 1 stop bit. If the
        /// port opened and a command was built, it sends it. The response goes to res as
        /// service_timestamp.json, then the port is closed and isUsing is cleared.
        /// </summary>
        void Connect2ECR(JObject jo)
        {
            Int16 ret = 0;
            Char service = '\0';
            // Copied back unchanged into every response, so the caller can match a response to its
            // request.
            String actionCode = (String)jo["actionCode"];


            JObject result = null;
            String request = "";


            try
            {
                // A missing or longer service throws here, inside try, so finally still frees the port.
                service = char.Parse((String)jo["service"]);
                // Prepare request information
                String _12BytesOfZero = "000000000000";
                int amount = 1;
                string ecr_Ref = "";
                string seq = "";
                string traceNumber = "";

                // 打開端口
                ret = OpenConnection("COM" + COM_Port, "9600,n,8,1");
                // The port result is logged and checked only after the command is built, so a
                // closed port still leads to a failure response.
                writeLog("OpenConnection: " + ret);
                // switch by service (transaction type)
                serviceType type = (serviceType)Enum.ToObject(typeof(serviceType), (UInt16)service);
                switch (type)
                {
                    case serviceType.EDC_Sales:
                    case serviceType.EDC_Refund:
                    case serviceType.EDC_EPS:
                    case serviceType.CUP_Sales:
                        // The amount is in whole units and is sent in hundredths. For example 12
                        // gives 1200, padded to "000000001200". The command is 1 + 16 + 12 + 12 =
                        // 41 characters long.
                        amount = Convert.ToInt32(jo["amount"]) * 100;

                        if (isDev == true)
                        {
                            amount = 1;
                        }

                        seq = (string)jo["seq"];
                        // The ECR reference is today's yyMMdd followed by seq, parsed as a number and
                        // zero-padded to 16 digits. For example 240315 + "12" gives
                        // "0000000024031512".
                        ecr_Ref = DateTime.Now.ToString("yyMMdd") + seq;
                        // A seq with non-digits makes Convert.ToInt64 throw FormatException here,
                        // and the catch below handles it.
                        writeLog(Convert.ToInt64(ecr_Ref).ToString("0000000000000000"));
                        request = service
                                + Convert.ToInt64(ecr_Ref).ToString("0000000000000000")
                                + amount.ToString("000000000000")
                                + _12BytesOfZero;
                        break;

                    // Query commands are just the single command character.
                    case serviceType.EDC_Request_Sales_Total:
                        request = service.ToString();
                        break;

                    // The command character, a fixed text and the configured settlement password.
                    case serviceType.EDC_Settlement:
                        request = service + "HANG_SENG " + EDC_Settlement_Password;
                        break;

                    case serviceType.CUP_Settlement:
                        request = service + "HANG_SENG " + CUP_Settlement_Password;
                        break;

                    case serviceType.CUP_BatchNumber:
                    case serviceType.CUP_Trace:
                        request = service.ToString();
                        break;

                    // Built like a sale, with the CUP void password appended. seq is not stored
                    // here, so the response has no seq field.
                    case serviceType.CUP_Refund:
                        amount = Convert.ToInt32(jo["amount"]) * 100;

                        if (isDev == true)
                        {
                            amount = 1;
                        }

                        ecr_Ref = DateTime.Now.ToString("yyMMdd") + (string)jo["seq"];
                        writeLog(Convert.ToInt64(ecr_Ref).ToString("0000000000000000"));
                        request = service
                                + Convert.ToInt64(ecr_Ref).ToString("0000000000000000")
                                + amount.ToString("000000000000")
                                + _12BytesOfZero
                                + CUP_Void_Password;
                        break;

                    // The trace number from the request, the void password and a trailing "a".
                    case serviceType.CUP_Void:
                        traceNumber = (String)jo["traceNumber"];
                        request = service + traceNumber + CUP_Void_Password + "a";
                        break;

                    // The trace number alone follows the command character.
                    case serviceType.EDC_EPS_Void:
                        traceNumber = (String)jo["traceNumber"];
                        request = service + traceNumber;
                        break;

                    // An unknown service leaves request empty, which leads to the failure response
                    // below. The port opened above is still closed in finally.
                    default:
                        break;
                }


                // ret is 1 only when OpenConnection succeeded, and an empty request means no
                // branch above matched.
                if (ret == 1 && request != "")
                {
                    writeLog(request);
                    result = sendRequest(request);

                    // Every response gets the date, the command character and the actionCode. seq
                    // is added only for the four sale-type services that set it.
                    result["date"] = DateTime.Now.ToString("yyyyMMdd");
                    result["commandCode"] = service.ToString();
                    if (seq != "")
                    {
                        result["seq"] = seq;
                    }
                    writeLog("successRequest");
                    result["actionCode"] = actionCode;
                }
                else
                {
                    // Without a usable port or command, a response with responseCode "0" is still
                    // written so the caller gets a reply.
                    writeLog("failRequest");
                    result = new JObject();
                    result["date"] = DateTime.Now.ToString("yyyyMMdd");
                    result["actionCode"] = actionCode;
                    result["responseCode"] = "0";
                }




                GC.Collect();
            }
            catch (Exception k)
            {
                // Not rethrown: nothing above this worker thread would catch it.
                writeLog(k.ToString());
            }
            finally
            {
                // The file name is the service character and a second-resolution timestamp, so two
                // results for the same service in one second share a name and the second
                // overwrites the first. If an exception came before result was set, result is
                // still null and no file is written.
                string responsePath = ecrPath + "\\res\\" + service.ToString()
                                                + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".json";
                ret = CloseConnection();
                Thread.Sleep(500);
                writeJSON(responsePath, result);
                writeLog("closeConnection" + ret);
                // Cleared last, after the port is closed and the file is written, so the next
                // request cannot open the port while this one still holds it.
                isUsing = false;
            }

        }
        /// <summary>
        /// Writes the response as indented JSON, replacing any file with that name. A null result
        /// writes nothing.
        /// </summary>
        void writeJSON(string responsePath, JObject result)
        {
            if (result != null)
            {
                using (StreamWriter w2 = new StreamWriter(responsePath, false))
                {
                    w2.WriteLine(result.ToString());
                    w2.Flush();
                    w2.Close();
                }
            }
        }




        /* File change on action (START) */
        delegate void ProcessFileCallback(string filename, string fullPath);
        delegate void FileOnChangeCallback(object sender, System.IO.FileSystemEventArgs e);

        /// <summary>
        /// Guards the single serial port: while a request is in flight, new request files are
        /// ignored. It is set on the UI thread and cleared on the worker thread, or on the UI thread
        /// when the worker never starts.
        /// </summary>
        static bool isUsing = false;

        /// <summary>
        /// On the UI thread, takes the isUsing flag, reads and parses the request file, deletes it,
        /// saves a backup copy and starts Connect2ECR on an STA worker. A file that arrives while a
        /// request is running is returned from unread and stays in req.
        /// </summary>
        private void ProcessFile(string filename, string fullPath)
        {
            if (this.IsHandleCreated)
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new FileOnChangeCallback(FileOnChange), new object[] { filename, fullPath });
                }
                else
                {
                    if (isUsing)
                    {
                        return;
                    }
                    isUsing = true;

                    try
                    {
                        // Created fires as soon as the file appears, and this pause comes before
                        // the read. It runs on the UI thread, so the form stops responding for
                        // half a second.
                        Thread.Sleep(500);
                        writeLog(fullPath);

                        JObject jo = null;

                        using (StreamReader sr = new StreamReader(fullPath))
                        {
                            String json = sr.ReadToEnd();
                            jo = JObject.Parse(json);
                            writeLog(jo.ToString());
                            sr.Close();
                            // The file is deleted after the reader is closed. If the read, parse
                            // or delete throws, the catch clears isUsing and no worker is started.
                            File.Delete(fullPath);
                        }


                        // The thread is created but started only after the backup is written, so a
                        // failed backup write leaves no worker running.
                        Thread t = new Thread(delegate ()
                        {
                            Connect2ECR(jo);
                        });
                        // The backup keeps the request file's own name and replaces an earlier
                        // backup with the same name.
                        using (StreamWriter w2 = new StreamWriter(ecrPath + "\\req\\backup\\" + filename, false))
                        {
                            w2.WriteLine(jo.ToString());
                            w2.Flush();
                            w2.Close();
                        }
                        t.SetApartmentState(ApartmentState.STA);
                        t.Start();
                    }
                    catch (Exception e)
                    {
                        // The worker never started, so the flag is cleared here for the next file.
                        writeLog(e.ToString());
                        isUsing = false;
                    }
                }
            }
        }

        /// <summary>
        /// Invoke blocks the watcher thread until the UI thread has handled the file. All
        /// ProcessFile work therefore runs on one thread, and the isUsing check and set cannot
        /// interleave.
        /// </summary>
        private void FileOnChange(object sender, FileSystemEventArgs e)
        {
            if (this.IsHandleCreated)
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new FileOnChangeCallback(FileOnChange), new object[] { sender, e });
                }
                else
                {
                    ProcessFile(e.Name, e.FullPath);
                }
            }
        }
        /* File change on action (END) */

        #endregion







        #region OctopusKS

        delegate void ProcessOctopusFileCallback(string filename, string fullPath);
        delegate void OctopusFileOnChangeCallback(object sender, System.IO.FileSystemEventArgs e);

        /// <summary>
        /// Works like ProcessFile for the payment folder. A file whose name matches the
        /// CancelIncomp pattern bypasses the busy check, so it can be taken while another request
        /// runs.
        /// </summary>
        private void ProcessOctopusFile(string filename, string fullPath)
        {
            if (this.IsHandleCreated)
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new OctopusFileOnChangeCallback(OctopusFileOnChange), new object[] { filename, fullPath });
                }
                else
                {
                    // The pattern is the enum member's name, an underscore, digits and ".json",
                    // matched ignoring case. It is not anchored, so the name only has to contain
                    // it.
                    Boolean isMatched = Regex.IsMatch(filename, OctopusPayment.ServiceType.CancelIncomp.ToString() + "_[0-9]+\\.json", RegexOptions.IgnoreCase);

                    if (isMatched == false
                        && octopusPayment.isUsing == true )
                    {
                        return;
                    }
                    octopusPayment.isUsing = true;

                    try
                    {
                        Thread.Sleep(500);
                        writeLog(fullPath);

                        JObject jo = null;
                        using (StreamReader sr = new StreamReader(fullPath) )
                        {
                            String json = sr.ReadToEnd();
                            jo = JObject.Parse(json);
                            writeLog(jo.ToString());
                            sr.Close();
                            File.Delete(fullPath);
                        }

                        // When a request is still running and this file is a cancel, the interrupt
                        // flag is set from a short separate thread. The cancel itself then starts
                        // its own worker below.
                        if(octoThread != null && octoThread.IsAlive == true)
                        {
                            if(isMatched == true)
                            {
                                Thread y = new Thread(delegate ()
                                {
                                    octopusPayment.interrupt = true;
                                });
                                y.SetApartmentState(ApartmentState.STA);
                                y.Start();
                            }
                        }

                        
                        // Writes the result to ResPath under the request's file name. The check
                        // reads octoThread when the callback runs, so it tests the most recently
                        // started thread.
                        OctopusPayment.callback_connect2Octopus callback = (JObject result) =>
                        {
                            if (octoThread.IsAlive == true)
                            {
                                string resPath = octopusPayment.ResPath + "\\" + filename;
                                writeJSON(resPath, result);
                            }
                        };


                        // Any exception from Connect is turned into an ERROR response under the
                        // same file name, so the till always gets a reply file. Connect resets
                        // octopusPayment.isUsing when it ends, on every path.
                        octoThread = new Thread(delegate ()
                        {
                            try
                            {
                                octopusPayment.Connect(jo, callback);
                            }
                            catch(Exception k)
                            {
                                JObject result = new JObject();
                                result["actionCode"] = (string)jo["actionCode"];
                                result["result"] = "ERROR";
                                result["msg"] = k.ToString();

                                string resPath = octopusPayment.ResPath + "\\" + filename;
                                writeJSON(resPath, result);

                                writeLog(k.ToString());
                            }
                        });

                        // The request is backed up under its own name before the worker starts,
                        // replacing any earlier backup with that name.
                        using (StreamWriter w2 = new StreamWriter(octopusPayment.ReqBackupPath + "\\" + filename, false))
                        {
                            w2.WriteLine(jo.ToString());
                            w2.Flush();
                            w2.Close();
                        }
                        octoThread.SetApartmentState(ApartmentState.STA);
                        octoThread.Start();

                    }
                    catch (Exception e)
                    {
                        // Busy only while a started request still runs.
                        writeLog(e.ToString());
                        octopusPayment.isUsing = octoThread != null && octoThread.IsAlive;
                    }
                }
            }
        }

        private void OctopusFileOnChange(object sender, FileSystemEventArgs e)
        {
            if (this.IsHandleCreated)
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new OctopusFileOnChangeCallback(OctopusFileOnChange), new object[] { sender, e });
                }
                else
                {
                    ProcessOctopusFile(e.Name, e.FullPath);
                }
            }
        }
        #endregion











        #region Log
        delegate void msgAppendCallBack(String message);
        /// <summary>
        /// Static, so every form instance and thread shares the one lock around the log file.
        /// </summary>
        static readonly object logLock = new object();

        /// <summary>
        /// Invoke makes a worker thread wait until the UI thread has appended the text. An
        /// exception from AppendText is logged and rethrown, and when the call comes from writeLog
        /// it ends in writeLog's empty catch.
        /// </summary>
        private void msgAppend(String message)
        {
            if (this.InvokeRequired)
            {
                msgAppendCallBack d = new msgAppendCallBack(msgAppend);
                this.Invoke(d, new object[] { message });
            }
            else
            {
                try
                {
                    messageBox.AppendText(message);
                }
                catch(Exception e)
                {
                    writeLog(e.ToString());
                    throw;
                }
            }
        }
        /// <summary>
        /// Appends a timestamped line to a daily file under a log folder relative to the working
        /// directory. The folder is created on first use.
        /// </summary>
        private void writeLog(string s)
        {
            if (!Directory.Exists("log"))
            {
                Directory.CreateDirectory("log");
            }
            try
            {
                // The ECR and Octopus threads log at once; one writer at a time opens the file.
                lock (logLock)
                {
                    // The file name comes from today's date in the _yyyy-MM-dd pattern plus
                    // _log.txt, so each day gets a new file.
                    using (StreamWriter w = File.AppendText("log/" + DateTime.Now.ToString("_yyyy-MM-dd") + "_log.txt"))
                    {
                        w.WriteLine(string.Format("{0} {1} : {2}", DateTime.Now.ToString("HH:mm:ss ffff"), DateTime.Now.ToLongDateString(), s));
                        w.Flush();
                        w.Close();
                    }
                }
                // The echo to the window happens outside the lock, so lines from different threads
                // may appear in a different order than in the file.
                if (isDev == true)
                {
                    msgAppend(string.Format("{0} {1} : {2}", DateTime.Now.ToString("HH:mm:ss ffff"), DateTime.Now.ToLongDateString(), s) + "\n");
                }
            }
            catch (Exception)
            {
                // A line that cannot be written is dropped; logging that failure would fail again.
            }
        }
        #endregion

        /// <summary>
        /// A left click on the tray icon toggles the form's visibility and flips between minimized
        /// and normal, and other buttons are ignored.
        /// </summary>
        private void notifyIcon1_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Visible = !Visible;
                WindowState = WindowState == FormWindowState.Minimized ? FormWindowState.Normal : FormWindowState.Minimized;
            }
        }

        /// <summary>
        /// Environment.Exit ends the whole process, including the watchers and any worker thread
        /// still talking to a terminal.
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            Environment.Exit(Environment.ExitCode);
        }


    }
}
