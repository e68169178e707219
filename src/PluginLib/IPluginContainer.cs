/*
 * Callbacks that a plugin makes to its host; six of the nine members take the sending Plugin, so
 * the host can tell which plugin called.
 */
using System;
using System.Windows.Media.Imaging;

namespace PluginLib
{
	/// <summary>
	/// This is the interface definition of the container of all plugins
	/// </summary>

	public interface IPluginContainer
	{
		void	EnableCheckForUpdates(Plugin piSender, bool bEnable);
		void	ErrorLog(Plugin piSender, SeverityLevel nSeverity, string sError);
		string	GetProperty(string sPropertyName);
		void	PluginReady(Plugin piSender);
		void	SetNextActionDate(DateTime dtNextAction);
		void	SetTabImage(Plugin piSender, BitmapImage bmTabImage);
		void	ShowUserMessage(Plugin piSender, string sTitle, string sMessage, UserMessageFlags nMessageFlags, SeverityLevel nSeverity);
		void	SwitchPlugin(Plugin piSender, string sNewPluginPage);
		/// <summary>
		/// Plugin.DisplayMessage uses this to choose between a message box and ShowUserMessage when
		/// its caller leaves the choice open.
		/// </summary>
		bool	Visible();
	}
}
