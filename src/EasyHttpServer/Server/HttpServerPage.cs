namespace EasyHttpServer.Server
{
    /// <summary>
    /// Represent a HttpServerRequestPage class object.
    /// </summary>
    public class HttpServerPage
    {
        private string mPagePath;
        private PageInterface mPageClass;

        /// <summary>
        /// Create a new HttpServerPage object.
        /// </summary>
        /// <param name="pagePath">The last unique file name that must be called after the http://domain.com/</param>
        /// <param name="pageClass">The pageClass interface where the click class are implemented</param>
        public HttpServerPage(string pagePath, PageInterface pageClass)
        {
            // The values are stored as given, with no null check or path normalisation.
            this.pagePath = pagePath;
            this.pageClass = pageClass;
        }

        public string pagePath
        {
            get { return mPagePath; }
            set { mPagePath = value; }
        }

        public PageInterface pageClass
        {
            get { return mPageClass; }
            set { mPageClass = value; }
        }
    }
}
