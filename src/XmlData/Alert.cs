/*
 * Holds one user alert read from feed data and checks that its required fields are present. The
 * Set methods take raw text and convert it. On any conversion problem they leave the field null
 * and append a message to the error list instead of throwing. Valid reruns the checks on demand
 * and adds its own message when a required field is missing. Alerts compare by posted date, so
 * sorting puts the newest first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace QuataTec
{
    public class Alert : IComparable
    {
        /// <summary>
        /// Caps how many pieces SetDependsShow splits off; with ten, any words past the ninth stay
        /// together in the last piece.
        /// </summary>
        private const int N_MAX_DEPENDS = 10;
        /// <summary>
        /// Highest priority SetPriority accepts, so values 0 to 10 pass.
        /// </summary>
        private const ushort N_MAX_PRIORITY = 10;

        private static TraceSource tsTracer = new TraceSource("QuataTec.Alert");

        // IComparable: newest posted first
        public int CompareTo(object oAlert)
        {
            tsTracer.TraceEvent(TraceEventType.Verbose, 0, "[CompareTo] ==> oAlert [{0}] ", oAlert);

            // Starting at -1 places this alert before a null argument. A later posted date keeps
            // -1, an earlier one gives 1, and an equal one gives 0. If exactly one side has no
            // posted date, both tests are false and -1 stays.
            int nResult = -1;

            if (oAlert != null)
            {
                // A non-Alert argument makes this cast throw InvalidCastException.
                Alert alertAlt = (Alert)oAlert;

                if (m_dtPosted < alertAlt.m_dtPosted)
                {
                    nResult = 1;
                }
                else if (m_dtPosted == alertAlt.m_dtPosted)
                {
                    nResult = 0;
                }
            }

            tsTracer.TraceEvent(TraceEventType.Verbose, 0, "[CompareTo] <== nResult [{0}]", nResult);

            return nResult;
        }

        public ushort SetDependsShow(String sValue)
        {
            tsTracer.TraceInformation("[SetDependsShow] ==> sValue [{0}]", sValue);

            // Null separators split on white space and empty pieces are dropped, so "a  b<tab>c"
            // gives three entries.
            String[] asList = sValue.Split((char[])null, Alert.N_MAX_DEPENDS, StringSplitOptions.RemoveEmptyEntries);

            // Blank input yields no pieces and leaves the previous list in place, while the
            // returned count is 0.
            if (asList.Length > 0)
            {
                m_listDependsShow = new LinkedList<String>(asList);
            }

            ushort nDependencies = (ushort)asList.Length;

            tsTracer.TraceInformation("[SetDependsShow] <== nDependencies [{0}]", nDependencies);

            return nDependencies;
        }

        public DateTime? SetPosted(String sValue)
        {
            m_dtPosted = StringToDate("Posted", sValue);

            return m_dtPosted;
        }

        public DateTime? SetUpdated(String sValue)
        {
            m_dtUpdated = StringToDate("Updated", sValue);

            return m_dtUpdated;
        }

        public ushort? SetPriority(String sValue)
        {
            tsTracer.TraceInformation("[SetPriority] ==> sValue [{0}]", sValue);

            // Cleared first, so a failed parse leaves no stale priority and Valid then fails on
            // it.
            m_nPriority = null;

            try
            {
                // Parse rejects text that is not a whole number in 0..65535 with FormatException
                // or OverflowException. For example, "12" parses but exceeds the cap, and the
                // recorded message becomes "Bad Priority value [12], error [Invalid priority:
                // 12]".
                ushort nPriority = UInt16.Parse(sValue);

                if (nPriority > N_MAX_PRIORITY)
                {
                    throw new ArgumentException("Invalid priority: " + sValue);
                }

                m_nPriority = nPriority;
            }
            catch (Exception e)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "[SetPriority] {0}", e);
                String sError = String.Format("Bad Priority value [{0}], error [{1}]", sValue, e.Message);
                m_listErrors.AddLast(sError);
            }

            tsTracer.TraceInformation("[SetPriority] <== m_nPriority [{0}]", m_nPriority);

            return m_nPriority;
        }

        public override String ToString()
        {
            return (m_sName == null) ? "" : m_sName;
        }

        /// <summary>
        /// Shared by SetPosted and SetUpdated; sField only names the field in the error text, so a
        /// bad posted value adds "Bad Posted value [...]".
        /// </summary>
        private DateTime? StringToDate(String sField, String sValue)
        {
            tsTracer.TraceInformation("[StringToDate] ==> sField [{0}] sValue [{1}]", sField, sValue);

            DateTime? dtResult = null;

            try
            {
                dtResult = Util.StringToDate(sValue);
            }
            catch (Exception e)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "[StringToDate] {0}", e);
                String sError = String.Format("Bad {0} value [{1}], error [{2}]", sField, sValue, e.Message);
                m_listErrors.AddLast(sError);
            }

            tsTracer.TraceInformation("[StringToDate] <== dtResult [{0}]", dtResult);

            return dtResult;
        }

        /// <summary>
        /// Checks run in order and stop at the first missing field, so only that field is reported;
        /// the updated date and the depends list are not required. Every read of Valid reruns this
        /// method and adds another error entry while the alert stays incomplete.
        /// </summary>
        private bool Validate()
        {
            tsTracer.TraceInformation("[Validate] ==>");

            Boolean bRC = false;

            try
            {
                if (!m_dtPosted.HasValue)
                {
                    throw new Exception("m_dtPosted undefined!");
                }

                if (!m_nPriority.HasValue)
                {
                    throw new Exception("m_nPriority undefined!");
                }

                if (String.IsNullOrEmpty(m_sDataId))
                {
                    throw new Exception("m_sDataId undefined or empty!");
                }

                if (String.IsNullOrEmpty(m_sHtmlDesc))
                {
                    throw new Exception("m_sHtmlDesc undefined or empty!");
                }

                if (String.IsNullOrEmpty(m_sName))
                {
                    throw new Exception("m_sName undefined or empty!");
                }

                bRC = true;
            }
            catch (Exception e)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "[Validate] {0}", e);
                String sError = String.Format("Bad User Alert data item, error [{0}]", e.Message);
                m_listErrors.AddLast(sError);
            }

            tsTracer.TraceInformation("[Validate] <== bRC [{0}]", bRC);

            return bRC;
        }

        // Accessors
        public String DataId
        {
            get { return m_sDataId; }
            set { m_sDataId = value; }
        }

        /// <summary>
        /// Exposes the live list, so callers see messages added by later Set calls and Valid reads.
        /// </summary>
        public LinkedList<String> ErrorList
        {
            get { return m_listErrors; }
        }

        public String HtmlDesc
        {
            get { return m_sHtmlDesc; }
            set { m_sHtmlDesc = value; }
        }

        public String Name
        {
            get { return m_sName; }
            set { m_sName = value; }
        }

        public bool Valid
        {
            get { return Validate(); }
        }

        private String m_sDataId;
        private LinkedList<String> m_listDependsShow = new LinkedList<String>();
        private LinkedList<String> m_listErrors = new LinkedList<String>();
        private ushort? m_nPriority;
        private DateTime? m_dtPosted;
        private DateTime? m_dtUpdated;
        private String m_sHtmlDesc;
        private String m_sName;
    }
}
