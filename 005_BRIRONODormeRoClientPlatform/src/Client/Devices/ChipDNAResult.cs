using System;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices


{
  /// <summary>
  /// Holds details of the last payment transaction; every value starts as an empty string rather
  /// than null.
  /// </summary>
  class ChipDNAResult
  {
    /// Used to store result of transactions.
    public String LastTransactionResult
    {
      get { return _LastTransactionResult; }
      set {_LastTransactionResult = value; }
    }
    /// Stores the transaction reference of transactions.
    public String LastTransactionRef
    {
      get { return _LastTransactionRef; }
      set {_LastTransactionRef = value;  }
    }
    /// Stores the errors of transactions.
    public String LastTransactionErrors
    {
      get { return _LastTransactionErrors; }
      set { _LastTransactionErrors = value; }
    }
    /// <summary>
    /// Stores the receipt data of the last transaction.
    /// </summary>
    public String LastReceiptData
    {
      get { return _LastReceiptData; }
      set { _LastReceiptData = value; }
    }
    /// <summary>
    /// Empty-string defaults let callers read the values before any transaction without a null
    /// check.
    /// </summary>
    private String _LastTransactionResult = String.Empty;
    private String _LastTransactionRef = String.Empty;
    private String _LastTransactionErrors = String.Empty;
    private String _LastReceiptData = String.Empty;
  }
}
