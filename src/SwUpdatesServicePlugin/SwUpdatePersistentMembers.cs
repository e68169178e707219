/*
 * Holds five boolean flags, each exposed as a read-write property over its own private field with
 * no checks, so any combination of values can be set.
 */
namespace SwUpdates
{
    public class SwUpdatePersistentMembers
    {
        public bool Downloaded
        {
            get { return m_bDownloaded; }
            set { m_bDownloaded = value; }
        }

        public bool Ignore
        {
            get { return m_bIgnore; }
            set { m_bIgnore = value; }
        }

        public bool Installed
        {
            get { return m_bInstalled; }
            set { m_bInstalled = value; }
        }

        public bool Presented
        {
            get { return m_bPresented; }
            set { m_bPresented = value; }
        }

        public bool Viewed
        {
            get { return m_bViewed; }
            set { m_bViewed = value; }
        }

        /// <summary>
        /// Every flag starts false on a new instance because the class declares no constructor or
        /// field initializers.
        /// </summary>
        private bool m_bDownloaded;
        private bool m_bIgnore;
        private bool m_bInstalled;
        private bool m_bPresented;
        private bool m_bViewed;
    }
}
