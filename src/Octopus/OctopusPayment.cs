/*
 * Sends deduct requests to the card reader's native library and hands each outcome to a callback
 * as a JSON object. Connect reads the service name from the request and copies its actionCode into
 * the result. For Deduct it converts the amount to cents and calls DeductValue, retrying every
 * half second while the reader answers no card or incomplete. It stops when the reader gives
 * another answer or when another thread sets interrupt. The finally block clears isUsing whatever
 * happens. alertMsg turns reader codes into text in the language set by AlertMsgLang, and writeLog
 * passes every message to the ProcessLog subscribers.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Pritebex.Payment.Octopus
{
    /// <summary>
    /// Runs the requests of the Octopus channel on the card reader, through the reader's library.
    /// </summary>
    public class OctopusPayment
    {
        public enum ServiceType
        {
            Deduct,
            CancelIncomp
        };

        /// <summary>
        /// Connect calls this once with the finished result, and only when nothing earlier in
        /// Connect has thrown.
        /// </summary>
        public delegate void callback_connect2Octopus(JObject result);
        public delegate void ProcessLogHandler(object sender, String msg);
        public event ProcessLogHandler ProcessLog;

        // Answers of the reader library: 0 is success, the others are its error codes.
        const int NoCard = 100032;
        const int Incomplete = 100019;
        const int InsufficientValue = 100024;

        /// <summary>
        /// Returns the library's status code, which Init only logs. The callers treat a logged 0 as
        /// a successful start.
        /// </summary>
        [DllImport("octopus_reader.dll")]
        public static extern Int32 InitReader();
        /// <summary>
        /// Takes the amount in cents and fills cardNo and remain (also in cents) from the card. It
        /// returns 0 on success or one of the codes above.
        /// </summary>
        [DllImport("octopus_reader.dll")]
        public static extern Int32 DeductValue(Int32 cents, [Out] StringBuilder cardNo, out Int32 remain);

        public String BasePath = "";
        /// <summary>
        /// The separators are backslashes appended to BasePath, so on Windows these are req,
        /// req\backup and res nested under BasePath.
        /// </summary>
        public String ReqPath { get { return BasePath + "\\req"; } }
        public String ReqBackupPath { get { return BasePath + "\\req\\backup"; } }
        public String ResPath { get { return BasePath + "\\res"; } }

        // 0 Chinese, 1 English
        public int AlertMsgLang = 0;

        public bool isUsing = false;
        /// <summary>
        /// volatile, so the retry loop in Connect sees a write from another thread at its next
        /// check. Deduct resets it to false on entry, so a cancel set before a deduct starts is
        /// discarded.
        /// </summary>
        public volatile bool interrupt = false;

        /// <summary>
        /// Each folder is created only if it is missing. Creating req\backup would also create req,
        /// so the order matters only for the existence checks.
        /// </summary>
        public void CreateDirectory()
        {
            if (!Directory.Exists(ReqPath))
            {
                Directory.CreateDirectory(ReqPath);
            }
            if (!Directory.Exists(ReqBackupPath))
            {
                Directory.CreateDirectory(ReqBackupPath);
            }
            if (!Directory.Exists(ResPath))
            {
                Directory.CreateDirectory(ResPath);
            }
        }

        public void Init()
        {
            // On success this logs "Octopus Init: 0", which is the line the startup checks wait
            // for.
            writeLog("Octopus Init: " + InitReader());
        }

        public void Connect(JObject jo, callback_connect2Octopus callback)
        {
            try
            {
                // Enum.Parse throws for a name that is not in ServiceType, and the cast gives null
                // for a missing service, which also throws. In both cases the exception leaves
                // Connect without a callback, and only the finally block runs.
                ServiceType service = (ServiceType)Enum.Parse(typeof(ServiceType), (String)jo["service"]);
                JObject result = new JObject();
                result["actionCode"] = (String)jo["actionCode"];

                switch (service)
                {
                    case ServiceType.Deduct:
                        interrupt = false;
                        // The amount is read as decimal before scaling: "12.5" gives 12.5 × 100 =
                        // 1250 cents. Math.Round on a decimal rounds halves to even, so 0.125
                        // gives 12.5, which rounds to 12.
                        Int32 cents = (Int32)Math.Round(Convert.ToDecimal(jo["amount"]) * 100);
                        // The buffer's capacity of 32 is the space the library gets to write the
                        // card number into.
                        StringBuilder cardNo = new StringBuilder(32);
                        Int32 remain = 0;
                        Int32 ret = DeductValue(cents, cardNo, out remain);
                        writeLog("DeductValue " + cents + ": " + ret);

                        // No card on the reader, or a deduct that did not complete: ask again
                        // every half second until it ends or the request is cancelled.
                        while ((ret == NoCard || ret == Incomplete) && !interrupt)
                        {
                            writeLog(alertMsg(ret));
                            Thread.Sleep(500);
                            ret = DeductValue(cents, cardNo, out remain);
                            writeLog("DeductValue " + cents + ": " + ret);
                        }

                        // Success is tested first, so a deduct that succeeds on the same try a
                        // cancel arrives still reports SUCCESS.
                        if (ret == 0)
                        {
                            result["result"] = "SUCCESS";
                            result["cardNo"] = cardNo.ToString();
                            // Cents go back to currency units: 1250 gives 12.5, and a remain of
                            // 8750 gives 87.5.
                            result["amount"] = cents / 100m;
                            result["remain"] = remain / 100m;
                        }
                        else if (interrupt)
                        {
                            // This branch is reached whenever ret is not 0 and interrupt is set,
                            // including a non-retry error that arrives after a cancel.
                            result["result"] = "CANCEL";
                        }
                        else
                        {
                            result["result"] = "FAIL";
                            result["errorCode"] = ret;
                            result["msg"] = alertMsg(ret);
                            writeLog(alertMsg(ret));
                        }
                        break;

                    case ServiceType.CancelIncomp:
                        result["result"] = "SUCCESS";
                        break;

                    // Enum.Parse also accepts numeric strings, so a service such as "7" parses to
                    // an undefined value that ends up here.
                    default:
                        throw new ArgumentException("Unknown Octopus service: " + service);
                }

                callback(result);
            }
            finally
            {
                // Runs whether the parse, the deduct or the callback throws, so the reader is
                // never left marked busy.
                isUsing = false;
            }
        }

        /// <summary>
        /// AlertMsgLang 1 gives English and any other value gives Chinese. Codes not listed here
        /// carry their number, so 5 becomes "Reader error 5".
        /// </summary>
        String alertMsg(int code)
        {
            switch (code)
            {
                case NoCard:
                    return AlertMsgLang == 1 ? "Please place the card on the reader" : "請拍卡";
                case Incomplete:
                    return AlertMsgLang == 1 ? "Transaction incomplete, please place the same card again" : "交易未完成，請再次拍同一張卡";
                case InsufficientValue:
                    return AlertMsgLang == 1 ? "Insufficient value" : "餘額不足";
                default:
                    return AlertMsgLang == 1 ? "Reader error " + code : "讀寫器錯誤 " + code;
            }
        }

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        void writeLog(String msg)
        {
            if (ProcessLog != null)
            {
                ProcessLog(this, msg);
            }
        }
    }
}
