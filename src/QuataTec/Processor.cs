/*
 * Parses an RSS-style feed, read from a file or a string, into three lists of typed entries:
 * machine dependencies, user alerts and software updates. A caller first creates the reader with
 * CreateXmlFileReader or CreateXmlReader and may set the interest and event-logger callbacks. It
 * then calls ReadXmlData and finally CloseXmlReader. ReadXmlData reads the first pubDate, walks
 * the channel's children and hands each item to ProcessItem. ProcessItem reads the item's tsu:type
 * text and dispatches to one of three builders, which consume child elements up to the closing
 * item tag. Every step shares the one forward-only reader in m_xread, so each helper depends on
 * where the previous one left it.
 */
namespace QuataTec
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Xml;

    using PluginLib;

    /// <summary>
    /// Holds parse state across calls: the lists are never cleared, so reading a second feed with
    /// the same instance appends to the results of the first.
    /// </summary>
    public class Processor
    {
        /// <summary>
        /// Trace output goes through this shared source, so whether the entry/exit messages and
        /// node dumps appear depends on the listeners and switch level configured for the name
        /// QuataTec.Processor.
        /// </summary>
        private static TraceSource tsTracer = new TraceSource("QuataTec.Processor");

        /// <summary>
        /// These three strings are compared with the text of each item's tsu:type element and are
        /// also the values the interest callback receives; any other type text is logged as
        /// unrecognized.
        /// </summary>
        public const string S_XML_MACH_DEPENDS = "machine_depends";
        public const string S_XML_USER_ALERT = "user_alert";
        public const string S_XML_SW_UPDATE = "swupdate";

        /// <summary>
        /// Matched against XmlReader.Name, which is the qualified name, so the type element must
        /// use the literal prefix tsu; another prefix bound to the same namespace would not match.
        /// </summary>
        private const string S_XML_CHANNEL = "channel";
        private const string S_XML_ITEM = "item";
        private const string S_XML_PUBDATE = "pubDate";
        private const string S_XML_TYPE = "tsu:type";

        /// <summary>
        /// Returns true to have an item of the given type parsed; the argument is the raw tsu:type
        /// text.
        /// </summary>
        public delegate bool InterestedInItem(string sItem);

        /// <summary>
        /// Stays at DateTime.MinValue until ReadPubDate succeeds, and is set back to MinValue
        /// whenever ReadPubDate cannot find or parse a date.
        /// </summary>
        public DateTime PublishDate
        {
            get { return m_dtPublished; }
        }

        /// <summary>
        /// Optional and write-only; it is consulted in ProcessItem once per item, after the type
        /// text is known.
        /// </summary>
        public InterestedInItem InterestedInItemCallback
        {
            set { m_dlgInterestedInItem = value; }
        }

        /// <summary>
        /// Optional; when set, every warning and error raised through LogEvent is also passed here
        /// with its severity.
        /// </summary>
        public Plugin.EventLogger EventLoggerCallback
        {
            set { m_dlgEventLogger = value; }
        }

        private DateTime m_dtPublished;

        /// <summary>
        /// The one reader shared by all parsing methods; it stays null until a Create method
        /// succeeds, and a failed Create leaves the previous value in place.
        /// </summary>
        private XmlReader m_xread;

        private InterestedInItem m_dlgInterestedInItem;
        private Plugin.EventLogger m_dlgEventLogger;

        /// <summary>
        /// Each of these getters returns the live internal list, so changes a caller makes affect
        /// later reads on this instance.
        /// </summary>
        public LinkedList<MachDepends> MachDependsList 
        {
            get { return m_listMachDepends; }
        }
        public List<Alert> AlertsList
        {
            get { return m_listAlerts; }
        }
        public List<SwUpdate> SwUpdatesList 
        {
            get { return m_listSwUpdates; }
        }

        // Data lists
        private LinkedList<MachDepends> m_listMachDepends = new LinkedList<MachDepends>();
        /// <summary>
        /// Machine dependencies keep document order, while alerts and updates are re-sorted after
        /// each successful ReadXmlData.
        /// </summary>
        private List<Alert> m_listAlerts = new List<Alert>();
        private List<SwUpdate> m_listSwUpdates = new List<SwUpdate>();

        // Ctor
        public Processor()
        {
            tsTracer.TraceInformation("[Processor] ==>");
            tsTracer.TraceInformation("[Processor] <==");
        }

        #region XmlReader
        /// <summary>
        /// Whitespace between tags is dropped so that the node after an item start tag is the
        /// tsu:type element; without it the indentation would be read there instead and ProcessItem
        /// would skip every item. Any exception is traced and reported as false.
        /// </summary>
        public bool CreateXmlFileReader(string sFileName)
        {
            tsTracer.TraceInformation("[CreateXmlFileReader] ==> sFileName [{0}]", sFileName);
            bool bRC = true;

            try
            {
                XmlReaderSettings xSettings = new XmlReaderSettings();
                xSettings.IgnoreComments = true;
                xSettings.IgnoreWhitespace = true;

                m_xread = XmlReader.Create(sFileName, xSettings);
            }
            catch (Exception e)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", e);
                bRC = false;
            }

            tsTracer.TraceInformation("[CreateXmlFileReader] <== bRC [{0}]", bRC);
            return bRC;
        }

        /// <summary>
        /// Same settings as CreateXmlFileReader but reads the XML text itself, and the whole text
        /// is written to the trace. A null argument makes StringReader throw, which is caught and
        /// returned as false.
        /// </summary>
        public bool CreateXmlReader(string sXmlData)
        {
            tsTracer.TraceInformation("[CreateXmlReader] ==> sXmlData [{0}]", sXmlData);
            bool bRC = true;

            try
            {
                XmlReaderSettings xSettings = new XmlReaderSettings();
                xSettings.IgnoreComments = true;
                xSettings.IgnoreWhitespace = true;

                StringReader srXmlData = new StringReader(sXmlData);

                m_xread = XmlReader.Create(srXmlData, xSettings);
            }
            catch (Exception e)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "{0}", e);
                bRC = false;
            }

            tsTracer.TraceInformation("[CreateXmlReader] <== bRC [{0}]", bRC);
            return bRC;
        }

        /// <summary>
        /// Needs a reader from a successful Create call, since m_xread is used here without a null
        /// check.
        /// </summary>
        public void CloseXmlReader()
        {
            tsTracer.TraceInformation("[CloseXmlReader] ==>");
            m_xread.Close();
            tsTracer.TraceInformation("[CloseXmlReader] <==");
        }
        /// <summary>
        /// Traces every message at Critical level whatever its severity, then forwards it to the
        /// optional event-logger callback.
        /// </summary>
        private void LogEvent(SeverityLevel nSeverity, string sError)
        {
            tsTracer.TraceEvent(TraceEventType.Critical,
                                0,
                                "[LogEvent] nSeverity [{0}] sError [{1}]",
                                nSeverity,
                                sError);
            if (m_dlgEventLogger != null)
            {
                m_dlgEventLogger(nSeverity, sError);
            }
        }

        /// <summary>
        /// Moves the shared reader forward to the first pubDate element anywhere after its current
        /// position, then one node further onto its text. If there is no pubDate, the reader
        /// reaches the end of input, Value is empty, DateTime.Parse throws and the date falls back
        /// to MinValue; the reader is not rewound in any case.
        /// </summary>
        public void ReadPubDate()
        {
            tsTracer.TraceInformation("[ReadPubDate] ==>");

            try
            {
                m_xread.ReadToFollowing(S_XML_PUBDATE);

                ReadXmlNode();
                tsTracer.TraceInformation("Found pubDate [{0}]", m_xread.Value);
                // DateTime.Parse without a format provider uses the current culture, so a date
                // string that culture does not accept takes the MinValue path below.
                m_dtPublished = DateTime.Parse(m_xread.Value);
            }
            catch (Exception e)
            {
                tsTracer.TraceEvent(TraceEventType.Error, 0, "[ReadPubDate] Exception! [{0}]", e.Message);
                m_dtPublished = DateTime.MinValue;
            }

            tsTracer.TraceInformation("[ReadPubDate] <==");
        }

        /// <summary>
        /// Returns true when the channel was walked to its end tag or to the end of input without
        /// an exception; items added before an exception stay in the lists. ReadPubDate has to run
        /// first because it also positions the reader for the channel walk.
        /// </summary>
        public bool ReadXmlData()
        {
            tsTracer.TraceInformation("[ReadXmlData] ==>");
            bool bRC = false;

            try
            {
                // Read pubDate
                ReadPubDate();

                // Read channel nodes; a pubDate inside the channel (rss/channel/pubDate text, depth 3) leaves us in it already
                if (m_xread.Depth < 3)
                {
                    // For example, with pubDate as a sibling of channel (rss/pubDate text), the
                    // reader sits at depth 2 and this jumps into the channel element. When no
                    // pubDate was found the reader is already at the end, so this call and the
                    // loop read nothing and the method still returns true.
                    m_xread.ReadToFollowing(S_XML_CHANNEL);
                }

                bool bDone = false;
                // Only item start tags trigger processing. When ProcessItem reads no further, the
                // rest of that item's nodes pass through this loop and are ignored, since none is
                // an item start tag or a channel end tag.
                while (!bDone && ReadXmlNode()) // Processes child elements
                {
                    switch (m_xread.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (m_xread.Name == S_XML_ITEM)
                            {
                                ProcessItem();
                            }
                            break;
                        case XmlNodeType.EndElement:
                            if (m_xread.Name == S_XML_CHANNEL)
                            {
                                // Done
                                bDone = true;
                            }
                            break;
                    }
                }

                bRC = true;
            }
            catch (Exception e)
            {
                // Malformed XML, and exceptions thrown by the interest callback, end up here as a
                // single error event.
                LogEvent(SeverityLevel.SL_ERROR, e.Message);
            }

            if (bRC)
            {
                // Sorting uses the default comparer of Alert and SwUpdate; it is skipped after a
                // failure, so partial lists keep read order.
                m_listAlerts.Sort();
                m_listSwUpdates.Sort();
            }
            tsTracer.TraceInformation("[ReadXmlData] <== bRC [{0}]", bRC);
            return bRC;
        }

        /// <summary>
        /// Each validation message from a rejected item becomes its own warning.
        /// </summary>
        private void LogErrors(LinkedList<string> listErrors)
        {
            foreach (string sError in listErrors)
            {
                LogEvent(SeverityLevel.SL_WARNING, sError);
            }
        }

        /// <summary>
        /// Entered with the reader on the item start tag. The type element must be the item's first
        /// child that is not self-closing. If it is not, or if the callback declines the type,
        /// nothing more is read here and the rest of the item flows back to the ReadXmlData loop.
        /// </summary>
        private bool ProcessItem()
        {
            tsTracer.TraceInformation("[ProcessItem] ==>");
            bool bRC = false;

            // Get type
            ReadXmlNode();
            if ((m_xread.NodeType == XmlNodeType.Element) && (m_xread.Name == S_XML_TYPE))
            {
                ReadXmlNode();
                if (m_xread.NodeType == XmlNodeType.Text)
                {
                    string sType = m_xread.Value;
                    // The callback sees the type before any of the item's fields are read, so
                    // declining an item costs no field parsing.
                    bool bInterested = (m_dlgInterestedInItem == null) || m_dlgInterestedInItem(sType);
                    if (bInterested)
                    {
                        switch (sType)
                        {
                            case S_XML_MACH_DEPENDS:
                                {
                                    // Each builder starts on the type text node and reads on to
                                    // the closing item tag, so when it returns the reader is past
                                    // this item.
                                    MachDepends mdDependsItem = ProcessMachDepends();
                                    // An invalid entry is dropped; only its error list is
                                    // reported.
                                    if (mdDependsItem.Valid)
                                    {
                                        m_listMachDepends.AddLast(mdDependsItem);
                                        bRC = true;
                                    }
                                    else
                                    {
                                        LogErrors(mdDependsItem.ErrorList);
                                    }
                                }
                                break;
                            case S_XML_USER_ALERT:
                                {
                                    Alert alert = ProcessAlert();
                                    if (alert.Valid)
                                    {
                                        m_listAlerts.Add(alert);
                                        bRC = true;
                                    }
                                    else
                                    {
                                        LogErrors(alert.ErrorList);
                                    }
                                }
                                break;
                            case S_XML_SW_UPDATE:
                                {
                                    SwUpdate swUpdate = ProcessSwUpdate();
                                    if (swUpdate.Valid)
                                    {
                                        m_listSwUpdates.Add(swUpdate);
                                    }
                                    else
                                    {
                                        LogErrors(swUpdate.ErrorList);
                                    }
                                }
                                break;
                            // Unknown type text is only reported; the item's child elements are
                            // then passed over by the ReadXmlData loop.
                            default:
                                {
                                    string sError = string.Format("Unrecognized <item> type [{0}]!", sType);
                                    LogEvent(SeverityLevel.SL_WARNING, sError);
                                }
                                break;
                        }
                    }
                }
            }
            tsTracer.TraceInformation("[ProcessItem] <== bRC [{0}]", bRC);
            return bRC;
        }
        /// <summary>
        /// Fills a new Alert from the item's children: for each start tag, the value of the next
        /// node is taken as the field text, and that field's end tag is passed over on a later turn
        /// of the loop. Stops at the item end tag or at the end of input, so a truncated item still
        /// returns whatever was set.
        /// </summary>
        private Alert ProcessAlert()
        {
            tsTracer.TraceInformation("[ProcessAlert] ==> Node type [{0}] name [{1}] value [{2}]",
                                       m_xread.NodeType,
                                       m_xread.Name,
                                       m_xread.Value);
            Alert alert = new Alert();

            while (ReadXmlNode()) // Processes child elements
            {
                if (m_xread.NodeType == XmlNodeType.Element)
                {
                    string sElement = m_xread.Name;
                    // For <tsu:name>Text</tsu:name> this lands on the text node, giving Text. For
                    // <tsu:name></tsu:name> it lands on the end tag, whose Value is empty, so the
                    // field becomes an empty string; a self-closing <tsu:name/> is skipped by
                    // ReadXmlNode and the field is never set.
                    ReadXmlNode();
                    string sValue = m_xread.Value;
                    tsTracer.TraceInformation("Data element value [{0}]", sValue);
                    switch (sElement)
                    {
                        case "tsu:data_id":
                            alert.DataId = sValue;
                            break;
                        case "tsu:priority":
                            alert.SetPriority(sValue);
                            break;
                        case "tsu:posted_date":
                            alert.SetPosted(sValue);
                            break;
                        case "tsu:updated_date":
                            alert.SetUpdated(sValue);
                            break;
                        case "tsu:name":
                            alert.Name = sValue;
                            break;
                        case "tsu:html_desc":
                            alert.HtmlDesc = sValue;
                            break;
                        case "tsu:depends_show":
                            alert.SetDependsShow(sValue);
                            break;
                        default:
                            {
                                // An unknown child does not stop parsing; it is reported and the
                                // loop moves on to the next node.
                                string sError = string.Format("[ProcessAlert] Unrecognized data element! [{0}]", sElement);
                                LogEvent(SeverityLevel.SL_WARNING, sError);
                            }
                            break;
                    }
                }
                else if (m_xread.NodeType == XmlNodeType.EndElement)
                {
                    // Field end tags also reach this branch and are ignored; only the closing item
                    // tag ends the loop.
                    if (m_xread.Name == S_XML_ITEM)
                    {
                        // Done
                        break; // Get out of while loop
                    }
                }
            }
            tsTracer.TraceInformation("[ProcessAlert] <== alt [{0}]", alert);
            return alert;
        }

        /// <summary>
        /// Uses the same reading pattern as ProcessAlert, with the larger set of update fields.
        /// </summary>
        private SwUpdate ProcessSwUpdate()
        {
            tsTracer.TraceInformation("[ProcessSwUpdate] ==> Node type [{0}] name [{1}] value [{2}]",
                                       m_xread.NodeType,
                                       m_xread.Name,
                                       m_xread.Value);
            SwUpdate swUpdate = new SwUpdate();

            while (ReadXmlNode()) // Processes child elements
            {
                if (m_xread.NodeType == XmlNodeType.Element)
                {
                    string sElement = m_xread.Name;
                    ReadXmlNode();
                    string sValue = m_xread.Value;
                    tsTracer.TraceInformation("Data element value [{0}]", sValue);
                    switch (sElement)
                    {
                        case "tsu:data_id":
                            swUpdate.DataId = sValue;
                            break;
                        case "tsu:package_url":
                            swUpdate.PackageUrl = sValue;
                            break;
                        case "tsu:priority":
                            swUpdate.SetPriority(sValue);
                            break;
                        case "tsu:posted_date":
                            swUpdate.SetPosted(sValue);
                            break;
                        // Don't use updated date
                        case "tsu:name":
                            swUpdate.Name = sValue;
                            break;
                        case "tsu:html_desc":
                            swUpdate.HtmlDesc = sValue;
                            break;
                        case "tsu:upgrade_cat":
                            swUpdate.SetCategory(sValue);
                            break;
                        case "tsu:upgrade_ver":
                            swUpdate.Version = sValue;
                            break;
                        case "tsu:package_hash":
                            swUpdate.SetPackageHash(sValue);
                            break;
                        case "tsu:package_size":
                            swUpdate.SetPackageSize(sValue);
                            break;
                        case "tsu:reboot_req":
                            swUpdate.SetRebootReq(sValue);
                            break;
                        case "tsu:setup_args":
                            swUpdate.SetupArgs = sValue;
                            break;
                        case "tsu:depends_show":
                            swUpdate.SetDependsShow(sValue);
                            break;
                        // This also catches tsu:updated_date, so an update that carries one logs
                        // an unrecognized-element warning.
                        default:
                            {
                                string sError = string.Format("[ProcessSwUpdate] Unrecognized data element! [{0}]", sElement);
                                LogEvent(SeverityLevel.SL_WARNING, sError);
                            }
                            break;
                    }
                }
                else if (m_xread.NodeType == XmlNodeType.EndElement)
                {
                    if (m_xread.Name == S_XML_ITEM)
                    {
                        // Done
                        break; // Get out of while loop
                    }
                }
            }
            tsTracer.TraceInformation("[ProcessSwUpdate] <== swu [{0}]", swUpdate);
            return swUpdate;
        }

        /// <summary>
        /// Uses the same reading pattern as ProcessAlert; Path, Path64 and Data are stored as
        /// given, while the other fields go through their Set methods.
        /// </summary>
        private MachDepends ProcessMachDepends()
        {
            tsTracer.TraceInformation("[ProcessMachDepends] ==> Node type [{0}] name [{1}] value [{2}]",
                                       m_xread.NodeType,
                                       m_xread.Name,
                                       m_xread.Value);
            MachDepends mdDepends = new MachDepends();

            while (ReadXmlNode()) // Processes child elements
            {
                if (m_xread.NodeType == XmlNodeType.Element)
                {
                    string sElement = m_xread.Name;
                    ReadXmlNode();
                    string sValue = m_xread.Value;
                    tsTracer.TraceInformation("Data element value [{0}]", sValue);
                    switch (sElement)
                    {
                        case "tsu:data_id":
                            mdDepends.DataId = sValue;
                            break;
                        case "tsu:depends_target":
                            mdDepends.SetTarget(sValue);
                            break;
                        case "tsu:depends_target_req":
                            mdDepends.SetTargetReq(sValue);
                            break;
                        case "tsu:depends_path":
                            mdDepends.Path = sValue;
                            break;
                        case "tsu:depends_path64":
                            mdDepends.Path64 = sValue;
                            break;
                        case "tsu:depends_op":
                            mdDepends.SetOp(sValue);
                            break;
                        case "tsu:depends_data":
                            mdDepends.Data = sValue;
                            break;
                        default:
                            {
                                string sError = string.Format("[ProcessMachDepends] Unrecognized data element! [{0}]", sElement);
                                LogEvent(SeverityLevel.SL_WARNING, sError);
                            }
                            break;
                    }
                }
                else if (m_xread.NodeType == XmlNodeType.EndElement)
                {
                    if (m_xread.Name == S_XML_ITEM)
                    {
                        // Done
                        break; // Get out of while loop
                    }
                }
            }
            tsTracer.TraceInformation("[ProcessMachDepends] <== mdDepends [{0}]", mdDepends);
            return mdDepends;
        }
        #endregion // XmlReader


        #region Utility
        /// <summary>
        /// The only place in this class where the reader advances node by node: it reads forward to
        /// the next node that is not a self-closing element and returns false once input runs out.
        /// The switch only traces; every other node type, including end tags and CDATA, is handed
        /// back to the caller. Because of the skip, a self-closing &lt;item/&gt; is never
        /// processed.
        /// </summary>
        private bool ReadXmlNode()
        {
            tsTracer.TraceInformation("[ReadXmlNode] ==>");
            bool bParsed;

            // The assignment keeps the last Read result, so a false from the reader ends the loop
            // and is what gets returned.
            while (bParsed = m_xread.Read())
            {
                tsTracer.TraceInformation("[ReadXmlNode] Node type [{0}] name [{1}] value [{2}]",
                                           m_xread.NodeType,
                                           m_xread.Name,
                                           m_xread.Value);
                if (m_xread.IsEmptyElement)
                {
                    string sMsg = string.Format("Skipping empty element [{0}]", m_xread.Name);
                    tsTracer.TraceInformation(sMsg);
                    continue;
                }

                switch (m_xread.NodeType)
                {
                    case XmlNodeType.Document:
                        break;
                    case XmlNodeType.Element:
                        tsTracer.TraceEvent(TraceEventType.Verbose, 0, "<{0}>", m_xread.Name);
                        break;
                    case XmlNodeType.Text:
                        tsTracer.TraceEvent(TraceEventType.Verbose, 0, "text [" + m_xread.Value + "]");
                        break;
                    case XmlNodeType.CDATA:
                        tsTracer.TraceEvent(TraceEventType.Verbose, 0, "<![CDATA[{0}]]>", m_xread.Value);
                        break;
                    case XmlNodeType.ProcessingInstruction:
                        tsTracer.TraceEvent(TraceEventType.Verbose, 0, "<?{0} {1}?>", m_xread.Name, m_xread.Value);
                        break;
                    case XmlNodeType.Comment:
                        tsTracer.TraceEvent(TraceEventType.Verbose, 0, "<!--{0}-->", m_xread.Value);
                        break;
                    case XmlNodeType.XmlDeclaration:
                        tsTracer.TraceEvent(TraceEventType.Verbose, 0, "<?xml version='1.0'?>");
                        break;
                    case XmlNodeType.DocumentType:
                        tsTracer.TraceEvent(TraceEventType.Verbose, 0, "<!DOCTYPE {0} [{1}]", m_xread.Name, m_xread.Value);
                        break;
                    case XmlNodeType.EntityReference:
                        tsTracer.TraceEvent(TraceEventType.Verbose, 0, m_xread.Name);
                        break;
                    case XmlNodeType.EndElement:
                        tsTracer.TraceEvent(TraceEventType.Verbose, 0, "</{0}>", m_xread.Name);
                        break;
                    default:
                        tsTracer.TraceEvent(TraceEventType.Verbose, 0, "Unknown nodetype!");
                        break;
                }
                // Leaves the loop after the first node that was not skipped.
                break;
            }

            tsTracer.TraceInformation("[ReadXmlNode] <== bRC [{0}]", bParsed);
            return bParsed;
        }
        #endregion // Utility
    }
}
