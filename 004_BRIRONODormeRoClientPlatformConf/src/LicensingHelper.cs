/*
 * Requests a license code from a remote license server by HTTP POST, with an optional proxy.
 * ProxyInfo holds the proxy mode and credentials and raises change notifications on every set;
 * GetLicenseCode turns it into an IWebProxy, builds a form body from the product, expiry and host
 * details, posts it, and parses a reply that starts with an OK or ERR line. It returns true only
 * for an OK reply; any other reply or exception yields false with a message in strOut.
 */
using System;
using System.Net;
using System.IO;

using BRIRONO.DormeRo.Client.Platform.Shared;
using System.ComponentModel;
using static BRIRONO.DormeRo.Client.Platform.Shared.MachineSettings;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    internal static class LicensingHelper
    {
        /// <summary>
        /// Each mode carries a Description attribute holding readable text for that choice.
        /// </summary>
        internal enum ProxyModes
        {
            [Description("No Proxy Settings Needed")]
            NoProxy,
            [Description("Use System Proxy Settings")]
            DefaultProxy,
            [Description("Use Custom Proxy Settings")]
            CustomProxy
        }

        /// <summary>
        /// Every setter stores the value and then raises OnPropertyChanged with the property's
        /// name; no value is checked, and nulls are allowed because GetLicenseCode substitutes
        /// empty strings.
        /// </summary>
        internal class ProxyInfo : PropertyNotifyBase
        {
            private string _server;
            private string _user;
            private string _pass;
            private string _domain;

            /// <summary>
            /// New instances default to the system proxy, including the one GetLicenseCode creates
            /// when it is passed a null ProxyConfig.
            /// </summary>
            private ProxyModes _proxyMode = ProxyModes.DefaultProxy;
            public ProxyModes ProxyMode
            {
                get {
                    return _proxyMode;
                }
                set {
                    _proxyMode = value;
                    this.OnPropertyChanged("ProxyMode");
                }
            }

            public string Server
            {
                get
                {
                    return _server;
                }
                set
                {
                    _server = value;
                    this.OnPropertyChanged("Server");
                }
            }

            public string User
            {
                get
                {
                    return _user;
                }
                set
                {
                    _user = value;
                    this.OnPropertyChanged("User");
                }
            }

            public string Pass
            {
                get
                {
                    return _pass;
                }
                set
                {
                    _pass = value;
                    this.OnPropertyChanged("Pass");
                }
            }

            public string Domain
            {
                get
                {
                    return _domain;
                }
                set
                {
                    _domain = value;
                    this.OnPropertyChanged("Domain");
                }
            }
        }

        /// <summary>
        /// CompanyName is ref because it is padded before sending and may be replaced from the
        /// reply. A null CompanyName or SystemID throws inside the try and comes back as false with
        /// the exception message in strOut.
        /// </summary>
        internal static bool GetLicenseCode(string SystemCode, LicenseInfo.Model ProductModel, LicenseInfo.ProductCodes ProductCode, DateTime ExpDate, string TransNum, 
            string AuthCode, ref string CompanyName, string SystemID, bool NoBindMACAddr, string LicenseURL, ProxyInfo ProxyConfig, out string strOut)
        {
            HttpWebRequest wr;
            IWebProxy proxy;
            
            string strPOST;
            HttpWebResponse wres;
            StreamWriter myWriter = null;
            StreamReader sr;
            bool retCode;

            // DateTime.MinValue means no expiry, so day, month and year are all sent as "0";
            // otherwise each part is sent without leading zeros, for example day 5 as "5".
            String strDay = (ExpDate != DateTime.MinValue) ? ExpDate.Day.ToString() : "0";
            String strMonth = (ExpDate != DateTime.MinValue) ? ExpDate.Month.ToString() : "0";
            String strYear = (ExpDate != DateTime.MinValue) ? ExpDate.Year.ToString() : "0";

            strOut = null;

			try {
				// Only the first address the DNS lookup returns is sent, which may be IPv4 or
				// IPv6; an empty list sends an empty value.
				var ipAddresses = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());
				String strKiodeviceipaddr = ipAddresses.Length > 0 ? ipAddresses[0].ToString() : string.Empty;

                if(ProxyConfig == null)
                {
                    ProxyConfig = new ProxyInfo();
                }   

                // NoProxy falls to the default branch, and a null Proxy makes the request connect
                // directly.
                switch (ProxyConfig.ProxyMode)
                {
                    case ProxyModes.DefaultProxy:
                        proxy = System.Net.WebRequest.DefaultWebProxy;
                        break;
                    case ProxyModes.CustomProxy:
                        
                        NetworkCredential proxyCreds = null;
                        // Credentials are attached only when a user name is given; a non-empty
                        // Domain selects the overload that includes it.
                        if (!string.IsNullOrEmpty(ProxyConfig.User))
                        {
                            if (string.IsNullOrEmpty(ProxyConfig.Domain))
                            {
                                proxyCreds = new NetworkCredential(ProxyConfig.User ?? "", ProxyConfig.Pass ?? "");
                            } else
                            {
                                proxyCreds = new NetworkCredential(ProxyConfig.User ?? "", ProxyConfig.Pass ?? "", ProxyConfig.Domain);
                            }
                        }

                        if(proxyCreds == null)
                        {
                            // Local addresses are not bypassed and no bypass list is given.
                            proxy = new WebProxy(ProxyConfig.Server ?? "", false, null);
                        } else
                        {
                            proxy = new WebProxy(ProxyConfig.Server ?? "", false, null, proxyCreds);
                        }
                        break;
                    default:
                        proxy = null;
                        break;
                }

                // CompanyName must at least have 5 characters. 
                while (CompanyName.Length < 5)
                {
                    // Each pass adds one dash to each side, so "AB" becomes "-AB-" (4 characters)
                    // and then "--AB--" (6). The caller sees the padded name even if the request
                    // fails.
                    CompanyName = "-" + CompanyName + "-";
                }

                // Enums are sent as their integer values, NoBindMACAddr as "True" or "False", and
                // SystemID is cut to its first 50 characters.
                strPOST =
                    "AuthCode=" + AuthCode + "&TransNum=" + TransNum + "&SysCode=" + SystemCode + "&CompanyName=" + CompanyName +
                    "&Model=" + ((int)ProductModel).ToString() + "&ProductCode=" + ((int)ProductCode).ToString() + 
                    "&Unit_ID=" + ((SystemID.Length > 50) ? SystemID.Substring(0, 50) : SystemID) + 
                    "&Day=" + strDay + "&Month=" + strMonth + "&Year=" + strYear + "&NoBindMAC=" + NoBindMACAddr.ToString() + "&KioskIPAddr=" + strKiodeviceipaddr +
                    "&LicRev=1" +
                    "&LicProdTypeID=1" + 
                    // Platform
                    "&Platform=1";

                wr = (HttpWebRequest)WebRequest.Create(LicenseURL);
                wr.Method = "POST";
                // StreamWriter writes UTF-8 by default, so this byte count matches the body
                // actually written.
                wr.ContentLength = System.Text.Encoding.UTF8.GetByteCount(strPOST);
                wr.ContentType = "application/x-www-form-urlencoded";
                wr.Proxy = proxy;
                // 60,000 milliseconds, one minute.
                wr.Timeout = (1000 * 60);

                myWriter = new StreamWriter(wr.GetRequestStream());
                myWriter.Write(strPOST);
                // Closing the writer closes the request stream, which must finish before
                // GetResponse is called.
                myWriter.Close();

                // Non-success HTTP statuses throw a WebException here, handled by the catch below.
                wres = (HttpWebResponse)wr.GetResponse();
                sr = new StreamReader(wres.GetResponseStream());

                strOut = sr.ReadToEnd();
                sr.Close();

                // A reply of "OK\r\nCODE\r\nName" leaves strOut as "CODE" and CompanyName as
                // "Name"; with no second line break, strOut keeps all text after "OK\r\n" and
                // CompanyName is unchanged.
                if (strOut.StartsWith("OK\r\n"))
                {
                    // Take "OK\r\n" part..
                    strOut = strOut.Substring(4);

                    // More information is available. 
                    int iNextCrLF = strOut.IndexOf("\r\n");
                    if (iNextCrLF >= 0)
                    {
                        CompanyName = strOut.Substring(iNextCrLF + 2);
                        strOut = strOut.Substring(0, iNextCrLF);
                    }

                    retCode = true; 
                }
                else
                {
                    // The text after the ERR line is passed through as the server's own error
                    // message.
                    if (strOut.StartsWith("ERR\r\n"))
                    {
                        // Take "ERR\r\n" part..
                        strOut = strOut.Substring(5);
                    }
                    else
                    {
                        strOut = "An unknown error occurred while retrieving a license from the server.";
                    }

                    retCode = false;
                }
            }
            catch (WebException exc)
            {
                // Covers timeouts, name resolution failures and HTTP error statuses.
                strOut = exc.Message;
                retCode = false;
            }
            catch (Exception exc)
            {
                // Catches everything else, including null arguments, so the method reports failure
                // instead of throwing.
                strOut = exc.Message;
                retCode = false;
            }

            // retCode is set on every path through the try and both catches.
            return retCode;
        }
    }
}
