/*
 * Base class for plugins that hold an array of pages, drive them through a stopped/started life
 * cycle and keep settings in the registry. Init stores the container and moves the state from
 * uninitialized to stopped. Start and Stop then switch between stopped and started, and Init,
 * Start, Stop, Save and Refresh each forward to every page in m_apipPages. Machine-wide properties
 * go through CMachInfo and per-user ones through Microsoft.Win32.Registry, both under paths built
 * from the plugin's Name. Service result codes are mapped to ReturnCode by static tables built
 * once in the static constructor, and results the caller did not accept are thrown as
 * PluginException.
 */
using libTMachInfo;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PluginLib
{
	public class Plugin	// Abstract class: no public constructor
	{
		// constants

		public const string S_PRODUCT_NAME_ID = "Solvimex.ServiceStation";

		// inner types

		public delegate void EventLogger(SeverityLevel nSeverity, string sError);

		public enum RunState : int
		{
			ST_UNINITIALIZED	= 0,
			ST_STOPPED			= 1,
			ST_STARTED			= 2
		}

		// static variables

		private static TraceSource				tsTracer						= new TraceSource("PluginLib.Plugin");
		/// <summary>
		/// Maps only four service codes; ServiceCodeConvert treats any other CMachInfo code as
		/// RC_FAILURE.
		/// </summary>
		private static Dictionary<CMachInfo.ReturnCode, ReturnCode> m_dictServiceCodeConvertor		= new Dictionary<CMachInfo.ReturnCode, ReturnCode>();
		/// <summary>
		/// Filled from localized resources; RC_UNTRUSTED_FILE and RC_LAST have no entry, so
		/// ErrorCodeToString falls back to the unknown text for them.
		/// </summary>
		private static Dictionary<ReturnCode, string>			m_dictRetCodeToString			= new Dictionary<ReturnCode, string>();

		// instance variables

		protected IPluginContainer				m_picContainerApp;
		protected string						m_sCaption;
		protected uint							m_nDisplayOrder;
		protected string						m_sName;
		/// <summary>
		/// Starts at ST_UNINITIALIZED (value 0) until Init sets ST_STOPPED; only Init, Start and
		/// Stop change it.
		/// </summary>
		private RunState						m_nState;
		protected BitmapImage					m_bmTabImage = null;

		/// <summary>
		/// Must be assigned by the derived class before Init; Init, Start, Stop, Save and Refresh
		/// each iterate it, so a null array makes them throw.
		/// </summary>
		protected PluginPage[]					m_apipPages;

		// properties

		public string Caption
		{
			get
			{
				return m_sCaption;
			}
		}

		public string Name
		{
			get
			{
				return m_sName;
			}
		}

		public uint DisplayOrder
		{
			get
			{
				return m_nDisplayOrder;
			}

			set
			{
				m_nDisplayOrder = value;
			}
		}

		protected string RegPath
		{
			get
			{
				// Used by ConstructPropertyPath, which appends a partial path before the result is
				// handed to CMachInfo.
				return "HKLM\\SOFTWARE\\Solvimex\\TSU\\Plugins\\" + m_sName;
			}
		}

		protected string RegUserPath
		{
			get
			{
				// Written as a root key name followed by a subkey path, the form Registry.GetValue
				// and SetValue take in ReadUserProperty and WriteUserProperty.
				return "HKEY_CURRENT_USER\\Software\\Solvimex\\TSU\\Plugins\\" + m_sName;
			}
		}

		public RunState State
		{
			get
			{
				return m_nState;
			}
		}

		public BitmapImage TabImage
		{
			get
			{
				return m_bmTabImage;
			}
		}

		// static constructor

		static Plugin()
		{
			tsTracer.TraceInformation("[static Plugin] ==>");

			m_dictServiceCodeConvertor.Add(CMachInfo.ReturnCode.RC_SUCCESS,				ReturnCode.RC_SUCCESS);
			m_dictServiceCodeConvertor.Add(CMachInfo.ReturnCode.RC_ACCESS_DENIED,		ReturnCode.RC_ACCESS_DENIED);
			m_dictServiceCodeConvertor.Add(CMachInfo.ReturnCode.RC_FAILURE,				ReturnCode.RC_FAILURE);
			m_dictServiceCodeConvertor.Add(CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND,	ReturnCode.RC_RESOURCE_NOT_FOUND);

			m_dictRetCodeToString.Add(ReturnCode.RC_ACCESS_DENIED,			Properties.Resources.RC_AccessDenied);
			m_dictRetCodeToString.Add(ReturnCode.RC_FAILURE,				Properties.Resources.RC_Failure);
			m_dictRetCodeToString.Add(ReturnCode.RC_INVALID_ARG,			Properties.Resources.RC_InvalidArg);
			m_dictRetCodeToString.Add(ReturnCode.RC_INVALID_OP,				Properties.Resources.RC_InvalidOp);
			m_dictRetCodeToString.Add(ReturnCode.RC_RESOURCE_NOT_FOUND,		Properties.Resources.RC_ResourceNotFound);
			m_dictRetCodeToString.Add(ReturnCode.RC_SUCCESS,				Properties.Resources.RC_Success);

			tsTracer.TraceInformation("[static Plugin] <==");
		}

		// constructors

		protected Plugin()
		{
			tsTracer.TraceInformation("[Plugin] ==>");

			// Default caption, which a derived class may overwrite.
			m_sCaption = "Plugin";

			tsTracer.TraceInformation("[Plugin] <==");
		}

		// Public methods

		public virtual string ErrorCodeToString(uint nCode)
		{
			tsTracer.TraceInformation("[ErrorCodeToString] ==> nCode [{0}]", nCode);

			string sError;

			try
			{
				// The uint is cast without a range check; a value with no dictionary entry, such
				// as 6 or 42, makes the indexer throw KeyNotFoundException, which is caught below.
				sError = m_dictRetCodeToString[(ReturnCode) nCode];
			}
			catch (Exception ex)
			{
				tsTracer.TraceEvent(TraceEventType.Warning, 0, "{0}", ex);

				// Example: nCode 6 yields the RC_Unknown resource text followed by " 6".
				sError = Properties.Resources.RC_Unknown + " " + nCode;
			}

			tsTracer.TraceInformation("[ErrorCodeToString] <== sError [{0}]", sError);

			return sError;
		}

		// Protected methods

		protected void EventLoggerCallback(SeverityLevel nSeverity, string sError)
		{
			// Matches the EventLogger signature so it can be handed out as that delegate; it needs
			// Init to have stored the container first.
			m_picContainerApp.ErrorLog(this, nSeverity, sError);
		}

		/// <summary>
		/// Translates a CMachInfo result and throws PluginException unless the result is RC_SUCCESS
		/// or nAcceptable, so only those two values are ever returned. Example: with nAcceptable
		/// set to RC_RESOURCE_NOT_FOUND, a not-found result is returned, while RC_ACCESS_DENIED is
		/// thrown.
		/// </summary>
		protected static ReturnCode ServiceCodeConvert(CMachInfo.ReturnCode nSC, ReturnCode nAcceptable)
		{
			tsTracer.TraceInformation("[ServiceCodeConvert] ==> nSC [{0}] nAcceptable [{1}]", nSC, nAcceptable);

			ReturnCode nRC = ReturnCode.RC_SUCCESS;

			try
			{
				nRC = m_dictServiceCodeConvertor[nSC];
			}
			catch (Exception ex)
			{
				tsTracer.TraceEvent(TraceEventType.Warning, 0, "{0}", ex);

				// An unmapped code becomes RC_FAILURE, which the check below throws unless the
				// caller passed RC_FAILURE as acceptable.
				nRC = ReturnCode.RC_FAILURE;
			}

			if (nRC != ReturnCode.RC_SUCCESS && nRC != nAcceptable)
			{
				PluginException piException = new PluginException(nRC, "Service error!");

				throw piException;
			}
			
			tsTracer.TraceInformation("[ServiceCodeConvert] <== nRC [{0}]", nRC);

			return nRC;
		}

		public virtual uint GetActiveItemCount()
		{
			tsTracer.TraceInformation("[GetActiveItemCount] ==>");

			return 0;
		}

		public PluginPage[] GetPluginPages()
		{
			tsTracer.TraceInformation("[GetPluginPages] m_apipPages [{0}]", m_apipPages);

			// Returns the array itself, so changes the caller makes affect the pages this plugin
			// drives.
			return m_apipPages;
		}

		public virtual uint Init(IPluginContainer picContainerApp)
		{
			tsTracer.TraceInformation("[Init] ==> picContainerApp [{0}]", picContainerApp);

			if (picContainerApp == null)
			{
				throw new ArgumentException("picContainerApp cannot be null!");
			}

			m_picContainerApp = picContainerApp;

			uint nRC = (uint) ReturnCode.RC_SUCCESS;

			// Every page is initialized even after one fails, but only the first non-success code
			// is kept: pages returning 0, 3, 5 give 3.
			foreach (PluginPage piPage in m_apipPages)
			{
				uint nInitRC = piPage.Init(m_picContainerApp);

				if (nRC == (uint) ReturnCode.RC_SUCCESS)
				{
					nRC = nInitRC;
				}
			}

			// The state moves to ST_STOPPED even when a page reported an error; only the return
			// code shows it.
			m_nState = RunState.ST_STOPPED;

			tsTracer.TraceInformation("[Init] <== m_nState [{0}] nRC [{1}]", m_nState, nRC);
		
			return nRC;
		}

		/// <summary>
		/// Guard for derived classes: it throws RC_INVALID_OP once Init has moved the plugin to
		/// stopped or started.
		/// </summary>
		protected void InitStateCheck()
		{
			tsTracer.TraceInformation("[InitStateCheck] ==>");

			if (State != RunState.ST_UNINITIALIZED)
			{
				PluginException piException = new PluginException(ReturnCode.RC_INVALID_OP, "Plugin not uninitialized!");
					
				throw piException; 
			}
			
			tsTracer.TraceInformation("[InitStateCheck] <==");
		}

		public virtual void CheckForCriticalItems()
		{
			tsTracer.TraceInformation("[CheckForCriticalItems] ==>");

			tsTracer.TraceInformation("[CheckForCriticalItems] <==");
		}

		public virtual void NotificationMessageClicked()
		{
			tsTracer.TraceInformation("[NotificationMessageClicked] ==>");

			tsTracer.TraceInformation("[NotificationMessageClicked] <==");
		}

		public virtual uint ProcessServerData(string sServerData)
		{
			throw new NotImplementedException("ProcessServerData must be implemented in derived class.");
		}

		/// <summary>
		/// Guard that a derived ProcessServerData can call: it throws RC_INVALID_OP unless the
		/// plugin is stopped, which rejects both an uninitialized and a started plugin.
		/// </summary>
		protected void ProcessServerDataStateCheck()
		{
			tsTracer.TraceInformation("[ProcessServerDataStateCheck] ==>");

			if (State != RunState.ST_STOPPED)
			{
				PluginException piException = new PluginException(ReturnCode.RC_INVALID_OP, "Plugin not stopped!");
					
				throw piException; 
			}
			
			tsTracer.TraceInformation("[ProcessServerDataStateCheck] <==");
		}

		/// <summary>
		/// Machine-wide integer read through CMachInfo; a missing value comes back as
		/// RC_RESOURCE_NOT_FOUND, while other service failures are thrown by ServiceCodeConvert.
		/// </summary>
		public ReturnCode ReadProperty(string sPartialPath, string sName, out int nValue)
		{
			tsTracer.TraceInformation("[ReadProperty] ==> sPartialPath [{0}] sName [{1}]", sPartialPath, sName);

			ReturnCode nRC = ReturnCode.RC_SUCCESS;

			string sFullPath = ConstructPropertyPath(sPartialPath);

			CMachInfo machInfo = new CMachInfo();

			CMachInfo.ReturnCode sc = machInfo.ReadRegistry(out nValue, sFullPath, sName);

			nRC = ServiceCodeConvert(sc, ReturnCode.RC_RESOURCE_NOT_FOUND);

			tsTracer.TraceInformation("[ReadProperty] <== nRC [{0}] nValue [{1}]", nRC, nValue);

			return nRC;
		}

		public ReturnCode ReadProperty(string sPartialPath, string sName, out string sValue)
		{
			tsTracer.TraceInformation("[ReadProperty] ==> sPartialPath [{0}] sName [{1}]", sPartialPath, sName);

			ReturnCode nRC = ReturnCode.RC_SUCCESS;

			// Must be assigned before it is passed by ref, and it is the starting value that
			// ReadRegistry receives.
			sValue = "";
			
			string sFullPath = ConstructPropertyPath(sPartialPath);

			CMachInfo machInfo = new CMachInfo();

			CMachInfo.ReturnCode sc = machInfo.ReadRegistry(ref sValue, sFullPath, sName);

			nRC = ServiceCodeConvert(sc, ReturnCode.RC_RESOURCE_NOT_FOUND);

			tsTracer.TraceInformation("[ReadProperty] <== nRC [{0}] sValue [{1}]", nRC, sValue);

			return nRC;
		}

		/// <summary>
		/// Reads the current user's hive directly rather than through CMachInfo, and registry
		/// exceptions are not passed on: they return RC_FAILURE with sValue left empty.
		/// </summary>
		public ReturnCode ReadUserProperty(string sPartialPath, string sName, out string sValue)
		{
			tsTracer.TraceInformation("[ReadUserProperty] ==> sPartialPath [{0}] sName [{1}]", sPartialPath, sName);

			ReturnCode nRC = ReturnCode.RC_SUCCESS;

			sValue = "";

			string sFullPath = ConstructUserPropertyPath(sPartialPath);

			try
			{
				// GetValue returns null when the key is missing, and the null default covers a
				// missing value name, so both cases map to RC_RESOURCE_NOT_FOUND.
				object oValue = Microsoft.Win32.Registry.GetValue(sFullPath, sName, null);

				if (oValue != null)
				{
					// Any stored kind is turned into text; for example, a DWORD 5 becomes "5".
					sValue = oValue.ToString();
				}
				else
				{
					nRC = ReturnCode.RC_RESOURCE_NOT_FOUND;
				}
			}
			catch (Exception ex)
			{
				tsTracer.TraceEvent(TraceEventType.Warning, 0, "[ReadUserProperty] exception [{0}]", ex.Message);

				nRC = ReturnCode.RC_FAILURE;
			}

			tsTracer.TraceInformation("[ReadUserProperty] <== nRC [{0}] sValue [{1}]", nRC, sValue);

			return nRC;
		}

		public virtual uint RefreshUI()
		{
			tsTracer.TraceInformation("[RefreshUI] ==>");

			uint nRC = (uint) ReturnCode.RC_SUCCESS;

			tsTracer.TraceInformation("[RefreshUI] <== nRC [{0}]", nRC);

			return nRC;
		}

		public virtual uint Save()
		{
			tsTracer.TraceInformation("[Save] ==>");

			uint nRC = (uint) ReturnCode.RC_SUCCESS;

			// Unlike Init, Start and Stop, Save keeps the last non-success code: pages returning
			// 0, 3, 5 give 5, and every page is saved regardless.
			foreach (PluginPage piPage in m_apipPages)
			{
				uint nSaveRC = piPage.Save();

				if (nSaveRC != (uint) ReturnCode.RC_SUCCESS)
				{
					nRC = nSaveRC;
				}
			}

			tsTracer.TraceInformation("[Save] <== nRC [{0}]", nRC);

			return nRC;
		}

		public virtual uint Start()
		{
			tsTracer.TraceInformation("[Start] ==> m_nState [{0}]", m_nState);

			uint nRC = (uint) ReturnCode.RC_SUCCESS;

			// Any state other than stopped, including uninitialized and already started, is
			// rejected with RC_INVALID_OP.
			if (m_nState != RunState.ST_STOPPED)
			{
                PluginException piException = new PluginException(ReturnCode.RC_INVALID_OP, "Plugin not stopped!");

				throw piException; 
			}

			foreach (PluginPage piPage in m_apipPages)
			{
				uint nStartRC = piPage.Start();

				if (nRC == (uint) ReturnCode.RC_SUCCESS)
				{
					nRC = nStartRC;
				}
			}

			// Started is set even if some page failed to start.
			m_nState = RunState.ST_STARTED;

			tsTracer.TraceInformation("[Start] <== m_nState [{0}] nRC [{1}]", m_nState, nRC);

			return nRC;
		}

		public virtual uint Stop(ActionCode bSuspend)
		{
			tsTracer.TraceInformation("[Stop] ==> m_nState [{0}] bSuspend [{1}]", m_nState, bSuspend);

			uint nRC = (uint) ReturnCode.RC_SUCCESS;

			if (m_nState != RunState.ST_STARTED)
			{
				// An already stopped plugin throws with RC_SUCCESS and an uninitialized one with
				// RC_INVALID_OP, so catchers can tell a repeated Stop from a Stop before Init.
				ReturnCode nCode = (m_nState == RunState.ST_STOPPED ? ReturnCode.RC_SUCCESS : ReturnCode.RC_INVALID_OP);

				PluginException piException = new PluginException(nCode, "Plugin not started!");

				throw piException; 
			}

			// Pages are saved before they are stopped; a Save failure takes precedence, so page
			// Stop codes are reported only when Save succeeded.
			nRC = Save();

			foreach (PluginPage piPage in m_apipPages)
			{
				uint nStopRC = piPage.Stop(bSuspend);

				if (nRC == (uint) ReturnCode.RC_SUCCESS)
				{
					nRC = nStopRC;
				}
			}

			m_nState = RunState.ST_STOPPED;

			tsTracer.TraceInformation("[Stop] <== m_nState [{0}] nRC [{1}]", m_nState, nRC);

			return nRC;
		}

		public virtual void Refresh(ActionCode bRefresh)
		{
			tsTracer.TraceInformation("[Refresh] ==> m_nState [{0}] bRefresh [{1}]", m_nState, bRefresh);

			// Forwarded to every page in any run state.
			foreach (PluginPage piPage in m_apipPages)
			{
				piPage.Refresh(bRefresh); 
			}

			tsTracer.TraceInformation("[Stop] <==");
		}

		public void DisplayMessage(string sCaption, string sMessage, SeverityLevel nMsgSeverity, bool? bShowMsgBox = null)
		{
			tsTracer.TraceInformation("[DisplayMessage] ==> sCaption [{0}] sMessage [{1}] bShowMsgBox [{2}] nMsgSeverity [{3}]", sCaption, sMessage, bShowMsgBox, nMsgSeverity);

			// A null bShowMsgBox asks the container whether it is visible, so Init must have run
			// in that case and whenever the message goes to the container.
			bool bMsg = (bShowMsgBox == null ? m_picContainerApp.Visible() : (bool) bShowMsgBox);

			if (bMsg)
			{
				MessageBoxImage nMsgImage = MessageBoxImage.None;

				// A severity outside the three cases leaves MessageBoxImage.None.
				switch (nMsgSeverity)
				{
					case SeverityLevel.SL_INFORMATION:
						nMsgImage = MessageBoxImage.Asterisk;
	
						break;

					case SeverityLevel.SL_WARNING:
						nMsgImage = MessageBoxImage.Exclamation;
	
						break;

					case SeverityLevel.SL_ERROR:
						nMsgImage = MessageBoxImage.Hand;
	
						break;
				}

				MessageBox.Show(sMessage, sCaption, MessageBoxButton.OK, nMsgImage, null, true);
			}
			else
			{
				// Messages routed to the container are always transient, whatever the severity.
				m_picContainerApp.ShowUserMessage(this, sCaption, sMessage, UserMessageFlags.UMF_TRANSIENT, nMsgSeverity);
			}

			tsTracer.TraceInformation("[DisplayMessage] <==");
		}

		/// <summary>
		/// Same service path as the reads: RC_RESOURCE_NOT_FOUND is returned, and other failures
		/// are thrown.
		/// </summary>
		public ReturnCode WriteProperty(string sPartialPath, string sName, int nValue)
		{
			tsTracer.TraceInformation("[WriteProperty] ==> sPartialPath [{0}] sName [{1}] sValue [{2}]", sPartialPath, sName, nValue);

			ReturnCode nRC = ReturnCode.RC_SUCCESS;

			string sFullPath = ConstructPropertyPath(sPartialPath);

			CMachInfo machInfo = new CMachInfo();

			CMachInfo.ReturnCode sc = machInfo.WriteRegistry(sFullPath, sName, nValue);

			nRC = ServiceCodeConvert(sc, ReturnCode.RC_RESOURCE_NOT_FOUND);

			tsTracer.TraceInformation("[WriteProperty] <== nRC [{0}]", nRC);

			return nRC;		
		}

		public ReturnCode WriteProperty(string sPartialPath, string sName, string sValue)
		{
			tsTracer.TraceInformation("[WriteProperty] ==> sPartialPath [{0}] sName [{1}] sValue [{2}]", sPartialPath, sName, sValue);

			ReturnCode nRC = ReturnCode.RC_SUCCESS;

			string sFullPath = ConstructPropertyPath(sPartialPath);

			CMachInfo machInfo = new CMachInfo();

			CMachInfo.ReturnCode sc = machInfo.WriteRegistry(sFullPath, sName, sValue);

			nRC = ServiceCodeConvert(sc, ReturnCode.RC_RESOURCE_NOT_FOUND);

			tsTracer.TraceInformation("[WriteProperty] <== nRC [{0}]", nRC);

			return nRC;
		}

		public ReturnCode DeleteProperty(string sPartialPath, string sName)
		{
			tsTracer.TraceInformation("[DeleteProperty] ==> sPartialPath [{0}] sName [{1}]", sPartialPath, sName);

			ReturnCode nRC = ReturnCode.RC_SUCCESS;

			string sFullPath = ConstructPropertyPath(sPartialPath);

			CMachInfo machInfo = new CMachInfo();

			CMachInfo.ReturnCode sc = machInfo.DeleteRegistry(sFullPath, sName);

			// Here RC_FAILURE is the accepted code, so a failure, including an unmapped service
			// code, is returned, while RC_ACCESS_DENIED and RC_RESOURCE_NOT_FOUND are thrown.
			nRC = ServiceCodeConvert(sc, ReturnCode.RC_FAILURE);

			tsTracer.TraceInformation("[DeleteProperty] <== nRC [{0}]", nRC);

			return nRC;		
		}

		public ReturnCode WriteUserProperty(string sPartialPath, string sName, string sValue)
		{
			tsTracer.TraceInformation("[WriteProperty] ==> sPartialPath [{0}] sName [{1}] sValue [{2}]", sPartialPath, sName, sValue);

			ReturnCode nRC = ReturnCode.RC_SUCCESS;

			string sFullPath = ConstructUserPropertyPath(sPartialPath);

			try
			{
				// SetValue creates missing keys along the path and stores the value as REG_SZ; any
				// exception becomes RC_FAILURE.
				Microsoft.Win32.Registry.SetValue(sFullPath, sName, sValue, Microsoft.Win32.RegistryValueKind.String);
			}
			catch (Exception ex)
			{
				tsTracer.TraceEvent(TraceEventType.Error, 0, "[ReadUserProperty] exception [{0}]", ex.Message);

				nRC = ReturnCode.RC_FAILURE;
			}

			tsTracer.TraceInformation("[WriteProperty] <== nRC [{0}]", nRC);

			return nRC;		
		}

		// Private methods

		private string ConstructPropertyPath(string sPartialPath)
		{
			tsTracer.TraceInformation("[ConstructPropertyPath] ==> sPartialPath [{0}]", sPartialPath);

			// An empty path throws ArgumentException, and a null one throws NullReferenceException
			// from Length. Example: with m_sName "Backup" and partial path "Options", the result
			// is RegPath, ending in \Plugins\Backup, followed by \Options.
			if (sPartialPath.Length == 0)
			{
				throw new ArgumentException("sPartialPath cannot be empty!");
			}

			string sFullPath = RegPath + "\\" + sPartialPath;

			tsTracer.TraceInformation("[ConstructPropertyPath] <== sFullPath [{0}]", sFullPath);

			return sFullPath;
		}

		private string ConstructUserPropertyPath(string sPartialPath)
		{
			tsTracer.TraceInformation("[ConstructUserPropertyPath] ==> sPartialPath [{0}]", sPartialPath);

			// Same rules as ConstructPropertyPath, rooted at RegUserPath in the current user's
			// hive.
			if (sPartialPath.Length == 0)
			{
				throw new ArgumentException("sPartialPath cannot be empty!");
			}

			string sFullPath = RegUserPath + "\\" + sPartialPath;

			tsTracer.TraceInformation("[ConstructUserPropertyPath] <== sFullPath [{0}]", sFullPath);

			return sFullPath;
		}
	}
}
