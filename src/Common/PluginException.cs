/*
 * Exception carrying a ReturnCode; Plugin's state checks and service-code conversion throw it so
 * that catchers can read Code.
 */
using System;

namespace PluginLib
{
	public class PluginException : Exception
	{
        // instance variables

        private ReturnCode m_nCode;

        public ReturnCode Code
        {
            get
            {
                return m_nCode;
            }
        }

		public PluginException(ReturnCode nCode, string sMessage) : base(sMessage)
		{
            m_nCode = nCode;
		}
	}
}
