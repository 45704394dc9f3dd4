/*
 * Holds one client deployment's settings as a mutable object whose public read/write properties
 * are stored and loaded through System.Xml.Serialization, alongside enums for its choice-valued
 * options. Properties marked XmlIgnore are derived views for callers: booleans that each select
 * one enum value when set to true, string forms of enums, and parsed forms of the filter and
 * override lines. Some setters keep related settings in step, such as Edition clearing
 * RunAsBackupOperator for DL and GetLatestClientUpdates copying into GetLatestJRE. Because of
 * this, the order in which properties are assigned can change the result. CheckValidity, also
 * reached through IsValid, fills a missing default account name before it checks custom field
 * names.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using Garmevan.Utils;
using System.Linq;

namespace Garmevan.ClientDeployment
{
	/// <summary>
	/// The values are fixed at 0, 1 and 2. A Deployment built without defaults starts as DL, the
	/// zero value.
	/// </summary>
	public enum ClientEdition
	{
		DL = 0,
		SE = 1,
		ESE = 2,
		// The workstation client is the ESE edition, built by BuildGen3.
		WorkstationEdition = ESE,
	}

	/// <summary>
	/// Without explicit values these number from zero, so a new Deployment defaults to x64 and
	/// Windows.
	/// </summary>
	public enum Platform { x64, x86 };
	public enum OS { Windows, Linux, Mac };

	/// <summary>
	/// WarnAfter4Days is the zero value and so the default. Each of the three
	/// SkippedBackupsWarning* booleans below selects one member.
	/// </summary>
	public enum SkippedBackupsWarning
	{
		WarnAfter4Days,
		WarnImmediately,
		DontWarn
	}

	/// <summary>
	/// None is the default, and ProxyTypeRequiresHost is true only for HTTP and SOCKSv5.
	/// </summary>
	public enum ProxyType
	{
		None,
		Automatic,
		HTTP,
		SOCKSv5
	}
	/// <summary>
	/// SameAsOS is the zero value and therefore the default for ClientLocale.
	/// </summary>
	public enum ClientLocale
	{
		SameAsOS,
		SameAsMSI,
	}

	/// <summary>
	/// Advanced is the default unless loadDefaults picks FolderOnly. DisplayLicenceEnabled treats
	/// the first three members as able to show the licence and the last two as not.
	/// </summary>
	public enum InstallerUI
	{
		Advanced,
		FeaturesAndFolder,
		FolderOnly,
		Minimal,
		None
	}


	/// <summary>
	/// InitialSelection, Exclusions, CustomFields and ExtraFiles return the stored arrays, so
	/// editing their elements changes this object without passing through a setter.
	/// </summary>
	public class Deployment
	{
		/// <summary>
		/// Both protocol versions start at int.MaxValue and stay there unless assigned or loaded.
		/// </summary>
		private int seDlprotocolVersion = int.MaxValue;

		private int eseProtocolVersion = int.MaxValue;

		private string accountCreateKey;
		private string accountGroupName;
		private string accountNameDefault;
		private bool allowAccountCreation;
		private bool autoBackupEnabled;
		private DateTime autoBackupTime;
		private bool backupOnShutdownEnabled;
		private bool backupOnShutdownPrompt;
		private bool backupOnShutdownShowProgress;
		private bool checkCRL;
		private bool confirmPassword;
		private string[] customFields;
		private bool customFieldsEnabled;
		private ClientEdition edition;
		private DateTime exclusionCutOffDate;
		private bool exclusionCutOffDateEnabled;
		private string[] exclusions;
		private bool exclusionsEnabled;
		private string[] extraFiles;
		private bool includeJRE;
		private bool getLatestJRE;
		private bool getLatestClientUpdates;
		private string[] initialSelection;
		private bool initialSelectionEnabled;
		private InstallerUI installerUI;
		private bool loadedFromFile;
		private int maxSnoozeCount;
		private string nameServerIP;
		private Platform platform;
		private string proxyHost;
		private int proxyPort;
		private ProxyType proxyType;
		private bool restrictAccountSettingsChange;
		private bool restrictBackupCancel;
		private bool restrictPasswordChange;
		private bool restrictProgramOptionsChange;
		private bool restrictScheduleChange;
		private bool restrictSelectionChange;
		private bool runAsBackupOperator;
		private bool fSB;
		private bool remoteAccess;
		private BindingList<SelectionFilter> selectionFilters;
		private SkippedBackupsWarning skippedBackupsWarning;
		private bool useDialup;
		/// <summary>
		/// The two lists are readonly and created once. The *AsArray properties copy values into
		/// and out of them, and the *List properties expose them directly.
		/// </summary>
		private readonly List<string> propertyOverrides;
		private readonly List<string> customClientSettings;
		private bool streamingBackup;
		private bool deltaPatch;
		private bool compressionLz4;
		private bool showAdvancedSEOptions;
		private string locale;

		private OS operatingSystem;
		private ClientLocale _clientLocale;

		private string brandId = "A5BP";

		/// <summary>
		/// Fills every array with an empty one, so the loop in CheckValidity sees no null, and
		/// turns all six Restrict* flags on. The remaining fields keep their type defaults.
		/// </summary>
		public Deployment()
		{
			this.selectionFilters = new BindingList<SelectionFilter>();
			this.selectionFilters.AllowEdit = true;
			this.selectionFilters.AllowNew = true;
			this.selectionFilters.AllowRemove = true;

			this.customFields = new string[0];
			this.extraFiles = new string[0];
			this.exclusions = new string[0];
			this.exclusionsEnabled = false;
			this.exclusionCutOffDateEnabled = false;
			this.initialSelection = new string[0];
			// Goes through the property, which sets the field even though the getter may report
			// en-US for SE and ESE.
			this.Locale = "en-US";

			this.restrictAccountSettingsChange = true;
			this.restrictBackupCancel = true;
			this.restrictPasswordChange = true;
			this.restrictProgramOptionsChange = true;
			this.restrictScheduleChange = true;
			this.restrictSelectionChange = true;

			this.propertyOverrides = new List<string>();

			this.customClientSettings = new List<string>();
		}

		/// <summary>
		/// Runs the parameterless constructor first, then overwrites a set of fields with starting
		/// values when loadDefaults is true. Passing false gives the same object as new
		/// Deployment().
		/// </summary>
		public Deployment(bool loadDefaults)
			: this()
		{
			if (loadDefaults)
			{
				this.customFields = new string[] { "Work telephone", "Home telephone" };
				this.exclusionCutOffDate = new DateTime(2000, 1, 1);
				// Assigned straight to the field, so ValidateExclusions does not run; every entry
				// here already starts with "*.".
				this.exclusions = new string[] { "*.mp3", "*.wma", "*.wmv", "*.avi", "*.mpg", "*.vob" };
				// Goes through Filters, which splits each line at its first '=' into a
				// SelectionFilter. For example, "Web pages=*.htm*" gives description "Web pages"
				// and mask "*.htm*".
				this.Filters = new string[] {"MS Office documents=*.doc;*.xls;*.ppt;*.dot;*.docx;*.docm;*.dotx;*.dotm;*.xlsx;*.xlsm;*.xltx;*.xltm;*.xlsb;*.xlam;*.pptx;*.pptm;*.potx;*.potm;*.ppam;*.ppsx;*.ppsm",
					"MS Access databases=*.mdb;*.accdb;*.accde;*.accdt:*.accdr",
					"MS Outlook email=*.pst;*.dbx;*.wab",
					"Web pages=*.htm*",
					"Graphics=*.jpg;*.gif;*.bmp;*.tiff;*.png"
				};
				// Each entry is a path, then '=', then a filter description; here that description
				// names the MS Office documents filter set just above.
				this.initialSelection = new string[] { @"*HOME\My Documents=MS Office documents", @"*HOME\Documents=MS Office documents" };
				this.initialSelectionEnabled = true;
				this.edition = ClientEdition.ESE;
				this.installerUI = InstallerUI.FolderOnly;
				this.autoBackupEnabled = true;
				// The date part is January 1 of year 1, so the value carries only the 19:00 time
				// of day.
				this.autoBackupTime = new DateTime(1, 1, 1, 19, 0, 0);
				this.includeJRE = true;
				this.getLatestJRE = true;
				this.getLatestClientUpdates = true;
				this.confirmPassword = true;
				this.maxSnoozeCount = 10;
				this.accountNameDefault = "%ComputerName%";
				this.streamingBackup = true;
				this.deltaPatch = true;
				this.compressionLz4 = true;
				this.showAdvancedSEOptions = false;
				this.fSB = true;
				this.remoteAccess = true;
			}
		}

		public ClientEdition Edition
		{
			get { return edition; }
			// Choosing DL turns RunAsBackupOperator off. Other editions leave it as it was, which
			// is why IsESE and IsStandardSE clear it themselves.
			set
			{
				edition = value;
				if ((edition == ClientEdition.DL))
				{
					RunAsBackupOperator = false;
				}
			}
		}

		public bool DeltaPatch
		{
			get { return deltaPatch; }
			set { deltaPatch = value; }
		}

		public bool StreamingBackup
		{
			get { return streamingBackup; }
			set { streamingBackup = value; }
		}

		public bool CompressionLz4
		{
			get { return compressionLz4; }
			set { compressionLz4 = value; }
		}

		public bool RunAsBackupOperator
		{
			get { return runAsBackupOperator; }
			set { runAsBackupOperator = value; }
		}

		public bool FSB
		{
			get { return fSB; }
			set { fSB = value; }
		}

		public bool RemoteAccess
		{
			get { return remoteAccess; }
			set { remoteAccess = value; }
		}

		public Platform OSPlatform
		{
			get { return platform; }
			set { platform = value; }
		}

		public OS OperatingSystem
		{
			get { return operatingSystem; }
			set { operatingSystem = value; }
		}

		public InstallerUI InstallerUI
		{
			get { return installerUI; }
			set { installerUI = value; }
		}

		/// <summary>
		/// The stored locale is returned only for DL; SE and ESE always read as en-US. For example,
		/// Edition SE with Locale set to fr-FR reads en-US, and switching back to DL reads fr-FR
		/// again. Saving stores the getter's result, so an SE or ESE deployment is written with
		/// en-US.
		/// </summary>
		public string Locale
		{
			get
			{
				if (!IsSE && !IsESE)
				{
					return locale;
				}
				else
				{
					return "en-US";
				}
			}
			set { locale = value; }
		}

		public ClientLocale ClientLocale
		{
			get { return _clientLocale; }
			set { _clientLocale = value; }
		}

		public bool DisplayLicence { get; set; }

		public int SeDlprotocolVersion { get => seDlprotocolVersion; set => seDlprotocolVersion = value; }

		public int EseProtocolVersion { get => eseProtocolVersion; set => eseProtocolVersion = value; }

		/// <summary>
		/// Trims surrounding whitespace on the way in. A null value throws NullReferenceException
		/// from Trim.
		/// </summary>
		public string NameServerIP
		{
			get { return nameServerIP; }
			set { nameServerIP = value.Trim(); }
		}

		public bool AllowAccountCreation
		{
			get { return allowAccountCreation; }
			set { allowAccountCreation = value; }
		}

		public string AccountCreateKey
		{
			get { return accountCreateKey; }
			set { accountCreateKey = value; }
		}

		public string AccountNameDefault
		{
			get { return accountNameDefault; }
			set { accountNameDefault = value; }
		}

		/// <summary>
		/// Stores the value uppercased with the current culture. A null value throws
		/// NullReferenceException.
		/// </summary>
		public string AccountGroupName
		{
			get { return accountGroupName; }
			set { accountGroupName = value.ToUpper(); }
		}

		public string GroupLevelEncryptionKey { get; set; }


		public ProxyType ProxyType
		{
			get { return proxyType; }
			set { proxyType = value; }
		}

		public string ProxyHost
		{
			get { return proxyHost; }
			set { proxyHost = value; }
		}

		public int ProxyPort
		{
			get { return proxyPort; }
			set { proxyPort = value; }
		}

		public bool AutoBackupEnabled
		{
			get { return autoBackupEnabled; }
			set { autoBackupEnabled = value; }
		}

		public DateTime AutoBackupTime
		{
			get { return autoBackupTime; }
			set { autoBackupTime = value; }
		}

		public bool BackupOnShutdownEnabled
		{
			get { return backupOnShutdownEnabled; }
			set { backupOnShutdownEnabled = value; }
		}

		public bool BackupOnShutdownPrompt
		{
			get { return backupOnShutdownPrompt; }
			set { backupOnShutdownPrompt = value; }
		}

		public bool BackupOnShutdownShowProgress
		{
			get { return backupOnShutdownShowProgress; }
			set { backupOnShutdownShowProgress = value; }
		}

		public SkippedBackupsWarning SkippedBackupsWarning
		{
			get { return skippedBackupsWarning; }
			set { skippedBackupsWarning = value; }
		}

		/// <summary>
		/// The setter replaces the list instance, so anything bound to the old list keeps the old
		/// one. Filters edits whichever list is current.
		/// </summary>
		public BindingList<SelectionFilter> SelectionFilters
		{
			get { return selectionFilters; }
			set { selectionFilters = value; }
		}

		public string[] InitialSelection
		{
			get { return initialSelection; }
			set { initialSelection = value; }
		}

		public bool InitialSelectionEnabled
		{
			get { return initialSelectionEnabled; }
			set { initialSelectionEnabled = value; }
		}

		/// <summary>
		/// Every assignment normalizes the given array in place, so the caller's array is changed
		/// as well.
		/// </summary>
		public string[] Exclusions
		{
			get { return exclusions; }
			set
			{
				exclusions = value;
				ValidateExclusions();
			}
		}

		public bool ExclusionsEnabled
		{
			get { return exclusionsEnabled; }
			set { exclusionsEnabled = value; }
		}

		/// <summary>
		/// Makes each entry start with "*.": "*.mp3" stays as it is, ".mp3" and "mp3" both become
		/// "*.mp3", and "*mp3" becomes "*.*mp3". A null array or a null entry throws
		/// NullReferenceException.
		/// </summary>
		private void ValidateExclusions()
		{
			for (int i = 0; i < exclusions.Length; i++)
			{
				string exclusion = exclusions[i];

				if (!exclusion.StartsWith("*."))
				{
					if (exclusion.StartsWith("."))
					{
						exclusion = "*" + exclusion;
					}
					else
					{
						exclusion = "*." + exclusion;
					}
				}

				this.exclusions[i] = exclusion;
			}
		}

		public DateTime ExclusionCutOffDate
		{
			get { return exclusionCutOffDate; }
			set { exclusionCutOffDate = value; }
		}

		public bool ExclusionCutOffDateEnabled
		{
			get { return exclusionCutOffDateEnabled; }
			set { exclusionCutOffDateEnabled = value; }
		}

		public string[] CustomFields
		{
			get { return customFields; }
			set { customFields = value; }
		}

		public bool CustomFieldsEnabled
		{
			get { return customFieldsEnabled; }
			set { customFieldsEnabled = value; }
		}

		public bool IncludeJRE
		{
			get { return includeJRE; }
			set { includeJRE = value; }
		}

		public bool GetLatestJRE
		{
			get { return getLatestJRE; }
			set { getLatestJRE = value; }
		}

		/// <summary>
		/// Kept out of XML, so loading goes through GetLatestClientUpdatesStored rather than this
		/// setter, which also overwrites GetLatestJRE.
		/// </summary>
		[XmlIgnore]
		public bool GetLatestClientUpdates
		{
			get { return getLatestClientUpdates; }
			set
			{
				getLatestClientUpdates = value;
				this.GetLatestJRE = value;
			} // Get latest JRE, too
		}

		/// <summary>
		/// The stored GetLatestClientUpdates element: it sets only this flag, so loading keeps the
		/// stored GetLatestJRE whatever the order of the elements.
		/// </summary>
		[XmlElement("GetLatestClientUpdates")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool GetLatestClientUpdatesStored
		{
			get { return getLatestClientUpdates; }
			set { getLatestClientUpdates = value; }
		}

		public bool UseDialup
		{
			get { return useDialup; }
			set { useDialup = value; }
		}

		public bool CRLCheckingEnabled
		{
			get { return checkCRL; }
			set { checkCRL = value; }
		}

		public bool ConfirmPassword
		{
			get { return confirmPassword; }
			set { confirmPassword = value; }
		}

		public string[] ExtraFiles
		{
			get { return extraFiles; }
			set { extraFiles = value; }
		}

		/// <summary>
		/// The getter returns a fresh copy of the list. The setter replaces the list's contents in
		/// place; a null value throws ArgumentNullException after the list has already been
		/// cleared.
		/// </summary>
		public string[] PropertyOverridesAsArray
		{
			get { return this.PropertyOverridesList.ToArray(); }
			set
			{
				this.PropertyOverridesList.Clear();
				this.PropertyOverridesList.AddRange(value);
			}
		}

		/// <summary>
		/// Works like PropertyOverridesAsArray, but on the custom client settings list.
		/// </summary>
		public string[] CustomClientSettingsAsArray
		{
			get { return this.CustomClientSettingsList.ToArray(); }
			set
			{
				this.CustomClientSettingsList.Clear();
				this.CustomClientSettingsList.AddRange(value);
			}
		}


		public bool RestrictBackupCancel
		{
			get { return restrictBackupCancel; }
			set { restrictBackupCancel = value; }
		}

		public bool RestrictScheduleChange
		{
			get { return restrictScheduleChange; }
			set { restrictScheduleChange = value; }
		}

		public bool RestrictSelectionChange
		{
			get { return restrictSelectionChange; }
			set { restrictSelectionChange = value; }
		}

		public bool RestrictAccountSettingsChange
		{
			get { return restrictAccountSettingsChange; }
			set { restrictAccountSettingsChange = value; }
		}

		public bool RestrictProgramOptionsChange
		{
			get { return restrictProgramOptionsChange; }
			set { restrictProgramOptionsChange = value; }
		}

		public bool RestrictPasswordChange
		{
			get { return restrictPasswordChange; }
			set { restrictPasswordChange = value; }
		}

		public int MaxSnoozeCount
		{
			get { return maxSnoozeCount; }
			set { maxSnoozeCount = value; }
		}

		/// <summary>
		/// Kept out of XML, so a freshly loaded object reads false until a caller sets it.
		/// </summary>
		[XmlIgnore]
		public bool IsLoaded
		{
			get { return this.loadedFromFile; }
			set { if (value) { this.loadedFromFile = true; } else { this.loadedFromFile = false; } }
		}

		/// <summary>
		/// The edition setters act only on true; assigning false leaves the edition unchanged. For
		/// any named edition, exactly one of IsDL, IsSE and IsESE reads true.
		/// </summary>
		[XmlIgnoreAttribute]
		public bool IsDL
		{
			get { return (this.Edition == ClientEdition.DL); }
			set { if (value == true) { this.Edition = ClientEdition.DL; } }
		}

		[XmlIgnoreAttribute]
		public bool IsSE
		{
			get { return (this.Edition == ClientEdition.SE); }
			set { if (value == true) { this.Edition = ClientEdition.SE; } }
		}

		[XmlIgnoreAttribute]
		public bool IsESE
		{
			get { return (this.Edition == ClientEdition.ESE); }
			set { if (value == true) { this.Edition = ClientEdition.ESE; this.RunAsBackupOperator = false; } }
		}

		/// <summary>
		/// IsStandardSE and IsBackupOperator split SE by RunAsBackupOperator. For DL or ESE both
		/// read false.
		/// </summary>
		[XmlIgnoreAttribute]
		public bool IsStandardSE
		{
			get { return (this.Edition == ClientEdition.SE) && !this.RunAsBackupOperator; }
			set
			{
				if (value == true)
				{
					this.Edition = ClientEdition.SE;
					this.RunAsBackupOperator = false;
				}
			}
		}

		[XmlIgnoreAttribute]
		public bool IsBackupOperator
		{
			get { return (this.Edition == ClientEdition.SE) && this.RunAsBackupOperator; }
			set
			{
				if (value == true)
				{
					this.Edition = ClientEdition.SE;
					this.RunAsBackupOperator = true;
				}
			}
		}

		[XmlIgnoreAttribute]
		public bool ShowAdvancedSEOptions
		{
			get
			{
				return this.showAdvancedSEOptions;
			}
			set
			{
				this.showAdvancedSEOptions = value;
			}
		}

		/// <summary>
		/// WorkstationEdition shares ESE's value, and Enum.GetName does not guarantee which of two
		/// such names it returns.
		/// </summary>
		[XmlIgnoreAttribute]
		public string EditionAsString
		{
			get { return Enum.GetName(typeof(ClientEdition), this.Edition); }
		}

		[XmlIgnoreAttribute]
		public string OSPlatformAsString
		{
			get { return Enum.GetName(typeof(Platform), this.OSPlatform); }
		}

		[XmlIgnoreAttribute]
		public bool OSPlatformX86
		{
			get { return (this.OSPlatform == Platform.x86); }
			set { if (value == true) this.OSPlatform = Platform.x86; }
		}

		[XmlIgnoreAttribute]
		public bool OSPlatformX64
		{
			get { return (this.OSPlatform == Platform.x64); }
			set { if (value == true) this.OSPlatform = Platform.x64; }
		}

		[XmlIgnoreAttribute]
		public bool InstallerUIFeaturesAndFolder
		{
			get { return (this.InstallerUI == InstallerUI.FeaturesAndFolder); }
			set { if (value == true) { this.InstallerUI = InstallerUI.FeaturesAndFolder; this.DisplayLicenceEnabled = GetLicenceExists(); } }
		}

		[XmlIgnoreAttribute]
		public bool InstallerUIFolderOnly
		{
			get { return (this.InstallerUI == InstallerUI.FolderOnly); }
			set { if (value == true) { this.InstallerUI = InstallerUI.FolderOnly; this.DisplayLicenceEnabled = GetLicenceExists(); } }
		}

		/// <summary>
		/// Minimal and None also turn DisplayLicence off.
		/// </summary>
		[XmlIgnoreAttribute]
		public bool InstallerUIMinimal
		{
			get { return (this.InstallerUI == InstallerUI.Minimal); }
			set { if (value == true) { this.InstallerUI = InstallerUI.Minimal; this.DisplayLicenceEnabled = GetLicenceExists(); this.DisplayLicence = false; } }
		}

		[XmlIgnoreAttribute]
		public bool InstallerUINone
		{
			get { return (this.InstallerUI == InstallerUI.None); }
			set
			{
				if (value == true)
				{
					this.InstallerUI = InstallerUI.None;
					this.DisplayLicence = false;
					this.DisplayLicenceEnabled = false;
				}
			}
		}

		/// <summary>
		/// Checks for Licence.rtf in a Deployment folder under the user's ApplicationData folder on
		/// every call, with no caching.
		/// </summary>
		private static bool GetLicenceExists()
		{
			var file = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Deployment"), "Licence.rtf");

			return File.Exists(file);
		}

		/// <summary>
		/// Reads the disk on every get. It is false when the licence file is missing; otherwise it
		/// is true for Advanced, FeaturesAndFolder and FolderOnly and false for Minimal and None.
		/// An InstallerUI value outside the enum throws ArgumentOutOfRangeException. The setter
		/// ignores its value, so the assignments in the InstallerUI* setters leave the result to
		/// this getter.
		/// </summary>
		[XmlIgnoreAttribute]
		public bool DisplayLicenceEnabled
		{
			get
			{
				if (GetLicenceExists() == false)
				{
					return false;
				}

				switch (this.installerUI)
				{
					case InstallerUI.Advanced:
					case InstallerUI.FeaturesAndFolder:
					case InstallerUI.FolderOnly:
						return true;

					case InstallerUI.Minimal:
					case InstallerUI.None:
						return false;

					default:
						{
							throw new ArgumentOutOfRangeException();
						}
				}
			}
			set { }
		}

		/// <summary>
		/// IsLocal is StreamingBackup under another name, and IsRemote is its inverse.
		/// </summary>
		[XmlIgnoreAttribute]
		public bool IsLocal
		{
			get { return StreamingBackup; }
			set { StreamingBackup = value; }
		}

		[XmlIgnoreAttribute]
		public bool IsRemote
		{
			get { return !StreamingBackup; }
		}

		/// <summary>
		/// The getter reads only CompressionLz4. Setting true turns on both LZ4 and DeltaPatch.
		/// Setting false turns LZ4 off and makes DeltaPatch follow StreamingBackup; for example,
		/// false with StreamingBackup off leaves both LZ4 and DeltaPatch off.
		/// </summary>
		[XmlIgnoreAttribute]
		public bool IsMinTimeAndDisk
		{
			get { return CompressionLz4; }
			set
			{
				if (value)
				{
					DeltaPatch = true;
					CompressionLz4 = true;
				}
				else
				{
					CompressionLz4 = false;
					if (StreamingBackup)
					{
						DeltaPatch = true;
					}
					else
					{
						DeltaPatch = false;
					}
				}
			}
		}

		/// <summary>
		/// This is always the inverse of IsMinTimeAndDisk.
		/// </summary>
		[XmlIgnoreAttribute]
		public bool IsMinTxSize
		{
			get { return !CompressionLz4; }
		}

		/// <summary>
		/// The setter uses Enum.Parse, which is case-sensitive here and throws ArgumentException
		/// for an unknown name such as "http".
		/// </summary>
		[XmlIgnoreAttribute]
		public string ProxyTypeAsString
		{
			get { return Enum.GetName(typeof(ProxyType), this.ProxyType); }
			set { this.ProxyType = (ProxyType)Enum.Parse(typeof(ProxyType), value); }
		}

		/// <summary>
		/// Formats the raw fields, so host "proxy" and port 8080 give "proxy:8080", and a null host
		/// gives ":8080".
		/// </summary>
		[XmlIgnoreAttribute]
		public string ProxyHostPort
		{
			get { return string.Format("{0}:{1}", this.proxyHost, this.proxyPort); }
		}

		[XmlIgnoreAttribute]
		public string[] ProxyTypeNames
		{
			get { return Enum.GetNames(typeof(ProxyType)); }
		}

		[XmlIgnoreAttribute]
		public bool ProxyTypeRequiresHost
		{
			get { return this.ProxyType == ProxyType.HTTP || this.ProxyType == ProxyType.SOCKSv5; }
		}

		/// <summary>
		/// The getter builds a new array of "Description=Mask" lines each time. The setter clears
		/// the current list but keeps the same instance, then adds one SelectionFilter per line,
		/// split at the first '='. Lines without '=' or starting with it are dropped, and any later
		/// '=' signs stay in the mask.
		/// </summary>
		[XmlIgnoreAttribute]
		public string[] Filters
		{
			get
			{
				var filters = new string[selectionFilters.Count];

				for (int i = 0; i < selectionFilters.Count; i++)
				{
					var filter = selectionFilters[i];

					filters[i] = string.Format("{0}={1}", filter.Description, filter.Mask);
				}

				return filters;
			}
			set
			{
				selectionFilters.Clear();

				foreach (var filter in value)
				{
					var i = filter.IndexOf('=');

					if (i > 0)
					{
						selectionFilters.Add(new SelectionFilter(filter.Substring(0, i), filter.Substring(i + 1)));
					}
				}
			}
		}

		[XmlIgnoreAttribute]
		public bool SkippedBackupsWarningWarnAfter4Days
		{
			get { return this.skippedBackupsWarning == SkippedBackupsWarning.WarnAfter4Days; }
			set { if (value == true) { this.skippedBackupsWarning = SkippedBackupsWarning.WarnAfter4Days; } }
		}

		[XmlIgnoreAttribute]
		public bool SkippedBackupsWarningWarnImmediately
		{
			get { return this.skippedBackupsWarning == SkippedBackupsWarning.WarnImmediately; }
			set { if (value == true) this.skippedBackupsWarning = SkippedBackupsWarning.WarnImmediately; }
		}

		[XmlIgnoreAttribute]
		public bool SkippedBackupsWarningDontWarn
		{
			get { return this.skippedBackupsWarning == SkippedBackupsWarning.DontWarn; }
			set { if (value == true) this.skippedBackupsWarning = SkippedBackupsWarning.DontWarn; }
		}

		[XmlIgnoreAttribute]
		public List<string> PropertyOverridesList
		{
			get { return this.propertyOverrides; }
		}

		[XmlIgnoreAttribute]
		public List<string> CustomClientSettingsList
		{
			get { return this.customClientSettings; }
		}

		/// <summary>
		/// Splits at the first '=': "a=b=c" gives key "a" and value "b=c", "=x" gives an empty key,
		/// and a line with no '=' gives a default pair whose key and value are null.
		/// </summary>
		public static KeyValuePair<string, string> NameValueFromLine(string nameValue)
		{
			int indexOfEq = nameValue.IndexOf('=');

			if (indexOfEq >= 0)
			{
				var name = nameValue.Substring(0, indexOfEq);
				var value = nameValue.Substring(indexOfEq + 1);
				return new KeyValuePair<string, string>(name, value);
			}

			return new KeyValuePair<string, string>();
		}

		/// <summary>
		/// Parsed lazily on each enumeration, so it reflects the list at that moment; lines without
		/// '=' come out as default pairs.
		/// </summary>
		[XmlIgnoreAttribute]
		public IEnumerable<KeyValuePair<string, string>> PropertyOverrides
		{
			get
			{
				foreach (var nameValue in this.PropertyOverridesList)
				{
					yield return NameValueFromLine(nameValue);
				}
			}
		}

		/// <summary>
		/// Reading this runs CheckValidity without exceptions, which can also fill an empty
		/// AccountNameDefault. The setter does nothing.
		/// </summary>
		[XmlIgnoreAttribute]
		public bool IsValid
		{
			get { return this.CheckValidity(false); }
			set { }
		}

		public string BrandId { get => brandId; set => brandId = value; }

		[XmlIgnoreAttribute]
		public string OSAsString
		{
			get
			{
				return System.Enum.GetName(typeof(OS), operatingSystem);
			}
		}

		/// <summary>
		/// Fills a null or empty default account name with %ComputerName% before any check, even
		/// when the method then returns false. A custom field with '=' or ';' anywhere after its
		/// first character fails the check: the method throws a plain Exception naming the field
		/// when throwExceptions is true, and returns false otherwise. A null CustomFields array
		/// throws NullReferenceException.
		/// </summary>
		public bool CheckValidity(bool throwExceptions)
		{
			if (string.IsNullOrEmpty(accountNameDefault))
				accountNameDefault = "%ComputerName%";

			foreach (var customField in this.CustomFields)
			{
				if (customField.IndexOfAny(new char[] { '=', ';' }) > 0)
				{
					if (throwExceptions)
						throw new Exception("Invalid characters in custom field name " + customField);
					return false;
				}
			}

			return true;
		}
	}

}
