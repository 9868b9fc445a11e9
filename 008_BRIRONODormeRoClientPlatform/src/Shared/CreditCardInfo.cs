using System;
using System.Text.RegularExpressions;

using System.Windows.Forms; 

using BRIRONO.DormeRo.Client.Platform.Shared.Logging;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// Decodes credit card info read from a credit card swipe reader.
    /// </summary>
    internal class CreditCardInfo 
    {
        #region Variable Declarations
        
        private String _cardholderLastName;
        private String _cardholderFirstName;
        private String _cardNumber;
        private DateTime _expDate;
        private CardTypes _cardType;
        #endregion

        #region Properties        
        ///<summary>Full Credit Card Holder's Name</summary>
        public String FullNameOnCard 
        {
            get
            {
                return this._cardholderFirstName + " " + this._cardholderLastName;
            }
        }
        ///<summary>Credit Card type</summary>
        public CardTypes CardType 
        {
            get
            {
                return this._cardType;
            }
        }
        ///<summary>Credit card number</summary>
        public String CardNumber 
        {
            get
            {
                return this._cardNumber;
            }
        }
        ///<summary>Credit card expiration date</summary>
        public DateTime ExpirationDate
        {
            get
            {
                return this._expDate;
            }
		}
        #endregion

        #region Constructor
        /// <summary>
        /// Creates a CreditCardInfo object using data from the credit card swipe reader.
        /// </summary>
        /// <param name="Stripe1">Credit card information read from stripe 1 of the credit card.</param>
        /// <param name="Stripe2">Credit card information read from stripe 2 of the credit card.</param>
        public CreditCardInfo(String Stripe1, String Stripe2)
        {
            /* 
            Formatting for Track 1:
            % B PAN ^ CARDHOLDER/NAME ^ YYMM SERVICECODE DiscretionaryData     ?
            Where:
            % is the start character.
            ^ is the field separator character.
            ? is the end character.
            space For IATA encrypted cards the encrypted data ends here. The field may contain the entire mag stripe data.
            B   is the format code.
            PAN is a variable length field (up to 19 numeric characters) containing the primary account number. * 
            CARDHOLDER/NAME is a variable length, alphanumeric field containing the cardholder's name (at least 2 characters,
                            but not more than 26). The organization code and issuer specific discretionary data complete the data on the track.
            
            Track 1 Example:
            %B0000000000000000^LASTNAME/FIRSTNAME^YYMM101D1234567890999990?
            */
            this._cardholderFirstName = String.Empty;
            this._cardholderLastName = String.Empty;
            this._cardNumber = String.Empty;
            this._cardType = CardTypes.Unknown;
            this._expDate = DateTime.MinValue;
            
            String temp = null;
            int s1 = -1;
            int s2 = -1;

            try
            {
                #region Stripe 1 Parsing
                // Track 1 is used only when its second character is the 'B' format code. Otherwise
                // track 2 is tried. A one-character string throws here and ends in the catch
                // block.
                if (!String.IsNullOrEmpty(Stripe1) && Stripe1[1] == 'B')
                {
                    s1 = Stripe1.IndexOf('^');

                    // Requires at least one PAN character between "%B" and the first '^'.
                    if (s1 < 3)
                        return; // Bad track content
                    
                    this._cardNumber = Stripe1.Substring(2, s1 - 2); // Skip Clock Character

                    // If no second '^' is found, s2 is -1 and the Substring below throws, which
                    // resets all fields in the catch block.
                    s2 = Stripe1.IndexOf('^', s1 + 1);

                    temp = Stripe1.Substring(s1 +1, s2 - s1 - 1);
                    /*                    
                    The cardholder name field may contain only the cardholder's last name and initial, which may be separated by either a ., (blank) or /. 
                    The field separator(s) are allowed, but should not be used except to delineate the cardholder's last name, first name and/or initial in 
                    cases where track formatting requires that they be enclosed. 
                    For example, VISA tracks do not permit spaces within any field and would look as follows: SMITH/J.
                    Note: The above rules apply to tracks 2 and 3 as well.
                    */                     
                    if (temp.IndexOf('/') < 0)
                    {
                        // Does not have a last name
                        this._cardholderLastName = string.Empty;
                        this._cardholderFirstName = temp;
                    }
                    else
                    {
                        // The text before '/' is the last name and the rest is the first name. For
                        // example, "SMITH/J." becomes last "SMITH" and first "J.".
                        this._cardholderLastName = temp.Substring(0, temp.IndexOf('/'));
                        this._cardholderFirstName = temp.Substring(temp.IndexOf('/') + 1);
                    }
                    temp = Stripe1.Substring(s2 + 1, 4); // YYMM
                    // Expiry is the last second of the YYMM month. For example, "2511" gives
                    // 2025-11-01 23:59:59, then +1 month, then -1 day, which is 2025-11-30
                    // 23:59:59. Years are always taken as 20YY.
                    this._expDate = new DateTime(int.Parse("20" + temp.Substring(0, 2)), int.Parse(temp.Substring(2)), 1, 23, 59, 59).AddMonths(1).AddDays(-1);
                }
                #endregion
                #region Stripe 2 Parsing
                else if (!String.IsNullOrEmpty(Stripe2))
                {
                    /* 
                    Formating for track 2: 
                    ; PAN f YYMM SERVICECODE DISCRETIONARY_DATA
                    Where:
                    ; is the start character
                    PAN (Primary account Number)
                    f   is the field separator character
                    ? is the end character
                    
                    Track 2 Example
                    ;123456789=YYMM999990010000?]
                    */

                    s1 = Stripe2.IndexOf('=');
                    // Track 2 must be framed by ';' and '?' and must contain '='. Otherwise the
                    // defaults stand and no card type is set.
                    if (!Stripe2.StartsWith(";") || !Stripe2.EndsWith("?") || s1 < 0)
                        return;

                    // This substring also takes the '=' separator. It is removed later by the
                    // non-digit cleanup.
                    this._cardNumber = Stripe2.Substring(1, s1); // Card # is between the start character and f
                    temp = Stripe2.Substring(s1 + 1, 4); // YYMM
                    this._expDate = new DateTime(int.Parse("20" + temp.Substring(0, 2)), int.Parse(temp.Substring(2)), 1, 23, 59, 59).AddMonths(1).AddDays(-1);
                }
                #endregion

                // Do some cleanup
                this._cardholderFirstName = this._cardholderFirstName.Trim();
                this._cardholderLastName = this._cardholderLastName.Trim();
                this._cardNumber = Regex.Replace(this._cardNumber, "[^0-9]", String.Empty);
                // The card type depends on the cleaned, digits-only number, so it must be worked
                // out after the Regex.Replace.
                this._cardType = GetCardType();
            }
            catch (Exception)
            {   // Something failed while trying to parse the data, set everything to a default and return
                this._cardholderFirstName = String.Empty;
                this._cardholderLastName = String.Empty;
                this._cardNumber = String.Empty;
                this._cardType = CardTypes.Unknown;
                this._expDate = DateTime.MinValue;

                Log.Err("Error parsing credit card data.");
            }
        }

        /// <summary>
        /// Decodes the credit card type from the credit card number.
        /// </summary>
        /// <returns>CardType</returns>
        private CardTypes GetCardType()
        {
            try
            {
                if (this._cardNumber.Length == 15 && Regex.IsMatch(this._cardNumber, @"^(34|37)")) //American Express 
                    return CardTypes.Amex;
                else if (this._cardNumber.Length == 16 && Regex.IsMatch(this._cardNumber, @"^(51|52|53|54|55)")) //Master Card
                    return CardTypes.MasterCard;
                else if (this._cardNumber.Length == 16 && Regex.IsMatch(this._cardNumber, @"^(4)")) //Visa 16 digits
                {
                    return CardTypes.VISA;
                }
                else if (this._cardNumber.Length == 14 && Regex.IsMatch(this._cardNumber, @"^(300|301|302|303|304|305|36|38)")) // Diners Club/Carte Blanche card)
                {
                    return CardTypes.DinersClub;
                }
                else if (this._cardNumber.Length == 15 && Regex.IsMatch(this._cardNumber, @"^(2014|2149)")) //enRoute 15 digits
                {
                    return CardTypes.enRoute;
                }
                else if (this._cardNumber.Length == 16 && Regex.IsMatch(this._cardNumber, @"^(6011)")) //Discover Card
                {
                    return CardTypes.Discover;
                }
                else if (this._cardNumber.Length == 16 && Regex.IsMatch(this._cardNumber, @"^(3)")) // JCB 16 digits
                {
                    return CardTypes.JCB;
                }
                else if (this._cardNumber.Length == 15 && Regex.IsMatch(this._cardNumber, @"^(2131|1800)")) // JCB 15 digits
                {
                    return CardTypes.JCB;
                }
                else
                {
                    return CardTypes.Unknown;
                }
            }
            catch (Exception)
            {
                Log.Err("Failed to get credit card type.");
                return CardTypes.Unknown;
            }
        }
        #endregion
    }
}
