/*
 * Drives a card-payment terminal through the ChipDna client helper by queuing one command at a
 * time and running it from the device's polling loop. SetNextCmd stores the command, amount and
 * reference under LockObject and sets InTransaction. Poll later creates the helper on first use,
 * sends the command to one of the ChipDNA helper methods and then clears CurrentCommand. Results
 * reach LastTransactionResult either straight from a helper's response or, for sales, from the
 * TransactionFinishedEvent callback. InTransaction stays true until SetTransactionResult runs, so
 * GetStatus reports Busy throughout and SetNextCmd refuses new work until then.
 */
using BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces;
using BRIRONO.DormeRo.Client.Platform.Shared.DeviceSupport;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using Creditcall.ChipDna;
using System;
using System.Collections.Generic;
using System.Threading;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices
{
    class ChipDNADevice : KioDevice
    {
        public string TerminalID { get; set; }

        public string ServerAddress { get; set; }

        public int ServerPort { get; set; }

        /// <summary>
        /// Created by InitializeHelper on the first polled command and then kept; the finalizer
        /// unsubscribes its events and disposes it.
        /// </summary>
        private Creditcall.ChipDna.ClientHelper _ch;

        /// <summary>
        /// Zero-padded amount string written by SetNextCmd and read by the Payment and Refund
        /// paths.
        /// </summary>
        private string _CurrentAmount = string.Empty;

        public string CurrentAmount
        {
            get { lock (this.LockObject) return _CurrentAmount; }
            set { lock (this.LockObject) _CurrentAmount = value; }
        }

        /// <summary>
        /// Every writer in this class builds a new ChipDNAResult and assigns it whole, so a reader
        /// holding an earlier instance keeps a consistent snapshot.
        /// </summary>
        private ChipDNAResult _LastTransactionResult;

        public ChipDNAResult LastTransactionResult
        {
            get { lock (this.LockObject) return _LastTransactionResult; }
            set { lock (this.LockObject) _LastTransactionResult = value; }
        }

        /// <summary>
        /// Set by SetNextCmd and cleared only in SetTransactionResult, so a sale stays open until
        /// the terminal's finished event arrives.
        /// </summary>
        private bool _InTransaction;

        public bool InTransaction
        {
            get { lock (this.LockObject) return _InTransaction; }
            set { lock (this.LockObject) _InTransaction = value; }
        }

        /// <summary>
        /// None means no queued work; Poll resets it to None after handling any command, whether or
        /// not the command succeeded.
        /// </summary>
        private ChipDNACmds _CurrentCommand;

        public ChipDNACmds CurrentCommand
        {
            get { lock (this.LockObject) return _CurrentCommand; }
            set { lock (this.LockObject) _CurrentCommand = value; }
        }

        /// <summary>
        /// Leaves NotInitialized through SetParameters or InitializeHelper; during a sale the
        /// update callback moves it to CardRequested and PinEntryStarted, and the finished event
        /// returns it to Ready.
        /// </summary>
        private ChipDNADeviceStates _DeviceState;

        public ChipDNADeviceStates DeviceState
        {
            get { lock (this.LockObject) return _DeviceState; }
            set { lock (this.LockObject) _DeviceState = value; }
        }

        /// <summary>
        /// Starts with no command, an empty result and the device not yet accepting work;
        /// ServerPort gets a default that SetParameters overwrites.
        /// </summary>
        internal ChipDNADevice(Shared.KioSettings.Devices.Device devSetts) : base(devSetts)
        {
            InTransaction = false;
            LastTransactionResult = new ChipDNAResult();
            InPoll = false;
            DeviceState = ChipDNADeviceStates.NotInitialized;
            PollMs = 200;
            ServerPort = 1869;
            Interface = new ChipDNAInterface(this);
            StartOnThread();
        }

        /// <summary>
        /// Detaches the three handlers before disposing so the helper keeps no references back to
        /// this object; returns early if no command was ever polled.
        /// </summary>
        ~ChipDNADevice()
        {
            if (_ch == null)
                return;

            _ch.ErrorEvent -= OnErrorEvent;
            _ch.TransactionFinishedEvent -= OnTransactionFinishedEvent;
            _ch.TransactionUpdateEvent -= OnTransactionUpdateEvent;

            _ch.Dispose();
        }

        #region Set Next Commands

        /// <summary>
        /// Returns false only when a non-terminate command arrives while a transaction is open or
        /// the device is not Ready. If a command is already queued, the new one is not stored, yet
        /// true is still returned. For SetMsg, strTransRef carries the idle message text, because
        /// Poll passes LastTransactionRef to SetChipDNAIdleMessage.
        /// </summary>
        public bool SetNextCmd(ChipDNACmds cmd, uint uPaymentAmount, string strTransRef)
        {
            /// Terminate is always accepted; other commands need an idle, ready device
            if (cmd != ChipDNACmds.Terminate)
            {
                if (InTransaction == true || DeviceState != ChipDNADeviceStates.Ready)
                    return false;
            }

            // D3 pads to at least three digits: 5 becomes "005", while 1234 stays "1234".
            string strAmount = uPaymentAmount.ToString("D3");

            /// Enforce single threading - we should never get commands faster
            /// than the device can process them.
            if (CurrentCommand == ChipDNACmds.None)
            {
                CurrentCommand = cmd;
                CurrentAmount = strAmount;

                // The fresh result holds only the reference, so the previous receipt and errors
                // are cleared as soon as a command is queued; VoidTrans, Confirm and Refund later
                // read this reference back.
                var lastTransData = new ChipDNAResult();
                lastTransData.LastTransactionRef = strTransRef;
                LastTransactionResult = lastTransData;

                InTransaction = true;
            }
            return true;
        }

        #endregion Set Next Commands

        #region OnTransaction Completed

        /// <summary>
        /// Called from the response handler and from Poll's error path; clearing InTransaction here
        /// is what lets SetNextCmd accept the next command and GetStatus stop reporting Busy.
        /// </summary>
        void SetTransactionResult(string strTransactionResult, string strReference, string strReceiptData, string strErrors)
        {
            var lastTransData = new ChipDNAResult();

            lastTransData.LastTransactionResult = strTransactionResult;
            lastTransData.LastReceiptData = strReceiptData;
            lastTransData.LastTransactionRef = strReference;
            lastTransData.LastTransactionErrors = strErrors;

            LastTransactionResult = lastTransData;
            InTransaction = false;
        }

        #endregion OnTransaction Completed

        /// <summary>
        /// The three values are read only when the helper is first created, so changing them after
        /// the first polled command does not affect the existing helper.
        /// </summary>
        public void SetParameters(string theTermimalID, string theServerAddress, int theServerPort)
        {
            lock (this.LockObject)
            {
                TerminalID = theTermimalID;
                ServerAddress = theServerAddress;
                ServerPort = theServerPort;
            }

            // Only the first transition happens here; a device already Ready or mid-transaction
            // keeps its state.
            if (DeviceState == ChipDNADeviceStates.NotInitialized)
                DeviceState = ChipDNADeviceStates.Ready;
        }

        #region ChipDNA Methods

        /// <summary>
        /// Returns at once once _ch exists. If the helper constructor throws, _ch stays null and
        /// the next polled command tries again.
        /// </summary>
        private void InitializeHelper()
        {
            if (_ch != null)
                return;

            _ch = new Creditcall.ChipDna.ClientHelper(TerminalID, ServerAddress, ServerPort);

            _ch.TransactionUpdateEvent += OnTransactionUpdateEvent;
            _ch.TransactionFinishedEvent += OnTransactionFinishedEvent;
            _ch.ErrorEvent += OnErrorEvent;

            DeviceState = ChipDNADeviceStates.Ready;
        }

        #endregion ChipDNA Methods

        #region Public Interface

        /// <summary>
        /// Busy covers both a queued command not yet polled and an open transaction waiting on the
        /// terminal; otherwise the base status is returned.
        /// </summary>
        public override KioDeviceStatus GetStatus()
        {
            if (CurrentCommand != ChipDNACmds.None || InTransaction == true)
            {
                return new KioDeviceStatus(StatusFlags.Busy);
            }
            else
                return base.GetStatus();
        }

        /// <summary>
        /// The InPoll flag makes a reentrant call return at once. Any error from creating the
        /// helper or from running the command is logged and written into LastTransactionResult
        /// through SetTransactionResult, which also ends the transaction. CurrentCommand is then
        /// cleared in every case, so a failed command is not retried.
        /// </summary>
        public override void Poll()
        {
            if (InPoll == true)
                return;

            InPoll = true;

            var strException = string.Empty;

            /// Act on the Current Command
            if (CurrentCommand != ChipDNACmds.None)
            {
                Thread.Sleep(300);/// Give the device a rest between commands
                try
                {
                    // A failure here skips the switch entirely and falls through to the error
                    // handling with the exception message.
                    InitializeHelper();
                }
                catch (Exception ex)
                {
                    strException = ex.Message;
                }

                if (strException.Length == 0)
                switch (CurrentCommand)
                {
                    case ChipDNACmds.VoidTrans:
                        VoidChipDNATransaction(LastTransactionResult.LastTransactionRef, out strException);
                        break;

                    case ChipDNACmds.Terminate:
                        TerminateChipDNATransaction(out strException);
                       
                        break;

                    // Only errors from starting the sale come back here; the final result arrives
                    // later through OnTransactionFinishedEvent, so InTransaction stays true after
                    // a successful start.
                    case ChipDNACmds.Payment:
                        RunChipDNATransaction(CurrentAmount, out strException);
                        break;

                    case ChipDNACmds.Confirm:
                        ConfirmChipDNATransaction(LastTransactionResult.LastTransactionRef, out strException);
                        break;

                    case ChipDNACmds.SetMsg:
                        SetChipDNAIdleMessage(LastTransactionResult.LastTransactionRef, out strException);
                        break;

                    case ChipDNACmds.Refund:
                        RefundChipDNATransaction(CurrentAmount, LastTransactionResult.LastTransactionRef, out strException);
                        break;
                    default:
                        break;
                }

                // Example: a Payment whose StartTransaction response carries ERRORS "X" leaves
                // strException as "X", so the result is stored with empty result, reference and
                // receipt, and InTransaction becomes false.
                if (strException.Length > 0)
                {
                    SetTransactionResult(String.Empty, String.Empty, String.Empty, strException);
                    Log.Err("ChipDNA: Error during command " + CurrentCommand + ": " + strException);
                }

                /// shelve the current command
                CurrentCommand = ChipDNACmds.None;
            }

            base.Poll();

            InPoll = false;
        }

        #endregion Public Interface

        #region ChipDNA Callbacks

        /// <summary>
        /// Only a key equal to UPDATE, compared case-insensitively, with value CardRequested or
        /// PinEntryStarted changes DeviceState; any other update value leaves it as it was.
        /// </summary>
        private void OnTransactionUpdateEvent(Object sender, Creditcall.ChipDna.EventParameters e)
        {
            //build parameter collection
            List<Parameter> responseParams = e.ToList();

            foreach (Parameter resultParam in responseParams)
            {
                if (String.Compare(resultParam.Key, "UPDATE", true) == 0)
                {
                    if (String.Compare(resultParam.Value, "CardRequested", true) == 0)
                    {
                        DeviceState = ChipDNADeviceStates.CardRequested;
                    }
                    else if (String.Compare(resultParam.Value, "PinEntryStarted", true) == 0)
                    {
                        DeviceState = ChipDNADeviceStates.PinEntryStarted;
                    }
                }
            }
        }

        /// <summary>
        /// Records the sale outcome first, which clears InTransaction, and then returns DeviceState
        /// to Ready.
        /// </summary>
        private void OnTransactionFinishedEvent(Object sender, Creditcall.ChipDna.EventParameters e)
        {
            List<Parameter> responseParams = e.ToList();

            CommonResponseHandler(responseParams);

            DeviceState = ChipDNADeviceStates.Ready;
        }

        /// <summary>
        /// Only logs: it neither ends the transaction nor changes DeviceState.
        /// </summary>
        private void OnErrorEvent(Object sender, Creditcall.ChipDna.ClientHelperErrorEventArgs e)
        {
            Log.Err("ChipDNA: OnErrorEvent during command " + CurrentCommand + ": " + e.RaisedException.Message);
        }

        #endregion ChipDNA Callbacks

        #region ChipDNA Helpers

        /// <summary>
        /// Keys are matched case-insensitively; if a key repeats, the last value wins, and a
        /// missing key leaves its field empty. Because the new result replaces the old one, the
        /// stored reference becomes whatever REFERENCE the response carried, and that is what Void,
        /// Confirm and Refund send next.
        /// </summary>
        private void CommonResponseHandler(List<Parameter> ResponseParameters)
        {
            var strResult = string.Empty;
            var strReceiptData = string.Empty;
            var strReference = string.Empty;
            var strErrors = string.Empty;

            foreach (Parameter resultParam in ResponseParameters)
            {
                if (String.Compare(resultParam.Key, "TRANSACTION_RESULT", true) == 0)
                    strResult = resultParam.Value;

                if (String.Compare(resultParam.Key, "RECEIPT_DATA", true) == 0)
                    strReceiptData = resultParam.Value;

                //Save this for completing the transaction later
                if (String.Compare(resultParam.Key, "REFERENCE", true) == 0)
                    strReference = resultParam.Value;

                if (String.Compare(resultParam.Key, "ERRORS", true) == 0)
                    strErrors = resultParam.Value;
            }

            SetTransactionResult(strResult, strReference, strReceiptData, strErrors);
        }

        /// <summary>
        /// The sale reference is the local time to the second, "ChipDNA-sale-" plus fourteen
        /// digits, so two sales started within the same second share a reference. Only ERRORS is
        /// read from this response; result and receipt come through the finished event.
        /// </summary>
        private void RunChipDNATransaction(string strAmount, out string strErrors)
        {
            strErrors = string.Empty;

            try
            {
                DateTime thedatetime = DateTime.Now;

                List<Parameter> responseParams = new List<Parameter>();

                ParameterSet fields = new ParameterSet();

                fields.Add("AMOUNT", strAmount);

                fields.Add("REFERENCE", String.Format("ChipDNA-sale-{0}", thedatetime.ToString("yyyyMMddHHmmss")));
                fields.Add("TRANSACTION_TYPE", "sale");

                Response response = _ch.StartTransaction(fields);

                responseParams = response.ToList();

                /// Only look for Errors in this response...the rest come in an event
                foreach (Parameter resultParam in responseParams)
                {
                    if (String.Compare(resultParam.Key, "ERRORS", true) == 0)
                        strErrors = resultParam.Value;
                }


            }
            catch (Exception ex)
            {
                strErrors = ex.Message;
            }
        }

        /// <summary>
        /// Unlike a sale, the terminate response is parsed at once, which records its result and
        /// ends the transaction.
        /// </summary>
        private void TerminateChipDNATransaction(out string strErrors)
        {
            strErrors = string.Empty;
            
            try
            {
                ParameterSet fields = new ParameterSet();

                fields.Add("TERMINATE_DISPLAY_MESSAGE", "Transaction has been cancelled.");
                fields.Add("TERMINATE_REASON", "EPOSTerminated");

                Response response = _ch.TerminateTransaction(fields);

                CommonResponseHandler(response.ToList());
            }
            catch (Exception ex)
            {
                strErrors = ex.Message;
            }
        }

        /// <summary>
        /// Sends the stored reference with a fixed void reason; the parsed response then replaces
        /// the stored result, reference included.
        /// </summary>
        private void VoidChipDNATransaction(string strReference, out string strException)
        {
            strException = string.Empty;

            try
            {
                ParameterSet fields = new ParameterSet();

                fields.Add("REFERENCE", strReference);
                fields.Add("VOID_REASON", "SignatureDeclined");

                Response response = _ch.VoidTransaction(fields);

                CommonResponseHandler(response.ToList());
            }
            catch (Exception ex)
            {
                strException = ex.Message;
            }
        }

        /// <summary>
        /// Sends the reference captured from the earlier sale response.
        /// </summary>
        private void ConfirmChipDNATransaction(string strReference, out string strException)
        {
            strException = string.Empty;

            try
            {
                ParameterSet fields = new ParameterSet();

                fields.Add("REFERENCE", strReference);

                Response response = _ch.ConfirmTransaction(fields);

                CommonResponseHandler(response.ToList());

            }
            catch (Exception ex)
            {
                strException = ex.Message;
            }
        }


        /// <summary>
        /// The refund gets its own time-based reference with the same prefix as a sale, while
        /// SALE_REFERENCE links it to the stored reference of the original sale.
        /// </summary>
        private void RefundChipDNATransaction(string strAmount, string strSaleReference, out string strException)
        {
            strException = string.Empty;

            DateTime thedatetime = DateTime.Now;

            try
            {
                ParameterSet fields = new ParameterSet();

                fields.Add("AMOUNT", strAmount);
                fields.Add("REFERENCE", String.Format("ChipDNA-sale-{0}", thedatetime.ToString("yyyyMMddHHmmss")));
                fields.Add("SALE_REFERENCE", strSaleReference);

                Response response = _ch.LinkedRefundTransaction(fields);

                CommonResponseHandler(response.ToList());
            }
            catch (Exception ex)
            {
                strException = ex.Message;
            }
        }

        /// <summary>
        /// The catch stores ex.ToString(), so the recorded error includes the stack trace rather
        /// than only the message kept by the other helpers.
        /// </summary>
        private void SetChipDNAIdleMessage(string strMessage, out string strException)
        {
            strException = string.Empty;

            try
            {
                ParameterSet fields = new ParameterSet();

                fields.Add("IDLE_MESSAGE", strMessage);

                Response response = _ch.SetIdleMessage(fields);

                CommonResponseHandler(response.ToList());
            }
            catch (Exception ex)
            {
                ///This isn't a critical thing to fail, so just report it
                strException = ex.ToString();
            }
        }
        #endregion ChipDNA Helpers
    }
}
