using System.Collections.Generic;
using System.Text;
using Windows.Storage;

namespace EasyHttpServer.Server
{
    /// <summary>
    /// Contains some internal byte sequences used when parsing requests.
    /// </summary>
    public class HttpServerUtility
    {
        internal static byte[] ContentTypeBytes;
        internal static byte[] DoubleNewLineBytes;
        internal static byte[] MultipartEndBytes;
        internal static byte[] LongDashBoundaryBytes;
        internal static byte[] ShortDashBoundaryBytes;

        /// <summary>
        /// These arrays are shared by all requests, so parsing code must read them and never write
        /// to them.
        /// </summary>
        static HttpServerUtility()
        {
            ContentTypeBytes = Encoding.UTF8.GetBytes("Content-Type");
            // CR LF CR LF, the blank line that ends a header block and starts the part's body.
            DoubleNewLineBytes = Encoding.ASCII.GetBytes("\r\n\r\n");
            // Three CR LF pairs followed by three dashes, for finding where a multipart section
            // ends.
            MultipartEndBytes = Encoding.ASCII.GetBytes("\r\n\r\n\r\n---");
            // Ten dashes; this array and the twenty-dash one are prefixes for matching boundary
            // lines.
            ShortDashBoundaryBytes = Encoding.ASCII.GetBytes("----------");
            LongDashBoundaryBytes = Encoding.ASCII.GetBytes("--------------------");
        }
    }

    /// <summary>
    /// Contain informations about an POST request.
    /// </summary>
    public class PostParameter
    {
        /// <summary>
        /// A plain form field fills value; an upload is stored as a StorageFile in contentFile
        /// instead.
        /// </summary>
        private string mName;
        private string mValue;
        private StorageFile mContentFile;

        /// <summary>
        /// Name of the object.
        /// </summary>
        public string name
        {
            get { return mName; }
            set { mName = value; }
        }

        /// <summary>
        /// Value of the object.
        /// </summary>
        public string value
        {
            get { return mValue; }
            set { mValue = value; }
        }

        /// <summary>
        /// StorageFile where the value is stored if the object is an file
        /// </summary>
        public StorageFile contentFile
        {
            get { return mContentFile; }
            set { mContentFile = value; }
        }
    }

    /// <summary>
    /// Contain informations about an HTTP request.
    /// </summary>
    public class HttpServerRequest
    {
        /// <summary>
        /// path is the virtual path from the URL; filePath is where that maps on the host file
        /// system.
        /// </summary>
        private string mPath;
        private string mFile;
        /// <summary>
        /// Handlers write the reply markup here; it is null until set.
        /// </summary>
        private string mHTML;
        private Dictionary<string, string> mGETParameters;
        private List<PostParameter> mPost;
        /// <summary>
        /// Holds the raw JSON body text; it stays null unless something assigns it.
        /// </summary>
        private string mJsonContent;

        /// <summary>
        /// Both collections start empty rather than null, so handlers can read or add to them
        /// without checks. The setters can still replace them, with null too.
        /// </summary>
        public HttpServerRequest()
        {
            mGETParameters = new Dictionary<string, string>();
            mPost = new List<PostParameter>();
        }

        /// <summary>
        /// Set and get the virtual file path
        /// </summary>
        public string path
        {
            get { return mPath; }
            set { mPath = value; }
        }

        /// <summary>
        /// Set and get the file path on the host system
        /// </summary>
        public string filePath
        {
            get { return mFile; }
            set { mFile = value; }
        }

        /// <summary>
        /// Set and get the HTML response
        /// </summary>
        public string html
        {
            get { return mHTML; }
            set { mHTML = value; }
        }

        /// <summary>
        /// Set and get GET parameter
        /// </summary>
        public Dictionary<string, string> getParameters
        {
            get { return mGETParameters; }
            set { mGETParameters = value; }
        }

        /// <summary>
        /// Set and get POST paramerets.
        /// </summary>
        public List<PostParameter> postParameters
        {
            get { return mPost; }
            set { mPost = value; }
        }

        /// <summary>
        /// Set and get json body request
        /// </summary>
        public string jsonContent
        {
            get { return mJsonContent; }
            set { mJsonContent = value; }
        }
    }
}
