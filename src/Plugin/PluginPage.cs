using System.Windows.Controls;

namespace PluginLib
{
	public class PluginPage : Page	// A page of a plugin: a plugin's own pages override these methods
	{
		// instance variables

		protected IPluginContainer				m_picContainerApp;

		// Public methods

		public virtual uint Init(IPluginContainer picContainerApp)
		{
			m_picContainerApp = picContainerApp;

			return (uint) ReturnCode.RC_SUCCESS;
		}

		public virtual uint Start()
		{
			return (uint) ReturnCode.RC_SUCCESS;
		}

		public virtual uint Stop(ActionCode bSuspend)
		{
			return (uint) ReturnCode.RC_SUCCESS;
		}

		public virtual uint Save()
		{
			return (uint) ReturnCode.RC_SUCCESS;
		}

		public virtual void Refresh(ActionCode bRefresh)
		{
		}
	}
}
