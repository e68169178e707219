/*
 * Holds one software update item whose text values arrive through the Set methods, which parse
 * each value, store it, and return the stored result. A bad value does not throw: the method
 * leaves the field null and appends a message to the error list that ErrorList exposes. Valid then
 * checks the whole item and records the first missing or bad field it finds. CompareTo orders
 * items by posting date, newest first, so a sort puts recent updates at the front. A static table
 * maps category names to CategoryType.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SwUpdates;

namespace QuataTec
{
    public class SwUpdate : SwUpdatePersistentMembers, IComparable
    {
        /// <summary>
        /// Validate requires exactly this many decoded bytes; a 24-character Base64 string with two
        /// padding characters decodes to 16.
        /// </summary>
        private const int N_PACKAGE_HASH_LENGTH = 16;
        /// <summary>
        /// Passed as the count to Split, so input with more tokens gives at most ten entries and
        /// the tenth keeps all the remaining text.
        /// </summary>
        private const int N_MAX_DEPENDS = 10;
        /// <summary>
        /// SetPriority accepts 0 through 10 inclusive.
        /// </summary>
        private const ushort N_MAX_PRIORITY = 10;

        private static TraceSource tsTracer = new TraceSource("QuataTec.SwUpdate");

        /// <summary>
        /// Keys are lowercase and the lookup is case-sensitive, so "Bios" is not found.
        /// </summary>
        private static Dictionary<String, CategoryType> m_dictNameToCategory;

        public enum CategoryType
        {
            CAT_APPLICATION = 0,
            CAT_BIOS,
            CAT_DRIVER,
            CAT_UTILITY
        }

        /// <summary>
        /// Fills the category table once per process, before any instance or static member is used.
        /// </summary>
        static SwUpdate()
        {
            tsTracer.TraceInformation("[static SwUpdate] ==>");

            m_dictNameToCategory = new Dictionary<string, CategoryType>(4);
            m_dictNameToCategory.Add("application", CategoryType.CAT_APPLICATION);
            m_dictNameToCategory.Add("bios", CategoryType.CAT_BIOS);
            m_dictNameToCategory.Add("driver", CategoryType.CAT_DRIVER);
            m_dictNameToCategory.Add("utility", CategoryType.CAT_UTILITY);

            tsTracer.TraceInformation("[static SwUpdate] <==");
        }

        // IComparable
        public int CompareTo(object oSwUpdate)
        {
            // Items are ordered by m_dtPosted only. Returns 1 when this item was posted earlier, 0
            // when both dates are equal, and -1 otherwise. An ascending sort therefore lists the
            // newest first.
            tsTracer.TraceEvent(TraceEventType.Verbose, 0, "[CompareTo] ==> oSwUpdate [{0}] ", oSwUpdate);

            // Stays -1 for a null argument and for a later date. It also stays -1 when this date
            // is null and the other is not, because lifted < and == are both false then. Two null
            // dates compare equal.
            int nResult = -1;

            if (oSwUpdate != null)
            {
                // An argument that is not a SwUpdate throws InvalidCastException here.
                SwUpdate swUpdateAlt = (SwUpdate)oSwUpdate;

                tsTracer.TraceEvent(TraceEventType.Verbose, 0, "[CompareTo] ==> m_dtPosted [{0}] alt.m_dtPosted", m_dtPosted, swUpdateAlt.m_dtPosted);

                if ((m_dtPosted < swUpdateAlt.m_dtPosted))
                {
                    nResult = 1;
                }
                else if ((m_dtPosted == swUpdateAlt.m_dtPosted))
                {
                    nResult = 0;
                }
            }

            tsTracer.TraceEvent(TraceEventType.Verbose, 0, "[CompareTo] <== nResult [{0}]", nResult);

            return nResult;
        }

        /// <summary>
        /// Reading Valid at the end runs Validate, so dumping an incomplete item adds another
        /// message to ErrorList.
        /// </summary>
        public void Dump()
        {
            tsTracer.TraceInformation("*** Begin Dump SwUpdate ***");

            tsTracer.TraceInformation("Category [{0}]", Category);
            tsTracer.TraceInformation("DataId [{0}]", DataId);

            foreach (String sShowThis in DependsShow)
            {
                tsTracer.TraceInformation("DependsShow [{0}]", sShowThis);
            }

            tsTracer.TraceInformation("HtmlDesc [{0}]", HtmlDesc);
            tsTracer.TraceInformation("Ignore [{0}]", Ignore);
            tsTracer.TraceInformation("Name [{0}]", Name);
            tsTracer.TraceInformation("PackageHash [{0}]", PackageHash);
            tsTracer.TraceInformation("PackageSize [{0}]", PackageSize);
            tsTracer.TraceInformation("PackageUrl [{0}]", PackageUrl);
            tsTracer.TraceInformation("Posted [{0}]", Posted);
            tsTracer.TraceInformation("Priority [{0}]", Priority);
            tsTracer.TraceInformation("RebootReq [{0}]", RebootReq);
            tsTracer.TraceInformation("SetupArgs [{0}]", SetupArgs);
            tsTracer.TraceInformation("Version [{0}]", Version);
            tsTracer.TraceInformation("Valid [{0}]", Valid);

            tsTracer.TraceInformation("*** End Dump SwUpdate ***");
        }

        /// <summary>
        /// Splits on whitespace, because a null separator array means whitespace. "a  b c" yields
        /// three entries and returns 3. A null argument throws from Split and is not caught.
        /// </summary>
        public ushort SetDependsShow(String sValue)
        {
            tsTracer.TraceInformation("[SetDependsShow] ==> sValue [{0}]", sValue);

            String[] asList = sValue.Split((char[])null, SwUpdate.N_MAX_DEPENDS, StringSplitOptions.RemoveEmptyEntries);

            // When nothing is found, the earlier list is kept, which starts out empty, and 0 is
            // returned.
            if (asList.Length > 0)
            {
                m_listDependsShow = new LinkedList<String>(asList);
            }

            ushort nDependencies = (ushort)asList.Length;

            tsTracer.TraceInformation("[SetDependsShow] <== nDependencies [{0}]", nDependencies);

            return nDependencies;
        }

        public CategoryType? SetCategory(String sValue)
        {
            tsTracer.TraceInformation("[SetCategory] ==> sValue [{0}]", sValue);

            // Cleared first so a failed lookup leaves the category undefined and does not keep an
            // older value.
            m_nCategory = null;

            // A missing key throws KeyNotFoundException and a null key throws
            // ArgumentNullException. Both are recorded as errors and not rethrown.
            try
            {
                m_nCategory = m_dictNameToCategory[sValue];
            }
            catch (Exception e)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", e);
                String sError = String.Format("Bad Category value [{0}], error [{1}]", sValue, e.Message);
                m_listErrors.AddLast(sError);
            }

            tsTracer.TraceInformation("[SetCategory] <== m_nCategory [{0}]", m_nCategory);

            return m_nCategory;
        }

        /// <summary>
        /// The decoded length is not checked here; Validate checks it against
        /// N_PACKAGE_HASH_LENGTH.
        /// </summary>
        public byte[] SetPackageHash(String sHashBase64)
        {
            tsTracer.TraceInformation("[SetPackageHash] ==> sHashBase64 [{0}]", sHashBase64);

            try
            {
                m_abPackageHash = Convert.FromBase64String(sHashBase64);
            }
            catch (Exception e)
            {
                // Bad Base64 or a null argument leaves no hash, so Validate later fails on it.
                m_abPackageHash = null;
                tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", e);
                String sError = String.Format("Bad PackageHash value [{0}], error [{1}]",
                    sHashBase64, e.Message);
                m_listErrors.AddLast(sError);
            }

            tsTracer.TraceInformation("[SetPackageHash] <==");

            return m_abPackageHash;
        }

        public uint? SetPackageSize(String sValue)
        {
            tsTracer.TraceInformation("[SetPackageSize] ==> sValue [{0}]", sValue);

            m_nPackageSize = null;

            try
            {
                // Parse rejects negative, non-numeric and out-of-range text, which lands in the
                // catch below.
                uint nSize = UInt32.Parse(sValue);

                // Zero parses but is rejected, so valid sizes start at 1.
                if (nSize < 1)
                {
                    throw new ArgumentException("Invalid package size: " + sValue);
                }

                m_nPackageSize = nSize;
            }
            catch (Exception e)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", e);
                String sError = String.Format("Bad Package Size value [{0}], error [{1}]", sValue, e.Message);
                m_listErrors.AddLast(sError);
            }

            tsTracer.TraceInformation("[SetPackageSize] <== m_nPackageSize [{0}]", m_nPackageSize);

            return m_nPackageSize;
        }

        public DateTime? SetPosted(String sValue)
        {
            tsTracer.TraceInformation("[SetPosted] ==> sValue [{0}]", sValue);

            // Reset before parsing, so a bad date leaves m_dtPosted null. CompareTo then treats
            // this item as newer than any dated item.
            m_dtPosted = null;

            try
            {
                m_dtPosted = Util.StringToDate(sValue);
            }
            catch (Exception e)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "[SetPosted] {0}", e);
                String sError = String.Format("Bad Posted value [{0}], error [{1}]", sValue, e.Message);
                m_listErrors.AddLast(sError);
            }

            tsTracer.TraceInformation("[SetPosted] <== m_dtPosted [{0}]", m_dtPosted);

            return m_dtPosted;
        }

        public ushort? SetPriority(String sValue)
        {
            tsTracer.TraceInformation("[SetPriority] ==> sValue [{0}]", sValue);

            m_nPriority = null;

            try
            {
                // Example: "8" is stored and makes Critical true. "11" parses but throws below,
                // and the priority stays null.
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

        public bool? SetRebootReq(String sValue)
        {
            tsTracer.TraceInformation("[SetRebootReq] ==> sValue [{0}]", sValue);

            // The field starts as false, but any call resets it. Only the exact lowercase "yes" or
            // "no" defines it again.
            m_bRebootReq = null;

            switch (sValue)
            {
                case "yes":
                {
                    m_bRebootReq = true;
                    break;
                }

                case "no":
                {
                    m_bRebootReq = false;
                    break;
                }

                // Unlike the other setters, this records the error without writing a trace event.
                default:
                {
                    String sError = String.Format("Bad Reboot Required value [{0}]", sValue);
                    m_listErrors.AddLast(sError);
                    break;
                }
            }

            tsTracer.TraceInformation("[SetRebootReq] <== m_bRebootReq [{0}]", m_bRebootReq);

            return m_bRebootReq;
        }

        public override String ToString()
        {
            tsTracer.TraceEvent(TraceEventType.Verbose, 0, "[ToString] ==>");

            // Returns an empty string for an unnamed item, so callers showing it never get null.
            String sResult = (m_sName == null) ? "" : m_sName;

            tsTracer.TraceEvent(TraceEventType.Verbose, 0, "[ToString] <== sResult [{0}]", sResult);

            return sResult;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure throws. Each call therefore adds at
        /// most one error message, naming only the first problem found, and a later field is not
        /// reported until the earlier ones pass.
        /// </summary>
        private bool Validate()
        {
            tsTracer.TraceInformation("[Validate] ==>");

            // Stays false unless every check passes.
            Boolean bRC = false;

            try
            {
                if (m_listDependsShow == null)
                {
                    throw new Exception("m_listDependsShow undefined!");
                }

                if (!m_bRebootReq.HasValue)
                {
                    throw new Exception("m_bRebootReq undefined!");
                }

                if (!m_dtPosted.HasValue)
                {
                    throw new Exception("m_dtPosted undefined!");
                }

                if (!m_nCategory.HasValue)
                {
                    throw new Exception("m_nCategory undefined!");
                }

                if (m_abPackageHash == null)
                {
                    throw new Exception("m_abPackageHash undefined!");
                }

                // A hash that decodes but has any length other than 16 bytes fails here.
                if (m_abPackageHash.Length != SwUpdate.N_PACKAGE_HASH_LENGTH)
                {
                    throw new Exception("m_abPackageHash has invalid length: " + m_abPackageHash.Length);
                }

                if (!m_nPackageSize.HasValue)
                {
                    throw new Exception("m_nPackageSize undefined!");
                }

                if (!m_nPriority.HasValue)
                {
                    throw new Exception("m_nPriority undefined!");
                }

                // Strings set through the plain properties are checked only here, and an empty
                // string counts as missing.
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

                if (String.IsNullOrEmpty(m_sPackageUrl))
                {
                    throw new Exception("m_sPackageUrl undefined or empty!");
                }

                if (String.IsNullOrEmpty(m_sVersion))
                {
                    throw new Exception("m_sVersion undefined or empty!");
                }

                // Reached only when every required field is set. SetupArgs, DependenciesMet and
                // the inherited members are not checked.
                bRC = true;
            }
            catch (Exception e)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "[Validate] {0}", e);
                String sError = String.Format("Bad Software Update data item, error [{0}]", e.Message);
                m_listErrors.AddLast(sError);
            }

            tsTracer.TraceInformation("[Validate] <== bRC [{0}]", bRC);

            return bRC;
        }

        // Accessors
        public CategoryType? Category
        {
            get
            {
                return m_nCategory;
            }
        }

        /// <summary>
        /// Priority 8, 9 or 10 counts as critical. For a null priority the lifted &gt;= returns
        /// false, so an unset priority is never critical.
        /// </summary>
        public bool Critical
        {
            get
            {
                return (m_nPriority >= 8 && m_nPriority != null);
            }
        }

        public String DataId
        {
            get { return m_sDataId; }
            set { m_sDataId = value; }
        }

        /// <summary>
        /// Set by the caller; nothing in this class computes it.
        /// </summary>
        public bool DependenciesMet
        {
            get { return m_bDependenciesMet; }
            set { m_bDependenciesMet = value; }
        }

        public LinkedList<String> DependsShow
        {
            get
            {
                return m_listDependsShow;
            }
        }

        /// <summary>
        /// Collects messages from every failed Set call and every failed Validate, and is never
        /// cleared by this class.
        /// </summary>
        public LinkedList<String> ErrorList
        {
            get
            {
                return m_listErrors;
            }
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

        public byte[] PackageHash
        {
            get
            {
                return m_abPackageHash;
            }
        }

        public uint? PackageSize
        {
            get
            {
                return m_nPackageSize;
            }
        }

        public String PackageUrl
        {
            get { return m_sPackageUrl; }
            set { m_sPackageUrl = value; }
        }

        public DateTime? Posted
        {
            get
            {
                return m_dtPosted;
            }
        }

        public ushort? Priority
        {
            get
            {
                return m_nPriority;
            }
        }

        public bool? RebootReq
        {
            get
            {
                return m_bRebootReq;
            }
        }

        public String SetupArgs
        {
            get { return m_sSetupArgs; }
            set { m_sSetupArgs = value; }
        }

        public bool UninstalledCritical
        {
            get
            {
                // True only for a critical item whose dependencies the caller marked as met and
                // whose Ignore flag, inherited from the base class, is false.
                return (DependenciesMet && !Ignore && Critical);
            }
        }

        /// <summary>
        /// Recomputed on every read. Each read of an invalid item appends one more message to
        /// ErrorList.
        /// </summary>
        public bool Valid
        {
            get
            {
                return Validate();
            }
        }

        public String Version
        {
            get { return m_sVersion; }
            set { m_sVersion = value; }
        }

        private String m_sDataId;
        private bool m_bDependenciesMet;
        /// <summary>
        /// Starts as false, so an item never given a reboot value still passes that check in
        /// Validate.
        /// </summary>
        private bool? m_bRebootReq = false;
        /// <summary>
        /// Starts empty and not null, so DependsShow can be enumerated before SetDependsShow is
        /// called.
        /// </summary>
        private LinkedList<String> m_listDependsShow = new LinkedList<String>();
        private LinkedList<String> m_listErrors = new LinkedList<String>();
        private CategoryType? m_nCategory;
        private byte[] m_abPackageHash;
        private uint? m_nPackageSize;
        private ushort? m_nPriority;
        private DateTime? m_dtPosted;
        private String m_sHtmlDesc;
        private String m_sName;
        private String m_sPackageUrl;
        private String m_sSetupArgs;
        private String m_sVersion;
    }
}
