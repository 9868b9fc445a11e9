// Stand-in for the Creditcall ChipDna .NET client library and the payment terminal and ChipDNA
// server behind it, which cannot be had here. Only the members that the client's ChipDNADevice
// calls. The terminal answers each request from the parameters it is given: a sale or refund of
// a positive whole amount (in minor units) with a reference is approved; a refund must name a
// sale it knows and not exceed it; void and confirm need a known reference. Transaction
// progress and results come as events, as from a real terminal.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Creditcall.ChipDna.ClientLib;

namespace Creditcall.ChipDna
{
    public class Parameter
    {
        public Parameter(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; private set; }
        public string Value { get; private set; }
    }

    public class ParameterSet
    {
        internal readonly List<Parameter> Items = new List<Parameter>();

        public void Add(string key, string value)
        {
            Items.Add(new Parameter(key, value));
        }

        internal string this[string key]
        {
            get { return Items.LastOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))?.Value; }
        }
    }

    public class Response
    {
        internal readonly List<Parameter> Items = new List<Parameter>();

        public List<Parameter> ToList() { return new List<Parameter>(Items); }
    }

    public class EventParameters : EventArgs
    {
        internal readonly List<Parameter> Items = new List<Parameter>();

        public List<Parameter> ToList() { return new List<Parameter>(Items); }
    }

    public class ClientHelperErrorEventArgs : EventArgs
    {
        public Exception RaisedException { get; internal set; }
    }

    public class ClientHelper : IDisposable
    {
        private readonly Terminal _terminal;

        public event EventHandler<EventParameters> TransactionUpdateEvent;
        public event EventHandler<EventParameters> TransactionFinishedEvent;
        public event EventHandler<ClientHelperErrorEventArgs> ErrorEvent;

        public ClientHelper(string terminalId, string server, int port)
        {
            _terminal = new Terminal(terminalId);
        }

        /// <summary>Starts a sale; its progress and result come as events.</summary>
        public Response StartTransaction(ParameterSet fields)
        {
            string amount = fields["AMOUNT"], reference = fields["REFERENCE"];
            string error = _terminal.CheckSale(amount, reference);
            if (error != null)
                return Answer("ERRORS", error);

            Task.Run(() =>
            {
                try
                {
                    Raise(TransactionUpdateEvent, "UPDATE", "CardRequested");
                    Raise(TransactionUpdateEvent, "UPDATE", "PinEntryStarted");
                    _terminal.RecordSale(reference, long.Parse(amount));
                    var result = new EventParameters();
                    result.Items.Add(new Parameter("TRANSACTION_RESULT", "APPROVED"));
                    result.Items.Add(new Parameter("REFERENCE", reference));
                    result.Items.Add(new Parameter("RECEIPT_DATA", _terminal.Receipt("SALE", reference, long.Parse(amount))));
                    TransactionFinishedEvent?.Invoke(this, result);
                }
                catch (Exception ex)
                {
                    ErrorEvent?.Invoke(this, new ClientHelperErrorEventArgs { RaisedException = ex });
                }
            });
            return new Response();
        }

        public Response TerminateTransaction(ParameterSet fields)
        {
            return Answer("TRANSACTION_RESULT", "TERMINATED");
        }

        public Response VoidTransaction(ParameterSet fields)
        {
            string reference = fields["REFERENCE"];
            return _terminal.Void(reference) ? Answer("TRANSACTION_RESULT", "VOIDED", reference) : Answer("ERRORS", "UnknownReference");
        }

        public Response ConfirmTransaction(ParameterSet fields)
        {
            string reference = fields["REFERENCE"];
            return _terminal.Confirm(reference) ? Answer("TRANSACTION_RESULT", "CONFIRMED", reference) : Answer("ERRORS", "UnknownReference");
        }

        public Response LinkedRefundTransaction(ParameterSet fields)
        {
            string amount = fields["AMOUNT"], reference = fields["REFERENCE"], sale = fields["SALE_REFERENCE"];
            string error = _terminal.CheckRefund(amount, reference, sale);
            if (error != null)
                return Answer("ERRORS", error);
            _terminal.RecordRefund(sale, long.Parse(amount));
            var response = Answer("TRANSACTION_RESULT", "APPROVED", reference);
            response.Items.Add(new Parameter("RECEIPT_DATA", _terminal.Receipt("REFUND", reference, long.Parse(amount))));
            return response;
        }

        public Response SetIdleMessage(ParameterSet fields)
        {
            _terminal.IdleMessage = fields["IDLE_MESSAGE"];
            return new Response();
        }

        private static Response Answer(string key, string value, string reference = null)
        {
            var response = new Response();
            response.Items.Add(new Parameter(key, value));
            if (reference != null)
                response.Items.Add(new Parameter("REFERENCE", reference));
            return response;
        }

        private void Raise(EventHandler<EventParameters> handler, string key, string value)
        {
            var e = new EventParameters();
            e.Items.Add(new Parameter(key, value));
            handler?.Invoke(this, e);
        }

        public void Dispose() { }
    }
}

namespace Creditcall.ChipDna.ClientLib
{
    /// <summary>The terminal's book of sales: what it has approved, refunded, voided and confirmed.</summary>
    internal class Terminal
    {
        private readonly string _id;
        private readonly Dictionary<string, long> _sales = new Dictionary<string, long>();
        private readonly HashSet<string> _closed = new HashSet<string>();

        public string IdleMessage { get; set; }

        public Terminal(string id)
        {
            _id = id;
        }

        private static bool IsAmount(string amount)
        {
            long value;
            return long.TryParse(amount, out value) && value > 0;
        }

        public string CheckSale(string amount, string reference)
        {
            if (!IsAmount(amount)) return "InvalidAmount";
            if (string.IsNullOrEmpty(reference)) return "MissingReference";
            lock (_sales) if (_sales.ContainsKey(reference)) return "DuplicateReference";
            return null;
        }

        public void RecordSale(string reference, long amount)
        {
            lock (_sales) _sales[reference] = amount;
        }

        public string CheckRefund(string amount, string reference, string sale)
        {
            if (!IsAmount(amount)) return "InvalidAmount";
            if (string.IsNullOrEmpty(reference)) return "MissingReference";
            lock (_sales)
            {
                long left;
                if (sale == null || !_sales.TryGetValue(sale, out left) || _closed.Contains(sale)) return "UnknownReference";
                if (long.Parse(amount) > left) return "AmountTooHigh";
            }
            return null;
        }

        public void RecordRefund(string sale, long amount)
        {
            lock (_sales) _sales[sale] -= amount;
        }

        public bool Void(string reference)
        {
            lock (_sales) return reference != null && _sales.ContainsKey(reference) && _closed.Add(reference);
        }

        public bool Confirm(string reference)
        {
            lock (_sales) return reference != null && _sales.ContainsKey(reference) && !_closed.Contains(reference);
        }

        public string Receipt(string kind, string reference, long amount)
        {
            return new StringBuilder()
                .AppendLine("TERMINAL " + _id)
                .AppendLine(kind + " " + (amount / 100) + "." + (amount % 100).ToString("00"))
                .AppendLine("REF " + reference)
                .ToString();
        }
    }
}
