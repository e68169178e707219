/*
 * Reads, writes and deletes single registry values under HKLM or HKCU, each addressed as a root
 * prefix, a backslash and a subkey path. Each public method wraps its work in a delegate passed to
 * Run. Run turns any exception into a return code, so registry errors reach callers as a
 * ReturnCode rather than escaping. Root resolves the prefix through a static table that the static
 * constructor fills once.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;

namespace libTMachInfo
{
	public class CMachInfo	// Machine information: the registry settings of the plugins
	{
		// inner types

		public enum ReturnCode
		{
			RC_SUCCESS,
			RC_ACCESS_DENIED,
			RC_FAILURE,
			RC_RESOURCE_NOT_FOUND
		};

		private delegate ReturnCode RegistryAction();

		// static variables

		private static TraceSource				tsTracer		= new TraceSource("libTMachInfo.CMachInfo");
		/// <summary>
		/// These keys are the only path prefixes Root accepts; any other prefix raises
		/// KeyNotFoundException, which Run reports as RC_FAILURE.
		/// </summary>
		private static Dictionary<string, RegistryKey>	m_dictRoots		= new Dictionary<string, RegistryKey>();

		// static constructor

		static CMachInfo()
		{
			m_dictRoots.Add("HKLM", Registry.LocalMachine);
			m_dictRoots.Add("HKCU", Registry.CurrentUser);
		}

		// Public methods

		public ReturnCode ReadRegistry(out int nValue, string sPath, string sName)
		{
			tsTracer.TraceInformation("[ReadRegistry] ==> sPath [{0}] sName [{1}]", sPath, sName);

			// An out parameter cannot be used inside an anonymous method, so the value is captured
			// in this local and copied to nValue after Run; it stays 0 on any failure.
			int nRead = 0;

			ReturnCode nRC = Run("ReadRegistry", delegate
			{
				object oValue;

				ReturnCode nReadRC = ReadValue(sPath, sName, out oValue);

				if (nReadRC == ReturnCode.RC_SUCCESS)
				{
					nRead = (int) oValue;		// throws InvalidCastException when the value is no DWORD
				}

				return nReadRC;
			});

			nValue = nRead;

			return nRC;
		}

		public ReturnCode ReadRegistry(ref string sValue, string sPath, string sName)
		{
			tsTracer.TraceInformation("[ReadRegistry] ==> sPath [{0}] sName [{1}]", sPath, sName);

			object oValue = null;

			ReturnCode nRC = Run("ReadRegistry", delegate { return ReadValue(sPath, sName, out oValue); });

			if (nRC == ReturnCode.RC_SUCCESS)
			{
				// sValue keeps the caller's value unless the read succeeded, and success
				// guarantees oValue is not null; a DWORD value comes back as its decimal text.
				sValue = oValue.ToString();
			}

			return nRC;
		}

		public ReturnCode WriteRegistry(string sPath, string sName, int nValue)
		{
			tsTracer.TraceInformation("[WriteRegistry] ==> sPath [{0}] sName [{1}] nValue [{2}]", sPath, sName, nValue);

			return Run("WriteRegistry", delegate { return WriteValue(sPath, sName, nValue, RegistryValueKind.DWord); });
		}

		public ReturnCode WriteRegistry(string sPath, string sName, string sValue)
		{
			tsTracer.TraceInformation("[WriteRegistry] ==> sPath [{0}] sName [{1}] sValue [{2}]", sPath, sName, sValue);

			return Run("WriteRegistry", delegate { return WriteValue(sPath, sName, sValue, RegistryValueKind.String); });
		}

		public ReturnCode DeleteRegistry(string sPath, string sName)
		{
			tsTracer.TraceInformation("[DeleteRegistry] ==> sPath [{0}] sName [{1}]", sPath, sName);

			return Run("DeleteRegistry", delegate
			{
				string sSubKey;

				// Opened writable; a missing key gives RC_FAILURE rather than
				// RC_RESOURCE_NOT_FOUND.
				using (RegistryKey rkKey = Root(sPath, out sSubKey).OpenSubKey(sSubKey, true))
				{
					if (rkKey == null)
					{
						return ReturnCode.RC_FAILURE;
					}

					rkKey.DeleteValue(sName, true);		// throws ArgumentException when the value is not there
				}

				return ReturnCode.RC_SUCCESS;
			});
		}

		// Private methods

		private static ReturnCode Run(string sMethod, RegistryAction raAction)
		{
			ReturnCode nRC;

			try
			{
				nRC = raAction();
			}
			catch (Exception ex)
			{
				tsTracer.TraceEvent(TraceEventType.Warning, 0, "[{0}] exception [{1}]", sMethod, ex.Message);

				// Access problems are told apart from every other exception, such as a bad path, a
				// missing value on delete or a non-DWORD read, which all become RC_FAILURE.
				nRC = (ex is UnauthorizedAccessException || ex is SecurityException) ? ReturnCode.RC_ACCESS_DENIED : ReturnCode.RC_FAILURE;
			}

			tsTracer.TraceInformation("[{0}] <== nRC [{1}]", sMethod, nRC);

			return nRC;
		}

		private static RegistryKey Root(string sPath, out string sSubKey)	// sPath: HKLM\<key> or HKCU\<key>
		{
			// Splits at the first backslash, so HKCU\Software\App gives root HKCU and subkey
			// Software\App. Without a backslash, nSplit is -1 and Substring(0, -1) throws
			// ArgumentOutOfRangeException, which Run reports as RC_FAILURE.
			int nSplit = sPath.IndexOf('\\');

			sSubKey = sPath.Substring(nSplit + 1);

			return m_dictRoots[sPath.Substring(0, nSplit)];
		}

		private static ReturnCode ReadValue(string sPath, string sName, out object oValue)
		{
			oValue = null;

			string sSubKey;

			using (RegistryKey rkKey = Root(sPath, out sSubKey).OpenSubKey(sSubKey))
			{
				if (rkKey != null)
				{
					oValue = rkKey.GetValue(sName);
				}
			}

			// A missing key and a missing value both come back as RC_RESOURCE_NOT_FOUND.
			return (oValue == null ? ReturnCode.RC_RESOURCE_NOT_FOUND : ReturnCode.RC_SUCCESS);
		}

		private static ReturnCode WriteValue(string sPath, string sName, object oValue, RegistryValueKind nKind)
		{
			string sSubKey;

			// CreateSubKey opens the key for writing and creates any missing levels, so writes do
			// not need the key to exist beforehand.
			using (RegistryKey rkKey = Root(sPath, out sSubKey).CreateSubKey(sSubKey))
			{
				rkKey.SetValue(sName, oValue, nKind);
			}

			return ReturnCode.RC_SUCCESS;
		}
	}
}
