/*
 * Builds RSS feed text with tsu: items in memory and checks that Processor reads it into sorted
 * lists of software updates, alerts and machine dependencies, dropping and logging bad items.
 * SwUpdateItem, AlertItem and MachDependsItem wrap fields through Item, Feed wraps items in a
 * document, and Read runs create, read and close on a fresh Processor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuataTec;
using Xunit;

namespace PluginLib.Tests
{
    public class FeedTests
    {
        /// <summary>
        /// Valid values for the remaining software update fields; any override goes after them, so
        /// the item repeats one of these elements.
        /// </summary>
        private const string S_SW_FIELDS =
            "<tsu:package_url>http://updates.invalid/pkg.exe</tsu:package_url><tsu:name>Pkg</tsu:name>" +
            "<tsu:html_desc><![CDATA[<b>new</b>]]></tsu:html_desc><tsu:upgrade_cat>driver</tsu:upgrade_cat>" +
            "<tsu:upgrade_ver>2.1</tsu:upgrade_ver><tsu:package_hash>AAECAwQFBgcICQoLDA0ODw==</tsu:package_hash>" +
            "<tsu:package_size>1024</tsu:package_size><tsu:reboot_req>no</tsu:reboot_req><tsu:depends_show>MD1 MD2</tsu:depends_show>";

        private static string Item(string sType, string sFields)
        {
            return "<item><tsu:type>" + sType + "</tsu:type>" + sFields + "</item>";
        }

        /// <summary>
        /// sOverride comes after S_SW_FIELDS, so the second copy of an element is the one the
        /// reader is expected to act on.
        /// </summary>
        private static string SwUpdateItem(string sId, string sPriority, string sPosted, string sOverride = "")
        {
            return Item("swupdate", "<tsu:data_id>" + sId + "</tsu:data_id><tsu:priority>" + sPriority +
                "</tsu:priority><tsu:posted_date>" + sPosted + "</tsu:posted_date>" + S_SW_FIELDS + sOverride);
        }

        /// <summary>
        /// The name is left to sFields, so an empty string gives an alert refused for a missing
        /// name, as AL3 is.
        /// </summary>
        private static string AlertItem(string sId, string sPosted, string sFields)
        {
            return Item("user_alert", "<tsu:data_id>" + sId + "</tsu:data_id><tsu:priority>2</tsu:priority><tsu:posted_date>" +
                sPosted + "</tsu:posted_date><tsu:html_desc>Read me</tsu:html_desc>" + sFields);
        }

        private static string MachDependsItem(string sId, string sTarget, string sOp, string sPath)
        {
            return Item("machine_depends", "<tsu:data_id>" + sId + "</tsu:data_id><tsu:depends_target>" + sTarget +
                "</tsu:depends_target><tsu:depends_target_req>yes</tsu:depends_target_req><tsu:depends_op>" + sOp +
                "</tsu:depends_op><tsu:depends_data>6.1</tsu:depends_data>" + sPath);
        }

        /// <summary>
        /// The tsu prefix is declared on rss so prefixed elements parse; bPubDateInChannel moves
        /// pubDate from before channel to inside it, after the title.
        /// </summary>
        private static string Feed(string sItems, bool bPubDateInChannel = false)
        {
            string sPubDate = "<pubDate>Tue, 01 Dec 2026 10:00:00 GMT</pubDate>";
            return "<?xml version=\"1.0\"?><rss xmlns:tsu=\"urn:tsu\">" +
                (bPubDateInChannel ? "<channel><title>TSU</title>" + sPubDate : sPubDate + "<channel>") + sItems + "</channel></rss>";
        }

        /// <summary>
        /// This logger keeps only the message text, so tests can compare whole messages; lists stay
        /// readable after CloseXmlReader.
        /// </summary>
        private static Processor Read(string sItems, List<string> listLogged, Processor.InterestedInItem dlgInterested = null)
        {
            Processor processor = new Processor();
            processor.EventLoggerCallback = (nSeverity, sError) => listLogged.Add(sError);
            processor.InterestedInItemCallback = dlgInterested;

            Assert.True(processor.CreateXmlReader(Feed(sItems)));
            Assert.True(processor.ReadXmlData());
            processor.CloseXmlReader();

            return processor;
        }

        /// <summary>
        /// Three items of each kind, interleaved; the third of each is invalid (SW3 priority 11,
        /// AL3 no name, MD3 operator =&lt; escaped), and news is a type no list takes.
        /// </summary>
        private static readonly string S_ITEMS =
            SwUpdateItem("SW1", "3", "2026/11/01") +
            AlertItem("AL1", "2026/10/01", "<tsu:name>Old</tsu:name><tsu:updated_date>2026/10/05</tsu:updated_date>") +
            MachDependsItem("MD1", "os_ver", ">=", "") +
            SwUpdateItem("SW2", "9", "2026/11/20") +
            AlertItem("AL2", "2026/10/20", "<tsu:name>New</tsu:name><tsu:depends_show>MD1</tsu:depends_show>") +
            MachDependsItem("MD2", "file_ver", "&lt;", "<tsu:depends_path>C:\\tsu.dll</tsu:depends_path>") +
            SwUpdateItem("SW3", "11", "2026/11/21") +
            AlertItem("AL3", "2026/10/21", "") +
            MachDependsItem("MD3", "os_ver", "=&lt;", "") +
            Item("news", "<tsu:data_id>N1</tsu:data_id>");

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void ReadsFeedKeepsValidItemsAndLogsBadOnes(bool bFromFile, bool bPubDateInChannel)
        {
            List<string> listLogged = new List<string>();
            Processor processor = new Processor();
            processor.EventLoggerCallback = (nSeverity, sError) => listLogged.Add(nSeverity + " " + sError);

            string sFile = Path.GetTempFileName();
            File.WriteAllText(sFile, Feed(S_ITEMS, bPubDateInChannel));
            Assert.True(bFromFile ? processor.CreateXmlFileReader(sFile) : processor.CreateXmlReader(Feed(S_ITEMS, bPubDateInChannel)));
            Assert.True(processor.ReadXmlData());
            processor.CloseXmlReader();
            File.Delete(sFile);

            // The feed gives 10:00 GMT; converting to UTC keeps the check independent of the local
            // time zone.
            Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), processor.PublishDate.ToUniversalTime());
            // Newest posted date first: SW2 (2026/11/20) before SW1 (2026/11/01); the invalid
            // third items are missing.
            Assert.Equal(new[] { "SW2", "SW1" }, processor.SwUpdatesList.Select(sw => sw.DataId));
            Assert.Equal(new[] { "AL2", "AL1" }, processor.AlertsList.Select(al => al.DataId));
            Assert.Equal(new[] { "MD1", "MD2" }, processor.MachDependsList.Select(md => md.DataId));

            // Index 1 is SW1: the CDATA wrapper is gone, driver maps to CAT_DRIVER and
            // depends_show splits on the space into two ids.
            SwUpdate swUpdate = processor.SwUpdatesList[1];
            Assert.Equal("<b>new</b>", swUpdate.HtmlDesc);
            Assert.Equal(SwUpdate.CategoryType.CAT_DRIVER, swUpdate.Category);
            Assert.Equal(1024u, swUpdate.PackageSize);
            Assert.Equal(new[] { "MD1", "MD2" }, swUpdate.DependsShow);

            Assert.Contains(listLogged, s => s.Contains("Bad Priority value [11]"));
            Assert.Contains(listLogged, s => s.Contains("m_sName undefined"));
            // Shown as =< because the reader unescapes &lt; before validating the operator.
            Assert.Contains(listLogged, s => s.Contains("Bad Operator value [=<]"));
            // Matched whole, including the severity name this logger puts before the message.
            Assert.Contains("SL_WARNING Unrecognized <item> type [news]!", listLogged);
        }

        [Fact]
        public void LeavesOutItemsOfARefusedType()
        {
            List<string> listLogged = new List<string>();
            // SW3's bad priority is not logged, so items of a refused type are skipped before
            // their fields are checked.
            Processor processor = Read(S_ITEMS, listLogged, sType => sType != Processor.S_XML_SW_UPDATE);

            Assert.Empty(processor.SwUpdatesList);
            Assert.Equal(2, processor.AlertsList.Count);
            Assert.DoesNotContain(listLogged, s => s.Contains("Bad Priority value [11]"));
        }

        [Theory]
        [InlineData("<tsu:package_hash>AAECAw==</tsu:package_hash>", "m_abPackageHash has invalid length: 4")]
        [InlineData("<tsu:package_size>0</tsu:package_size>", "Bad Package Size value [0]")]
        [InlineData("<tsu:reboot_req>maybe</tsu:reboot_req>", "Bad Reboot Required value [maybe]")]
        [InlineData("<tsu:upgrade_cat>game</tsu:upgrade_cat>", "Bad Category value [game]")]
        public void RefusesSwUpdateWithBadField(string sOverride, string sError)
        {
            List<string> listLogged = new List<string>();
            Processor processor = Read(SwUpdateItem("SW1", "3", "2026/11/01", sOverride), listLogged);

            Assert.Empty(processor.SwUpdatesList);
            Assert.Contains(listLogged, s => s.Contains(sError));
        }

        [Fact]
        public void SwUpdateIsCriticalFromPriorityEightUntilIgnored()
        {
            // Order follows posted date, not priority: SW2 (priority 7, 2026/11/02) comes first,
            // so index 1 is SW1 with priority 8, the lowest counted as critical.
            Processor processor = Read(SwUpdateItem("SW1", "8", "2026/11/01") + SwUpdateItem("SW2", "7", "2026/11/02"), new List<string>());
            SwUpdate swCritical = processor.SwUpdatesList[1];

            Assert.True(swCritical.Critical);
            Assert.False(processor.SwUpdatesList[0].Critical);
            // Traced here: a critical item reports UninstalledCritical false until DependenciesMet
            // is set, then true, then false again once Ignore is set.
            Assert.False(swCritical.UninstalledCritical);
            swCritical.DependenciesMet = true;
            Assert.True(swCritical.UninstalledCritical);
            swCritical.Ignore = true;
            Assert.False(swCritical.UninstalledCritical);
        }

        [Theory]
        [InlineData("pnp_device", true)]
        [InlineData("file_date", false)]
        public void MachDependsNeedsPathUnlessTargetIsOfTheMachine(string sTarget, bool bValid)
        {
            List<string> listLogged = new List<string>();
            // With no depends_path, pnp_device is kept while file_date is refused with the exact
            // message below.
            Processor processor = Read(MachDependsItem("MD1", sTarget, "==", ""), listLogged);

            Assert.Equal(bValid, processor.MachDependsList.Count == 1);
            Assert.Equal(!bValid, listLogged.Contains("Bad Machine Dependency data item [m_sDependsPath undefined or empty!]"));
        }

        [Theory]
        [InlineData("<tsu:name>A</tsu:name><tsu:priority>11</tsu:priority>", "Bad Priority value [11]")]
        [InlineData("<tsu:name>A</tsu:name><tsu:posted_date>2026-10-01</tsu:posted_date>", "Bad Posted value [2026-10-01]")]
        [InlineData("<tsu:name>A</tsu:name><tsu:data_id></tsu:data_id>", "m_sDataId undefined or empty!")]
        public void RefusesAlertWithBadField(string sFields, string sError)
        {
            List<string> listLogged = new List<string>();
            // Each case repeats a field after the defaults: priority 11, a dashed date, or an
            // empty id; name A keeps the missing-name error away.
            Processor processor = Read(AlertItem("AL1", "2026/10/01", sFields), listLogged);

            Assert.Empty(processor.AlertsList);
            Assert.Contains(listLogged, s => s.Contains(sError));
        }

        [Fact]
        public void GetProperPathTakesPath64OnlyOn64BitWindows()
        {
            // The two paths differ so the result shows which one GetProperPath chose.
            MachDepends mdDepends = new MachDepends();
            mdDepends.Path = "C:\\Program Files (x86)\\tsu.dll";
            mdDepends.Path64 = "C:\\Program Files\\tsu.dll";

            Assert.Equal(mdDepends.Path, mdDepends.GetProperPath());    // the tests run under Mono on Linux
        }
    }
}
