/*
 * Keeps per-machine configuration in one JSON file in the data directory: license details, names
 * for this unit, client certificate choices, an event-log bookmark and URL replacement entries.
 * The shared instance Current is loaded through FromDisk, which writes fresh defaults if the file
 * is missing. Saves write a temporary file, verify it and move it over the real file, retrying on
 * failure; both loading and saving run under a cross-process lock keyed by the type's full name.
 * LicenseInfo checks its key through native calls and caches the result, clearing that cache
 * whenever a stored field changes; it can also request a new key from a licensing server by form
 * POST.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Net;
using BRIRONO.DormeRo.Client.Platform.Shared.JSONConverters;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;

using BRIRONO.Shared.UtilityLib;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
	internal class MachineSettings : PropertyNotifyBase
	{
		#region Sub-Classes

		/// <summary>
		/// License fields plus a cached validation state; the OnPropertyChanged override below ties
		/// them together, so editing any stored field forces the next IsValid read to validate
		/// again.
		/// </summary>
		internal class LicenseInfo : PropertyNotifyBase
		{
			/// <summary>
			/// Used by GetElectronicLicense whenever licUrl is null, empty or whitespace.
			/// </summary>
			private const string DEFAULTLICURL = @"https://licensing.example/Licensing/license.aspx";
			private const uint type = 1;
			private string _licUrl = DEFAULTLICURL;
			[JsonConverter(typeof(JSONEncryptedObjectConverter))]
			public string licUrl
			{
				get { return _licUrl; }
				set
				{
					_licUrl = value;
					OnPropertyChanged();
				}
			}

            private Model _model = Model.Full;
            public Model model
            {
                get { return _model; }
                set
                {
                    // isFull and isAtLeastBasic are computed from model, so their change
                    // notifications are raised here too.
                    _model = value;
                    OnPropertyChanged();
					OnPropertyChanged("isFull");
					OnPropertyChanged("isAtLeastBasic");
                }
            }

			[JsonIgnore]
			public bool isFull
			{
				get { return model == MachineSettings.LicenseInfo.Model.Full; }
			}

			[JsonIgnore]
			public bool isAtLeastBasic
			{
				// True for Basic, for Full and for any other value that is not Lite.
				get { return model != MachineSettings.LicenseInfo.Model.Lite; }
			}

			internal enum KWLicenseTypes
			{
                [System.ComponentModel.Description("Single User")]
				Short = 4,
				[System.ComponentModel.Description("License Server")]
				LicenseServer = 5
			}
			private KWLicenseTypes _licenseType = KWLicenseTypes.Short;
			public KWLicenseTypes licenseType
			{
				get { return _licenseType; }
				set
				{
					_licenseType = value;
					OnPropertyChanged();
				}
			}

			private string _company = "";
			public string company
			{
				get { return _company; }
				set
				{
					_company = value;
					OnPropertyChanged();
				}
			}

			private string _transactionNum = "";
			public string transactionNum
			{
				get { return _transactionNum; }
				set
				{
					_transactionNum = value;
					OnPropertyChanged();
				}
			}

			private string _authorizationCode = "";
			/// <summary>
			/// Not written to the config file, so after a reload it must be entered again before
			/// GetElectronicLicense can succeed.
			/// </summary>
			[JsonIgnore]
			public string authorizationCode
			{
				get { return _authorizationCode; }
				set
				{
					_authorizationCode = value;
					OnPropertyChanged();
				}
			}

			private ProxyInfo _licensingProxyInfo = new ProxyInfo();
			/// <summary>
			/// Not persisted; a new LicenseInfo starts in DefaultProxy mode.
			/// </summary>
			[JsonIgnore]
			public ProxyInfo licensingProxyInfo
			{
				get { return _licensingProxyInfo; }
				set
				{
					_licensingProxyInfo = value;
					OnPropertyChanged();
				}
			}

			/// <summary>
			/// Defaults to the machine name; GetElectronicLicense cuts it to 50 characters and
			/// stores the shortened value back.
			/// </summary>
			private string _systemId = Environment.MachineName;
			public string systemId
			{
				get { return _systemId; }
				set
				{
					_systemId = value;
					OnPropertyChanged();
				}
			}

			private string _key = "";
			public string key
			{
				get { return _key; }
				set
				{
					_key = value;
					OnPropertyChanged();
				}
			}

			private string _kwlsUrl = "";
			public string KWLSUrl
			{
				get { return _kwlsUrl; }
				set
				{
					_kwlsUrl = value;
					OnPropertyChanged();
				}
			}

			private string _kwlsPassword = "";
			[JsonConverter(typeof(JSONEncryptedObjectConverter))]
			public string KWLSPassword
			{
				get { return _kwlsPassword; }
				set
				{
					_kwlsPassword = value;
					OnPropertyChanged();
				}
			}

			/// <summary>
			/// DEFAULT is -1, so all bits are set and a HasFlag test for CN, DATE or CA on it
			/// returns true.
			/// </summary>
			[Flags]
			public enum WebClientSSLIgnoreFlags
			{
				DEFAULT = -1,
				CN = 1 << 0,
				DATE = 1 << 1,
				CA = 1 << 2
			}
			private WebClientSSLIgnoreFlags _sslIgnoreFlags = WebClientSSLIgnoreFlags.DEFAULT;
			public WebClientSSLIgnoreFlags sslIgnoreFlags
			{
				get { return _sslIgnoreFlags; }
				set
				{
					_sslIgnoreFlags = value;
					OnPropertyChanged();
				}
			}

			private ClientCertificateDetails _kwlsClientCert = new ClientCertificateDetails();
			public ClientCertificateDetails kwlsClientCert
			{
				get { return _kwlsClientCert; }
				set
				{
					_kwlsClientCert = value;
					OnPropertyChanged();
				}
			}

			private bool _electronicLicensingExpires;
			/// <summary>
			/// This flag and the date below are not persisted; they only feed the Day, Month and
			/// Year fields of the license request.
			/// </summary>
			[JsonIgnore]
			public bool ElectronicLicensingExpires
			{
				get { return _electronicLicensingExpires; }
				set
				{
					_electronicLicensingExpires = value;
					OnPropertyChanged();
				}
			}
			private DateTime? _electronicLicensingExpireDate;
			[JsonIgnore]
			public DateTime? ElectronicLicensingExpireDate
			{
				get { return _electronicLicensingExpireDate; }
				set
				{
					_electronicLicensingExpireDate = value;
					OnPropertyChanged();
				}
			}
			[JsonIgnore]
			public bool LicenseExpires
			{
				get { return LicenseExpireDate.HasValue; }
			}
			private DateTime? _licenseExpireDate;
			[JsonIgnore]
			public DateTime? LicenseExpireDate
			{
				get { return _licenseExpireDate; }
				set
				{
					_licenseExpireDate = value;
					OnPropertyChanged();
					OnPropertyChanged("LicenseExpires");
				}
			}

			//Not saved in the config file.
			private string _sysCode = "";
			[JsonIgnore]
			public string systemCode
			{
				// Computed on first read from the machine ids and the entry assembly's file
				// version turned into a version code, then cached; a non-empty value is never
				// recomputed.
				get
				{
					if (string.IsNullOrEmpty(_sysCode))
					{
						var mids = AndroidDormeRoLib.DormeRoLib.GetMachineIds();
						_sysCode = AndroidDormeRoLib.GetVersionedSysCode(
							Utils.ToVersionCode(
								new Version(
									FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).FileVersion)), mids);
					}
					return _sysCode;
				}
				private set
				{
					_sysCode = value;
					OnPropertyChanged();
				}
			}

			/// <summary>
			/// GetElectronicLicense sends KWL for the Lite model and KWK for every other model.
			/// </summary>
			internal enum ProductCodes
			{
				KWB = 1,
				KWL = 2,
				KWK = 4
			}

			/// <summary>
			/// Unknown means not checked since the last reset; Retry means the first check failed
			/// on a machine-id mismatch; Invalid stays until a reset sets Unknown again.
			/// </summary>
			private enum LicenseState
			{
				Invalid = -3,
				Retry = -2,
				Unknown = -1,
				Valid = 0,
			}
			private LicenseState _validateLicState = LicenseState.Unknown;
			/// <summary>
			/// Grace deadline in process-uptime seconds, (uptime + 1) * 300: at uptime 0 it is 300,
			/// at uptime 10 it is 3300.
			/// </summary>
			private long _validateLicProcUptimeGiveUpSec = (Globals.GetProcUptimeSec() + 1) * 60 * 5;

			[JsonIgnore]
			public bool IsValid
			{
				// Synchronized locks this instance, so concurrent readers never run the native
				// validation at the same time.
				[MethodImpl(MethodImplOptions.Synchronized)]
				get
				{
					while (true)
					{
						if (_validateLicState == LicenseState.Invalid)
						{
							return false;
						}

						// An empty key fails without changing the cached state, so setting a key
						// later still validates.
						if (string.IsNullOrEmpty(key))
						{
							return false;
						}

						if (_validateLicState == LicenseState.Valid)
						{
							if (LicenseExpireDate != null)
							{
								// Even a cached Valid result turns false once DateTime.UtcNow
								// passes the expiry date read from the license.
								if (DateTime.UtcNow > LicenseExpireDate.Value)
								{
									return false;
								}
							}
							return true;
						}

						try
						{
							// Reached from Unknown or Retry; a success moves to Valid, and the
							// loop runs again so the expiry check above decides the result.
							byte[] mids = AndroidDormeRoLib.DormeRoLib.GetMachineIds();
							// The native call signals failure by throwing
							// AndroidDormeRoLibException. The state is only set to Valid when both
							// calls return.
							AndroidDormeRoLib.ValidateShortLicenseSz(key, mids, (uint)mids.Length, 1, 1, (uint)model, company);
							DateTime? expireDateTmp = null;
							AndroidDormeRoLib.GetLicenseProperties(key, ref expireDateTmp);

							_validateLicState = LicenseState.Valid;
							OnPropertyChanged("IsValid");
							OnPropertyChanged("failReason");

							// Set after the state becomes Valid; the override skips
							// "LicenseExpireDate" and "LicenseExpires", so this setter does not
							// reset the state it follows.
							LicenseExpireDate = expireDateTmp;
						}
						catch (AndroidDormeRoLib.AndroidDormeRoLibException ex)
						{
							// Only a machine-id mismatch on the first check from Unknown moves to
							// Retry; the break then reaches the final return, which reports true.
							if (_validateLicState == LicenseState.Unknown && ex.ErrorCode == AndroidDormeRoLib.ErrCode.ErrMachineIdMatch)
							{
								_validateLicState = LicenseState.Retry;
								Log.Info("Licensing failed, error " + (int)ex.ErrorCode + ".  Will retry for 5 minutes");
								OnPropertyChanged("IsValid");
								OnPropertyChanged("failReason");
							}
							else if (ex.ErrorCode != AndroidDormeRoLib.ErrCode.ErrMachineIdMatch || Globals.GetProcUptimeSec() >= _validateLicProcUptimeGiveUpSec)
							{
								_validateLicState = LicenseState.Invalid;
								Log.Err("Licensing failed, error " + (int)ex.ErrorCode);
								OnPropertyChanged("IsValid");
								OnPropertyChanged("failReason");
								return false;
							}
							else
							{
								// A repeated mismatch before the deadline keeps Retry and is
								// reported as valid.
								return true;
							}

							break;
						}
					}
					return _validateLicState == LicenseState.Retry;
				}
			}
			[JsonIgnore]
			public string failReason
			{
				// Reads the native library's last error code and returns that code's Description
				// attribute text, so it reflects the most recent native call.
				get
				{
					AndroidDormeRoLib.ErrCode eret = AndroidDormeRoLib.GetLastErrCode();
					string ret = Utils.GetDescriptionAttribute(eret);
					return ret;
				}
			}

			protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
			{
				// Every name except these four resets the state to Unknown while keeping the grace
				// deadline. ResetValidationState raises "IsValid", so leaving that name out here
				// avoids endless recursion.
				if (string.Compare(propertyName, "IsValid") != 0
					&& string.Compare(propertyName, "failReason") != 0
					&& string.Compare(propertyName, "LicenseExpires") != 0
					&& string.Compare(propertyName, "LicenseExpireDate") != 0)
				{
						//mark the license as needing re-validation
						ResetValidationState(false);
					}
				base.OnPropertyChanged(propertyName);
			}

			[System.Runtime.Serialization.OnDeserialized]
			protected void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
			{
				ResetValidationState();
			}

			/// <summary>
			/// Pass false to keep the current grace deadline, as the property-change path does.
			/// </summary>
			private void ResetValidationState(bool resetTimeout = true)
			{
				_validateLicState = LicenseState.Unknown;
				if (resetTimeout)
				{
					_validateLicProcUptimeGiveUpSec = (Globals.GetProcUptimeSec() + 1) * 60 * 5;
				}
				OnPropertyChanged("IsValid");
			}

			internal enum ProductTypes
			{
				KWK,
				KWL,
				KWB
			}

			/// <summary>
			/// Returns true with the new key in strOut, also stored in key; on any failure returns
			/// false with a readable message in strOut. Validates inputs, picks a proxy, posts the
			/// form and parses the reply.
			/// </summary>
			internal bool GetElectronicLicense(out string strOut)
			{
				// Each part is "0" unless ElectronicLicensingExpires is set and a date is present.
				string expDay = (this.ElectronicLicensingExpires && ElectronicLicensingExpireDate != null) ? ElectronicLicensingExpireDate.Value.Day.ToString() : "0";
				string expMon = (this.ElectronicLicensingExpires && ElectronicLicensingExpireDate != null) ? ElectronicLicensingExpireDate.Value.Month.ToString() : "0";
				string expYr = (this.ElectronicLicensingExpires && ElectronicLicensingExpireDate != null) ? ElectronicLicensingExpireDate.Value.Year.ToString() : "0";
				var pc = (model == LicenseInfo.Model.Lite) ? ProductCodes.KWL : ProductCodes.KWK;

				strOut = null;
				try
				{

					// A system code equal to this marker string stops the request before any
					// network call.
					if (systemCode == "<ERROR>")
					{
						strOut = "Your system code is not valid.  Please check your event log for possible causes.";
						return false;
					}

					if (string.IsNullOrEmpty(transactionNum))
					{
						strOut = "The transaction number field appears to be empty.  This value must be provided in order to get an electronic license.";
						return false;
					}

					if (string.IsNullOrEmpty(authorizationCode))
					{
						strOut = "The authorization code field appears to be empty.  This value must be provided in order to get an electronic license.";
						return false;
					}

					System.Net.IPAddress[] hostIPs = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());
					// Sends the first address resolved for the host name, or an empty string if
					// none resolve.
					string ip = hostIPs.Length > 0 ? hostIPs[0].ToString() : string.Empty;

					IWebProxy proxy;
					if (licensingProxyInfo == null)
					{
						// A null proxy object is replaced by a default one, which selects
						// DefaultProxy mode.
						licensingProxyInfo = new ProxyInfo();
					}
					switch (licensingProxyInfo.ProxyMode)
					{
						case ProxyInfo.ProxyModes.DefaultProxy:
							proxy = WebRequest.DefaultWebProxy;
							break;
						case ProxyInfo.ProxyModes.CustomProxy:
							System.Net.NetworkCredential creds = null;
							// Credentials are attached only when User is set; Domain is added only
							// when it is non-empty.
							if (!string.IsNullOrEmpty(licensingProxyInfo.User))
							{
								if (string.IsNullOrEmpty(licensingProxyInfo.Domain))
								{
									creds = new System.Net.NetworkCredential(licensingProxyInfo.User ?? "", licensingProxyInfo.Pass ?? "");
								}
								else
								{
									creds = new System.Net.NetworkCredential(licensingProxyInfo.User ?? "", licensingProxyInfo.Pass ?? "", licensingProxyInfo.Domain);
								}
							}

							if (creds == null)
							{
								// The false argument means local addresses are not bypassed.
								proxy = new WebProxy(licensingProxyInfo.Server ?? "", false);
							}
							else
							{
								proxy = new WebProxy(licensingProxyInfo.Server ?? "", false, null, creds);
							}
							break;
						// NoProxy lands here, and a null proxy sends the request directly.
						default:
							proxy = null;
							break;
					}

					// Wraps the name in dashes until it has at least 5 characters: "" gives "--",
					// "----", then "------"; "AB" gives "-AB-" then "--AB--". The padded name is
					// stored back into company.
					while (company.Length < 5)
					{
						company = "-" + company + "-";
					}
					string sysid = systemId;
					if (string.IsNullOrWhiteSpace(sysid))
					{
						// A blank system id is sent as "(NULL)" followed by spaces.
						sysid = "(NULL)          ";
					}
					else if (sysid.Length > 50)
					{
						systemId = sysid = sysid.Substring(0, 50);
					}

					string strReq = @"AuthCode=" + authorizationCode +
						"&TransNum=" + transactionNum +
						"&SysCode=" + systemCode +
						"&CompanyName=" + company +
						"&Model=" + ((int)model).ToString() +
						"&ProductCode=" + ((int)pc).ToString() +
						"&Unit_ID=" + sysid +
						"&Day=" + expDay +
						"&Month=" + expMon +
						"&Year=" + expYr +
						"&NoBindMAC=" + false.ToString() +
						"&KioskIPAddr=" + ip +
						"&LicRev=1&LicProdTypeID=1&Platform=1&LookupModel=true";

					// Falls back to DEFAULTLICURL when licUrl is blank.
					System.Net.WebRequest Request = System.Net.WebRequest.Create(string.IsNullOrWhiteSpace(licUrl) ? DEFAULTLICURL : licUrl);
					((System.Net.HttpWebRequest)Request).Method = "POST";
					// The length is the UTF-8 byte count without a BOM, which matches the UTF-8 a
					// StreamWriter writes by default, so the declared length equals the bytes
					// sent.
					Request.ContentLength = new UTF8Encoding(false).GetByteCount(strReq);
					Request.ContentType = "application/x-www-form-urlencoded";
					Request.Proxy = proxy;
					Request.Timeout = 60000;


					System.IO.StreamWriter Out = null;

					Out = new System.IO.StreamWriter(Request.GetRequestStream());
					Out.Write(strReq);
					Out.Close();

					System.Net.WebResponse Response = Request.GetResponse();

					Stream ResponseStream = Response.GetResponseStream();
					System.IO.StreamReader In = new System.IO.StreamReader(ResponseStream);
					strOut = In.ReadToEnd();
					In.Close();

					// A reply of "OK" then CRLF carries up to three lines: key, company name and
					// model; "ERR" then CRLF carries the server's message.
					if (strOut.StartsWith("OK\r\n"))
					{
						strOut = strOut.Substring(4); //OK\r\n
						string[] sp = strOut.Split(new string[] { "\r\n" }, StringSplitOptions.None);
						if (sp.Length > 0)
						{
							// Setting key resets the validation state, so the next IsValid read
							// checks the new key.
							key = strOut = sp[0];
						}
						if (sp.Length > 1)
						{
							company = sp[1];
						}
						if (sp.Length > 2)
						{
							// Enum.Parse accepts a model name or number; if it throws, the catch
							// below returns the message, but key and company have already been
							// updated.
							model = (MachineSettings.LicenseInfo.Model)Enum.Parse(typeof(MachineSettings.LicenseInfo.Model), sp[2]);
						}
						return true;
					}
					else if (strOut.StartsWith("ERR\r\n"))
					{
						strOut = strOut.Substring(5); //ERR\r\n
						return false;
					}
					strOut = "An unknown error occurred while retrieving a license from the server.";
					return false;
				}
				catch (WebException Err)
				{
					strOut = Err.Message;
					return false;
				}
				catch (Exception e)
				{
					strOut = e.Message;
					return false;
				}
			}

			public enum Model
			{
				Lite = 0,
				Basic = 1,
				Full = 3,
			}

			/// <summary>
			/// Proxy choice for the license request; the mode starts as DefaultProxy and the
			/// remaining fields are only read in CustomProxy mode.
			/// </summary>
			internal class ProxyInfo : PropertyNotifyBase
			{
				internal enum ProxyModes
				{
					[System.ComponentModel.Description("No Proxy Settings Needed")]
					NoProxy,
					[System.ComponentModel.Description("Use System Proxy Settings")]
					DefaultProxy,
					[System.ComponentModel.Description("Use Custom Proxy Settings")]
					CustomProxy
				}

				private ProxyModes _proxyMode = ProxyModes.DefaultProxy;
				public ProxyModes ProxyMode
				{
					get
					{
						return _proxyMode;
					}
					set
					{
						_proxyMode = value;
						OnPropertyChanged();
					}
				}

				private string _server;
				public string Server
				{
					get
					{
						return _server;
					}
					set
					{
						_server = value;
						OnPropertyChanged();
					}
				}

				private string _user;
				public string User
				{
					get
					{
						return _user;
					}
					set
					{
						_user = value;
						OnPropertyChanged();
					}
				}

				private string _pass;
				public string Pass
				{
					get
					{
						return _pass;
					}
					set
					{
						_pass = value;
						OnPropertyChanged();
					}
				}

				private string _domain;
				public string Domain
				{
					get
					{
						return _domain;
					}
					set
					{
						_domain = value;
						OnPropertyChanged();
					}
				}
			}
		}

		/// <summary>
		/// Changing enabled, location or thumbprint clears the cached certificate, so the next read
		/// searches the store again.
		/// </summary>
		internal class ClientCertificateDetails : PropertyNotifyBase
		{
			private bool _enabled;
			public bool enabled
			{
				get
				{
					return _enabled;
				}
				set
				{
					_enabled = value;
					OnPropertyChanged();
					certificate = null;
				}
			}

			private StoreLocation _location = StoreLocation.CurrentUser;
			public StoreLocation location
			{
				get
				{
					return _location;
				}
				set
				{
					_location = value;
					OnPropertyChanged();
					certificate = null;
				}
			}

			private string _thumbprint = "";
			public string thumbprint
			{
				get
				{
					return _thumbprint;
				}
				set
				{
					_thumbprint = value;
					OnPropertyChanged();
					certificate = null;
				}
			}

			X509Certificate2 _certificate;
			[AllowNullProperty]
			[JsonIgnore]
			public X509Certificate2 certificate
			{
				// Looks in the Personal (My) store of location by thumbprint with validOnly false
				// and caches the first match. A null result is not cached, so later reads search
				// again.
				get
				{
					if (_certificate != null)
					{
						return _certificate;
					}
					if (!_enabled)
					{
						return null;
					}
					if (string.IsNullOrWhiteSpace(thumbprint))
					{
						return null;
					}

					X509Store store = new X509Store(StoreName.My, location);
					store.Open(OpenFlags.ReadOnly);
					try
					{
						var collection = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
						if (collection == null || collection.Count < 1)
						{
							return null;
						}
						return _certificate = collection[0];
					}
					finally
					{
						store.Close();
					}
				}
				protected set
				{
					_certificate = value;
					OnPropertyChanged();
				}
			}

			/// <summary>
			/// Returns false when no certificate resolves; otherwise shows the standard certificate
			/// dialog for it.
			/// </summary>
			public bool DisplayCertificate()
			{
				var certificate = this.certificate;
				if (certificate == null)
				{
					return false;
				}
				X509Certificate2UI.DisplayCertificate(certificate);
				return true;
			}

			/// <summary>
			/// Shows a single-selection picker over the Personal store; choosing one sets
			/// thumbprint, which clears the cache, and cancelling changes nothing.
			/// </summary>
			public void SelectCertificate()
			{
				X509Store store = new X509Store(StoreName.My, location);
				store.Open(OpenFlags.ReadOnly);
				try
				{
					var certs = X509Certificate2UI.SelectFromCollection(
						store.Certificates,
						"Select a Certificate",
						"Select a client certificate to use for server communication.",
						X509SelectionFlag.SingleSelection);
					if (certs != null && certs.Count > 0)
					{
						thumbprint = certs[0].Thumbprint;
					}
				}
				finally
				{
					store.Close();
				}
			}
		}
		/// <summary>
		/// One entry of customUrlReplacements, implementing Globals.IUrlReplacement; its three
		/// strings start empty.
		/// </summary>
		public class CustomUrlReplacement : PropertyNotifyBase, BRIRONO.DormeRo.Client.Platform.Shared.Globals.IUrlReplacement
		{
			private string _Constant = "";
			public string Constant
			{
				get { return _Constant; }
				set
				{
					_Constant = value;
					OnPropertyChanged();
				}
			}

			private string _UrlValue = "";
			public string UrlValue
			{
				get { return _UrlValue; }
				set
				{
					_UrlValue = value;
					OnPropertyChanged();
				}
			}

			private string _LocalValue = "";
			public string LocalValue
			{
				get { return _LocalValue; }
				set
				{
					_LocalValue = value;
					OnPropertyChanged();
				}
			}
		}
		#endregion

		#region Properties

		/// <summary>
		/// Plain string concatenation, so DefaultDataDirectory must end with a path separator.
		/// </summary>
		private static readonly string DEFAULT_FILE_PATH = BRIRONO.DormeRo.Client.Platform.Shared.Globals.DefaultDataDirectory + @"MachineConfig.json";

		/// <summary>
		/// Static fields initialise in source order, so DEFAULT_FILE_PATH is set before FromDisk
		/// runs here; an exception thrown by FromDisk surfaces as a TypeInitializationException.
		/// </summary>
		public static readonly MachineSettings Current = FromDisk();
		
		private LicenseInfo _licenseInfo;
		public LicenseInfo licenseInfo
		{
			// Synchronized accessors lock this MachineSettings instance.
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _licenseInfo;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_licenseInfo = value;
				OnPropertyChanged();
			}
		}

		private string _kioskName = Utils.GetDomainOrWorkgroupName();
		public string kioskName
		{
			get
			{
				return _kioskName;
			}
			set
			{
				_kioskName = value;
				OnPropertyChanged();
			}
		}

		private string _unitName = Environment.MachineName;
		public string unitName
		{
			get
			{
				return _unitName;
			}
			set
			{
				_unitName = value;
				OnPropertyChanged();
			}
		}

		private bool _disableServiceDebug;
		public bool disableServiceDebug
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _disableServiceDebug;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_disableServiceDebug = value;
				OnPropertyChanged();
			}
		}


		private EventBookmark _eventUploadMarker;
		/// <summary>
		/// A bookmark into an event log query, written and read through JSONB64dObjectConverter.
		/// </summary>
		[JsonConverter(typeof(JSONB64dObjectConverter))]
		public EventBookmark eventUploadMarker
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				return _eventUploadMarker;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_eventUploadMarker = value;
				OnPropertyChanged();
			}
		}

		private ClientCertificateDetails _kwsClientCert = new ClientCertificateDetails();
		public ClientCertificateDetails kwsClientCert
		{
			get
			{
				return _kwsClientCert;
			}
			set
			{
				_kwsClientCert = value;
				OnPropertyChanged();
			}
		}

		private KWObservableCollection<CustomUrlReplacement> _customUrlReplacements = new KWObservableCollection<CustomUrlReplacement>();
		public KWObservableCollection<CustomUrlReplacement> customUrlReplacements
		{
			get
			{
				return _customUrlReplacements;
			}
			set
			{
				_customUrlReplacements = value;
				OnPropertyChanged();
			}
		}

		#endregion

		public MachineSettings()
		{
			// Json.NET also runs this constructor before filling properties, so a file with no
			// licenseInfo entry still gets a default one.
			licenseInfo = new LicenseInfo();
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void ReloadEventUploadMarker()
		{
			MachineSettings fd = FromDisk();

			eventUploadMarker = fd.eventUploadMarker;

		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void ToDisk()
		{
			ToDisk(this);
		}

		public static MachineSettings FromDisk()
		{
			MachineSettings msret;

			using (var jsLock = CrossProcessLock.EnterLock(typeof(MachineSettings).FullName))
			{
				// A missing file is replaced by defaults, which are saved immediately.
				if (!File.Exists(DEFAULT_FILE_PATH))
				{
					msret = new MachineSettings();
					msret.ToDisk();
					return msret;
				}

				using (var sr = new StreamReader(DEFAULT_FILE_PATH, Encoding.UTF8))
				using (var reader = new JsonTextReader(sr))
				{
					var serializer = Utils.GetJSONSerializer();
					msret = serializer.Deserialize<MachineSettings>(reader);
				}
				// Property setters run during deserialization; Dirty is cleared afterwards so the
				// loaded object starts unmodified.
				msret.Dirty = false;

				return msret;
			}
		}

		public static void ToDisk(MachineSettings value)
		{
			using (var jsLock = CrossProcessLock.EnterLock(typeof(MachineSettings).FullName))
			{
				// The temporary file sits beside the real one, so the move stays in the same
				// directory.
				string tempPath = DEFAULT_FILE_PATH + ".kwtemp";
				//retry up to 10 times
				for (int i = 0; ; i++)
				{
					Exception ex = null;
					try
					{
						using (var sw = new StreamWriter(tempPath, false, Encoding.UTF8))
						using (var writer = new JsonTextWriter(sw))
						{
							writer.Formatting = Newtonsoft.Json.Formatting.Indented;
							var serializer = Utils.GetJSONSerializer();

							serializer.Serialize(writer, value, typeof(MachineSettings));
						}

						// A false result from the verify-and-move counts as a failed attempt and
						// is retried.
						if (Utils.VerifyMoveJsonFile(tempPath, DEFAULT_FILE_PATH))
						{
							//write + read verified! Done!
							break;
						}
					}
					catch (Exception e)
					{
						ex = e;
					}

					if (i == 10)
					{
						// Includes the last exception when there was one; if the last attempt only
						// failed verification, no exception text is added.
						throw new Exception("Could not update settings file: " + DEFAULT_FILE_PATH + ", from temp: " + tempPath + (ex != null ? ". " + ex : ""));
					}
					Thread.Sleep(10);

				} //retry loop

			}
		}
	}
}
