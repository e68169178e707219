/*
 * Shared codes that plugins and their container exchange: actions to perform, operation results,
 * message severities and flags controlling how a user message is shown.
 */
namespace PluginLib
{
	public enum ActionCode : uint
	{
		AC_STOP				= 0,
		AC_START			= 1,
		AC_PAUSE			= 2,
		AC_RESUME			= 3,
		AC_MINIMIZE			= 4,

		AC_RESTORE			= 5,
		AC_REFRESH			= 6,
		AC_LAST				= 7
	};

	public enum ReturnCode : uint
	{
		RC_SUCCESS				= 0,
		RC_ACCESS_DENIED		= 1,
		RC_FAILURE				= 2,
		RC_INVALID_ARG			= 3,
		RC_INVALID_OP			= 4,
		RC_RESOURCE_NOT_FOUND	= 5,
		RC_UNTRUSTED_FILE		= 6,
		RC_LAST					= 7
	};

	public enum SeverityLevel
	{
		SL_INFORMATION	= 0,
		SL_WARNING		= 1,
		SL_ERROR		= 2
	};

	/// <summary>
	/// Flags combine with bitwise OR, for example 3 means immediate and transient.
	/// </summary>
	[System.Flags]
	public enum UserMessageFlags
	{
		UMF_IMMEDIATE		= 1,	// If set message appears immediately
		UMF_TRANSIENT		= 2		// If set message disappears later
	};
}
