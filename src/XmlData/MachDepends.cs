/*
 * Holds one machine-dependency condition built from text values: a target kind, a comparison
 * operator, whether the target is required, a data id, the data, and a path with an optional
 * 64-bit path. A static constructor fills shared keyword-to-enum tables, and SetOp and SetTarget
 * look their strings up there. SetOp, SetTarget and SetTargetReq store null on a bad value and
 * append a message to ErrorList. Reading Valid runs Validate each time, and a failing check adds
 * another message to the same list. GetProperPath chooses between Path and Path64 from the
 * platform check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace QuataTec
{
    public class MachDepends
    {
        /// <summary>
        /// Each member is reached through its lowercase keyword in m_dicTarget, such as "file_ver"
        /// for DT_FILE_VER.
        /// </summary>
        public enum DependsTarget
        {
            DT_BIOS_VER,
            DT_COM_OBJ,
            DT_FILE_DATE,
            DT_FILE_SIZE,
            DT_FILE_VER,
            DT_OS_VER,
            DT_PART_NUM,
            DT_REG_DWORD,
            DT_REG_STRING,
            DT_PNP_DEVICE,
            DT_BATT_NUM_ACPI,
            DT_BATT_NUM_WMI
        };
        public enum DependsOp
        {
            DO_LT,
            DO_LTE,
            DO_GT,
            DO_GTE,
            DO_EQ,
            DO_NE
        };
        private static TraceSource tsTracer = new TraceSource("QuataTec.MachDepends");
        /// <summary>
        /// Both tables are static and shared by every instance. They use the default string
        /// comparer, so lookups are case-sensitive: "os_ver" resolves, "OS_VER" does not.
        /// </summary>
        private static Dictionary<string, DependsTarget> m_dicTarget = new Dictionary<string, DependsTarget>();
        private static Dictionary<string, DependsOp> m_dicOp = new Dictionary<string, DependsOp>();

        public string Data
        {
            get { return this.m_sData; }
            set { this.m_sData = value; }
        }
        public string DataId
        {
            get { return this.m_sDataId; }
            set { this.m_sDataId = value; }
        }
        /// <summary>
        /// Messages pile up from the setters and from every failed Validate run. Nothing in this
        /// class removes them.
        /// </summary>
        public LinkedList<string> ErrorList
        {
            get { return this.m_listErrors; }
        }
        /// <summary>
        /// Op is null until SetOp succeeds, and null again after a failed SetOp.
        /// </summary>
        public Nullable<DependsOp> Op
        {
            get { return this.m_doOp; }
        }
        public string Path
        {
            get { return this.m_sPath; }
            set { this.m_sPath = value; }
        }
        public string Path64
        {
            get { return this.m_sPath64; }
            set { this.m_sPath64 = value; }
        }
        public Nullable<DependsTarget> Target
        {
            get { return this.m_dtTarget; }
        }
        /// <summary>
        /// This starts as true from the field initializer, so Validate passes on this check even if
        /// SetTargetReq is never called. Only an invalid SetTargetReq value makes it null.
        /// </summary>
        public Nullable<Boolean> TargetReq
        {
            get { return this.m_bTargetReq; }
        }
        /// <summary>
        /// Valid is not cached. Each read of an invalid item appends one more error, so Dump on an
        /// invalid item adds an entry every time it runs.
        /// </summary>
        public bool Valid
        {
            get { return Validate(); }
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so each keyword below must appear only once.
        /// </summary>
        static MachDepends()
        {
            tsTracer.TraceInformation("[static MachDepends] ==>");
            m_dicTarget.Add("bios_ver", DependsTarget.DT_BIOS_VER);
            m_dicTarget.Add("com_obj", DependsTarget.DT_COM_OBJ);
            m_dicTarget.Add("file_date", DependsTarget.DT_FILE_DATE);
            m_dicTarget.Add("file_size", DependsTarget.DT_FILE_SIZE);
            m_dicTarget.Add("file_ver", DependsTarget.DT_FILE_VER);
            m_dicTarget.Add("os_ver", DependsTarget.DT_OS_VER);
            m_dicTarget.Add("part_num", DependsTarget.DT_PART_NUM);
            m_dicTarget.Add("reg_dword", DependsTarget.DT_REG_DWORD);
            m_dicTarget.Add("reg_string", DependsTarget.DT_REG_STRING);
            m_dicTarget.Add("pnp_device", DependsTarget.DT_PNP_DEVICE);
            m_dicTarget.Add("batt_num_acpi", DependsTarget.DT_BATT_NUM_ACPI);
            m_dicTarget.Add("batt_num_wmi", DependsTarget.DT_BATT_NUM_WMI);
            m_dicOp.Add("<", DependsOp.DO_LT);
            m_dicOp.Add("<=", DependsOp.DO_LTE);
            m_dicOp.Add(">", DependsOp.DO_GT);
            m_dicOp.Add(">=", DependsOp.DO_GTE);
            m_dicOp.Add("==", DependsOp.DO_EQ);
            m_dicOp.Add("!=", DependsOp.DO_NE);
            tsTracer.TraceInformation("[static MachDepends] <==");
        }
        //  Constructor
        public MachDepends()
        {
            tsTracer.TraceInformation("[MachDepends] ==>");
            tsTracer.TraceInformation("[MachDepends] <==");
        }
        //  Dump
        public void Dump()
        {
            tsTracer.TraceInformation("*** Begin Dump MachDepends ***");
            tsTracer.TraceInformation("Data [{0}]", Data);
            tsTracer.TraceInformation("DataId [{0}]", DataId);
            tsTracer.TraceInformation("Op [{0}]", Op);
            tsTracer.TraceInformation("Path [{0}]", Path);
            tsTracer.TraceInformation("Path64 [{0}]", Path64);
            tsTracer.TraceInformation("Target [{0}]", Target);
            // Reading Valid here runs Validate, so dumping can grow ErrorList.
            tsTracer.TraceInformation("Valid [{0}]", Valid);
            tsTracer.TraceInformation("*** End Dump MachDepends ***");
        }
        /// <summary>
        /// Path64 wins only when PluginLib.Util.On64BitWindows() returns true and Path64 is
        /// non-empty. Otherwise Path is returned, even if it is null. For example, with Path "a"
        /// and Path64 "b", the result is "b" on 64-bit and "a" elsewhere; with Path64 empty it is
        /// "a" on both.
        /// </summary>
        public String GetProperPath()
        {
            tsTracer.TraceInformation("[GetProperPath] ==> m_sPath [{0}] m_sPath64 [{1}]", m_sPath, m_sPath64);
            String sPath = m_sPath;
            if ( PluginLib.Util.On64BitWindows())
            {
                if (!String.IsNullOrEmpty(m_sPath64))
                {
                    sPath = m_sPath64;
                }
            }
            tsTracer.TraceInformation("[GetProperPath] <== sPath [{0}]", sPath);
            return sPath;
        }
        public Nullable<DependsOp> SetOp(string sValue)
        {
            tsTracer.TraceInformation("[SetOp] ==> sValue [{0}]", sValue);
            try
            {
                // An unknown key makes the indexer throw KeyNotFoundException, which the catch
                // below turns into an error entry. An input such as "=<" is rejected.
                m_doOp = m_dicOp[sValue];
            }
            catch (KeyNotFoundException x)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "[SetOp] {0}", x);
                // Clearing m_doOp means an earlier good operator does not survive a later bad one,
                // so Validate then fails on the operator.
                m_doOp = null;
                String sError = String.Format("Bad Operator value [{0}], error [{1}]", sValue, x.Message);
                m_listErrors.AddLast(sError);
            }
            tsTracer.TraceInformation("[SetOp] <== m_doOp [{0}]", m_doOp);
            return m_doOp;
        }
        public Nullable<DependsTarget> SetTarget(string sValue)
        {
            tsTracer.TraceInformation("[SetTarget] ==> sValue [{0}]", sValue);
            try
            {
                // The lookup and failure handling mirror SetOp: an unknown keyword nulls the
                // target and records an error.
                m_dtTarget = m_dicTarget[sValue];
            }
            catch (KeyNotFoundException x)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "[SetTarget] {0}", x);
                m_dtTarget = null;
                String sError = String.Format("Bad Target value [{0}], error [{1}]", sValue, x.Message);
                m_listErrors.AddLast(sError);
            }
            tsTracer.TraceInformation("[SetTarget] <== m_dtTarget [{0}]", m_dtTarget);
            return m_dtTarget;
        }
        public Nullable<Boolean> SetTargetReq(string sValue)
        {
            tsTracer.TraceInformation("[SetTargetReq] ==> sValue [{0}]", sValue);
            // The match is exact and case-sensitive, so "Yes" or " yes" lands in the error branch
            // and sets null.
            if (sValue == "yes")
            {
                m_bTargetReq = true;
            }
            else if (sValue == "no")
            {
                m_bTargetReq = false;
            }
            else
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "Invalid <depends_target_req> value [{0}]", sValue);
                m_bTargetReq = null;
                String sError = String.Format("Bad Target Required value [{0}]", sValue);
                m_listErrors.AddLast(sError);
            }
            tsTracer.TraceInformation("[SetTarget] <== m_bTargetReq [{0}]", m_bTargetReq);
            return m_bTargetReq;
        }
        private bool Validate()
        {
            // The checks run in a fixed order and the first failing one throws. Its message is
            // caught below, so each call records only one problem, even when several fields are
            // missing.
            Boolean bRC = false;
            tsTracer.TraceInformation("[Validate] ==>");
            try
            {
                if (m_doOp == null)
                {
                    throw new Exception("m_doOp undefined!");
                }
                if (m_dtTarget == null)
                {
                    throw new Exception("m_dtTarget undefined!");
                }
                if (m_bTargetReq == null)
                {
                    throw new Exception("m_bTargetReq undefined!");
                }
                if (String.IsNullOrEmpty(m_sDataId))
                {
                    throw new Exception("m_sDataId undefined or empty!");
                }
                if (String.IsNullOrEmpty(m_sData))
                {
                    throw new Exception("m_sDependsData undefined or empty!");
                }
                // Path is required only for targets not listed below, which are the file, registry
                // and COM targets. For example, DT_OS_VER with an empty Path passes, while
                // DT_FILE_VER with an empty Path fails. A non-empty Path64 alone does not satisfy
                // this check.
                if (String.IsNullOrEmpty(m_sPath))
                {
                    // m_dtTarget is known to be non-null here because the earlier check would have
                    // thrown.
                    switch (m_dtTarget)
                    {
                        case DependsTarget.DT_BIOS_VER:
                        case DependsTarget.DT_OS_VER:
                        case DependsTarget.DT_PART_NUM:
                        case DependsTarget.DT_PNP_DEVICE:
                        case DependsTarget.DT_BATT_NUM_ACPI:
                        case DependsTarget.DT_BATT_NUM_WMI:
                            break;
                        default:
                            throw new Exception("m_sDependsPath undefined or empty!");
                    }
                }
                // Wow! We actually made it here without an exception?
                bRC = true;
            }
            catch (Exception x)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "[Validate] {0}", x);
                // The thrown text is wrapped in this message, so ErrorList shows which field
                // failed.
                String sError = String.Format("Bad Machine Dependency data item [{0}]", x.Message);
                m_listErrors.AddLast(sError);
            }
            tsTracer.TraceInformation("[Validate] <== bRC [{0}]", bRC);
            return bRC;
        }
        private String m_sDataId;
        private Nullable<DependsTarget> m_dtTarget;
        private String m_sPath;
        private String m_sPath64;
        private Nullable<DependsOp> m_doOp;
        private String m_sData;
        /// <summary>
        /// The default of true lets an item that never sets this value still count as valid.
        /// </summary>
        private Nullable<Boolean> m_bTargetReq = true;
        /// <summary>
        /// Each instance owns its own list, created with the object and exposed read-only through
        /// ErrorList.
        /// </summary>
        private LinkedList<string> m_listErrors = new LinkedList<string>();
    }
}
