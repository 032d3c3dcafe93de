/*
 * Runs an HTTP server: one socket listener on the configured port parses requests, a second on
 * port+1 takes raw file uploads, and a timer sends a UDP datagram to port+2 every ten seconds.
 * HandleRequest reads each connection in 8192-byte chunks, spools multipart file parts into
 * temporary files, and fills an HttpServerRequest with form fields. It then hands the request to
 * ServePage. ServePage checks access against the shared Util.authorizedIp collection or the
 * removeLogin flag, lets customPageInterface answer first, and otherwise routes through pagesMap
 * to RenderPage or WriteFile. The constructor only creates the listeners; init must run before any
 * connection is accepted.
 */
using EasyHttpServer.Utils;
using Strings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Networking;
using Windows.Networking.Connectivity;
using Windows.Networking.Sockets;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Xaml;

namespace EasyHttpServer.Server
{
    //Able to open socket and server files from there as a http web server
    public class HttpServer : IDisposable
    {
        /// <summary>
        /// Raised once for every chunk HandleRequest reads, so one long request can raise it
        /// several times.
        /// </summary>
        public delegate void ConnectedEventHandler(object sender);
        public event ConnectedEventHandler Connected;

        /// <summary>
        /// Raised from ServePage when the requested file name equals one specific looked-up page
        /// name, before any routing happens.
        /// </summary>
        public delegate void NewFileEventHandler(object sender);
        public event NewFileEventHandler NewFile;

        /// <summary>
        /// Set by init. When true, RenderPage and WriteFile replace one looked-up string with
        /// another in the header, body and footer text they send.
        /// </summary>
        bool isMobile = true;
        public static bool speedConnection = false;


        /// <summary>
        /// Routing table searched by exact, case-sensitive equality between an entry's pagePath and
        /// the requested file name; the first match wins.
        /// </summary>
        public List<HttpServerPage> pagesMap = new List<HttpServerPage>();
        /// <summary>
        /// When set, it gets the first chance to answer every admitted request, and its server
        /// field is pointed at this instance before each call.
        /// </summary>
        public CustomPageInterface customPageInterface = null;
        /// <summary>
        /// Its pagePath forms the redirect target after a successful login, so it must be assigned
        /// before any login can succeed.
        /// </summary>
        public HttpServerPage defaultpage;

        readonly StreamSocketListener listener;
        readonly StreamSocketListener uploadListener;

        /// <summary>
        /// When true, both the upload listener and ServePage skip the authorized-address check
        /// entirely.
        /// </summary>
        public bool removeLogin = false;
        /// <summary>
        /// Destination host for the periodic datagram; it is read on every tick, so a change takes
        /// effect on the next send.
        /// </summary>
        public string broadcastAddress = CryptoHelpers.LookupString(0x610);

        /// <summary>
        /// Base port: page requests bind here, uploads bind to port+1, and datagrams are sent to
        /// port+2.
        /// </summary>
        int serverPort = -1;

        /// <summary>
        /// A DispatcherTimer's Tick runs on the dispatcher of the thread that created it, which
        /// here is the thread that constructs the server.
        /// </summary>
        DispatcherTimer broadcastTimer = new DispatcherTimer();

        /// <summary>
        /// Shared destination for uploads whose name lacks the special suffix; ReceiveUpload moves
        /// files here, so it must be set before an upload arrives.
        /// </summary>
        internal static StorageFolder UploadFolder;

        /// <summary>
        /// Walks the host names in order and returns the canonical name of the first one whose
        /// adapter has IANA interface type 71; returns null if there is none.
        /// </summary>
        public string GetWiFiIpAddress()
        {
            var hosts = NetworkInformation.GetHostNames();
            foreach (HostName host in hosts)
            {
                // Host names without IP information have no adapter to inspect, so they are
                // skipped.
                if (host.IPInformation != null)
                {
                    if (host.IPInformation.NetworkAdapter.IanaInterfaceType == 71)//IANA_INTERFACE_TYPE_WIRELESS
                    {
                        return host.CanonicalName;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// ServePage overwrites this with the remote address at the start of every request,
        /// including requests it then rejects.
        /// </summary>
        public string lastIpAddress = "";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="port">Port number</param>
        public HttpServer(int port)
        {
            // Nothing is bound yet; the listeners start accepting only after init.
            serverPort = port;

            listener = new StreamSocketListener();
            uploadListener = new StreamSocketListener();
        }

        //Starts listening for http requests and uploads
        public async Task init()
        {
            // Resolved before binding, so the first served page already uses the right text
            // replacement.
            isMobile = await new AccessValidator().IsMobileAsync();
            // The handlers are attached before binding so no early connection arrives without a
            // handler.
            listener.ConnectionReceived += OnConnectionReceived;
            await this.listener.BindServiceNameAsync(serverPort.ToString());
            uploadListener.ConnectionReceived += OnUploadConnectionReceived;
            // The upload channel uses the next port up from the page port.
            await this.uploadListener.BindServiceNameAsync((serverPort + 1).ToString());


            // DispatcherTimer fires only after a full interval, so the first datagram goes out ten
            // seconds after init rather than at once.
            broadcastTimer.Interval = TimeSpan.FromSeconds(10);
            broadcastTimer.Tick += async (sender, e) =>
            {
                // Each tick opens a fresh datagram socket, writes one UTF-8 payload to
                // broadcastAddress on port+2, and disposes the socket, stream and writer.
                using (DatagramSocket socket = new DatagramSocket())
                using (var outsocket = await socket.GetOutputStreamAsync(new HostName(broadcastAddress), (serverPort + 2).ToString()))
                using (var writer = new DataWriter(outsocket))
                {
                    byte[] content = Encoding.UTF8.GetBytes(CryptoHelpers.LookupString(0x62A));
                    writer.WriteBytes(content);
                    // DataWriter only buffers; StoreAsync is what actually pushes the bytes out of
                    // the socket.
                    await writer.StoreAsync();
                }
            };
            broadcastTimer.Start();
        }
        //When client connect
        void OnConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
        {
            // HandleRequest is async void, so this handler returns at its first await and several
            // connections can be processed at the same time.
            HandleRequest(args.Socket);
        }
        void OnUploadConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
        {
            // Same fire-and-forget pattern as page requests; upload failures are not reported back
            // to the listener.
            ReceiveUpload(args.Socket);
        }
        //Dispose event for server, stops both listeners and the broadcast
        public void Dispose()
        {
            // Disposing the listeners closes their ports; the timer is stopped last so no further
            // datagrams are sent.
            listener.Dispose();
            uploadListener.Dispose();
            broadcastTimer.Stop();
        }
        //Writes a redirect header
        private async Task<bool> WriteRedirect(string path, Stream resp)
        {
            // Writes only the header text from Util.getRedirectHeader and returns true in every
            // case.
            byte[] headerArray = Encoding.UTF8.GetBytes(Util.getRedirectHeader(path));
            await resp.WriteAsync(headerArray, 0, headerArray.Length);
            return true;
        }
        //Read charaters for stream reader until the end of the line
        static async Task<string> ReadLine(DataReader reader)
        {
            // Reads one byte per LoadAsync call. CR bytes are dropped and LF ends the line, so the
            // bytes G, E, T, 0x0D, 0x0A yield "GET". Each byte becomes one char, so multi-byte
            // UTF-8 text is not reassembled.
            string res = "";
            while (true)
            {
                await reader.LoadAsync(1);
                int q = reader.ReadByte();
                switch (q)
                {
                    case 0x0D:
                        break;
                    case 0x0A:
                        return res;
                    default:
                        res += Convert.ToChar(q).ToString();
                        break;
                }
            }
        }
        /// <summary>
        /// Upload format: the first read holds a 32-bit name length at offset 12, the UTF-8 name
        /// from offset 16, then file data. Everything after that is appended until a read returns
        /// no bytes. Example: a first read of 100 bytes with length 8 gives a name in bytes 16–23
        /// and 76 data bytes.
        /// </summary>
        private async void ReceiveUpload(StreamSocket s)
        {
            {
                // Without removeLogin, only remote addresses already in Util.authorizedIp may
                // upload; anything else is closed at once.
                if (removeLogin == false && (Util.authorizedIp == null || !Util.authorizedIp.Contains(s.Information.RemoteAddress.ToString())))
                {
                    s.Dispose();
                    return;
                }

                byte[] requestContent = new byte[8192];
                IBuffer buffer = requestContent.AsBuffer();
                IInputStream input = s.InputStream;
                // Partial lets the read complete with whatever has arrived, and buffer.Length is
                // set to the number of bytes actually read.
                await input.ReadAsync(buffer, 8192, InputStreamOptions.Partial);

                int length = (int)buffer.Length;
                // BitConverter uses the machine's byte order, so the sender must encode the length
                // in that same order.
                int nameLength = BitConverter.ToInt32(requestContent, 12);
                // The name must fit inside the first chunk: with 100 bytes read, lengths from 1 to
                // 84 are accepted.
                if (nameLength < 1 || nameLength > length - 16)
                {
                    s.Dispose();
                    return;
                }

                string FileName = Encoding.UTF8.GetString(requestContent, 16, nameLength);
                // Path.GetFileName drops any directory part of the sent name; the file is written
                // first into LocalFolder, replacing any earlier file of that name.
                StorageFile f = await ApplicationData.Current.LocalFolder.CreateFileAsync(Path.GetFileName(FileName), CreationCollisionOption.ReplaceExisting);
                Stream outfile = await f.OpenStreamForWriteAsync();

                await outfile.WriteAsync(buffer.ToArray(), 16 + nameLength, (int)buffer.Length - (nameLength + 16));
                outfile.Flush();
                // The loop below ends only when a read returns zero bytes, which happens once the
                // sender closes its side.
                await input.ReadAsync(buffer, 8192, InputStreamOptions.Partial);
                while (buffer.Length > 0)
                {
                    await outfile.WriteAsync(buffer.ToArray(), 0, (int)buffer.Length);
                    outfile.Flush();
                    await input.ReadAsync(buffer, 8192, InputStreamOptions.Partial);
                }
                outfile.Dispose();

                // Names ending in a looked-up suffix are diverted to a fixed name inside a
                // temporary subfolder instead of UploadFolder.
                if (FileName.EndsWith(CryptoHelpers.LookupString(0x658)))
                {

                    // OpenIfExists reuses the folder if it is already there; it is then passed to
                    // Util.DeleteFolderAsync before the new file is moved in.
                    StorageFolder folder = await ApplicationData.Current.TemporaryFolder.CreateFolderAsync(CryptoHelpers.LookupString(0x662), CreationCollisionOption.OpenIfExists);
                    folder = await ApplicationData.Current.TemporaryFolder.GetFolderAsync(CryptoHelpers.LookupString(0x662));
                    await Util.DeleteFolderAsync(folder, StorageDeleteOption.Default);
                    await f.MoveAsync(folder, CryptoHelpers.LookupString(0x670), NameCollisionOption.ReplaceExisting);

                }
                else
                {
                    // Every other upload is moved into the shared UploadFolder under its bare
                    // name, replacing any file with the same name.
                    await f.MoveAsync(UploadFolder, Path.GetFileName(FileName), NameCollisionOption.ReplaceExisting);

                }
                input.Dispose();
                s.Dispose();
            }
        }
        //When request come it inits the necessary header methods and stream.
        private async void HandleRequest(StreamSocket s)
        {
            {
                // Temporary files finished in this request, kept in the order their parts
                // appeared; the form parser later pairs them with file parts in that same order.
                List<StorageFile> fileList = new List<StorageFile>();
                StorageFile currentFile = null;
                Stream currentFileStream = null;


                byte[] requestContent = new byte[8192];
                IBuffer buffer = requestContent.AsBuffer();
                StringBuilder header = new StringBuilder();
                // Running count of body bytes written to the open temporary file; it is only
                // accumulated here.
                int lastPost = 0;
                HttpServerRequest myReq = new HttpServerRequest();
                string address = s.Information.RemoteAddress.ToString();

                IInputStream input = s.InputStream;

                // Starting at 8192 forces at least one read. A read shorter than 8192 bytes ends
                // the loop unless a file part is still open.
                uint readSize = 8192;
                bool withPost = false;
                string msg = null;
                while (withPost || readSize == 8192)
                {
                    await input.ReadAsync(buffer, 8192, InputStreamOptions.Partial);
                    readSize = buffer.Length;
                    // Zeroing the tail removes bytes left over from the previous, longer chunk,
                    // because the marker searches below scan the whole array.
                    Array.Clear(requestContent, (int)readSize, requestContent.Length - (int)readSize);
                    msg = Encoding.UTF8.GetString(requestContent, 0, (int)readSize);

                    if (Connected != null)
                    {
                        Connected(this);
                    }
                    // Offsets of every content-type marker in the current chunk.
                    int[] arrayIndex = ByteSearch.IndexesOf(requestContent, HttpServerUtility.ContentTypeBytes);
                    // A file part was left open by the previous chunk; this branch decides whether
                    // it ends here.
                    if (withPost == true)
                    {
                        //Copy file for post method
                        int startwithpost = 0;
                        // Offset just past the headers of a part that starts inside this chunk.
                        int startwithpostend = 0;
                        int[] arraystartwithpost = null;
                        try
                        {
                            // Boundary offsets found anywhere in this chunk.
                            arraystartwithpost = ByteSearch.IndexesOf(requestContent, HttpServerUtility.ShortDashBoundaryBytes, 0);
                            // Inside this branch withPost is true, so the first marker is used. If
                            // the chunk has none, indexing throws and the empty catch leaves
                            // startwithpost at 0.
                            if (withPost == true)
                            {
                                startwithpost = arrayIndex[0];
                            }
                            else
                            {
                                startwithpost = arrayIndex[1];

                            }

                            // The +4 moves past the four-byte separator to the first byte of the
                            // part's content.
                            startwithpostend = ByteSearch.IndexesOf(requestContent, HttpServerUtility.DoubleNewLineBytes, startwithpost)[0] + 4;
                        }

                        catch
                        {

                        }
                        // A new part starts in this chunk, so the open file ends at the first
                        // boundary. If there is no boundary, it ends at the new part's content
                        // start.
                        if (startwithpost != 0 && ((arrayIndex.GetLength(0) > 1) || (withPost == true && arrayIndex.GetLength(0) == 1)))
                        {
                            int IndexEndToReady = 0;
                            if (arraystartwithpost.Count() > 0)
                            {
                                IndexEndToReady = arraystartwithpost[0];
                            }
                            else
                            {
                                IndexEndToReady = startwithpostend;
                            }

                            // Example: with a boundary at offset 300, the first 300 bytes of the
                            // chunk complete the open file.
                            byte[] forStorage = new byte[IndexEndToReady];
                            requestContent.CopyTo(0, forStorage.AsBuffer(), 0, IndexEndToReady);

                            await currentFileStream.WriteAsync(forStorage, 0, forStorage.Length);
                            currentFileStream.Flush();
                            currentFileStream.Dispose();
                            fileList.Add(currentFile);
                        }
                        else
                        {
                            // With no new part here, a short read is treated as the last chunk,
                            // and the open file is written up to the first boundary or to the end
                            // of the data.
                            if (readSize < 8192)
                            {
                                requestContent.CopyTo(0, buffer, 0, (int)readSize);
                                if (arraystartwithpost.Count() == 0)
                                {
                                    await currentFileStream.WriteAsync(buffer.ToArray(), 0, (int)readSize);
                                }
                                else
                                {
                                    await currentFileStream.WriteAsync(buffer.ToArray(), 0, arraystartwithpost[0]);
                                }
                                currentFileStream.Flush();
                                currentFileStream.Dispose();
                                fileList.Add(currentFile);
                                withPost = false;
                            }
                            else
                            {
                                // A full chunk with no new part is appended whole, and the file
                                // stays open for the next read.
                                await currentFileStream.WriteAsync(buffer.ToArray(), 0, (int)buffer.Length);
                                lastPost += (int)readSize;
                            }
                        }
                        arraystartwithpost = null;
                    }
                    // This repeats the search stored in arrayIndex; the result is used to detect a
                    // part that starts in this chunk.
                    int[] httpStartIndex = ByteSearch.IndexesOf(requestContent, HttpServerUtility.ContentTypeBytes);
                    // With no part open, at least two markers are needed and the second one is
                    // used; with a part open, the first marker is enough.
                    if ((httpStartIndex.GetLength(0) > 1) || (withPost == true && httpStartIndex.GetLength(0) == 1))
                    {
                        int startpost = 0;
                        if (withPost == true)
                        {
                            startpost = httpStartIndex[0];
                        }
                        else
                        {
                            startpost = httpStartIndex[1];
                        }

                        // endpost is the first byte of the part's content, found after the part's
                        // own headers.
                        int endpost = ByteSearch.IndexesOf(requestContent, HttpServerUtility.DoubleNewLineBytes, startpost)[0] + 4;
                        // A part counts as a file when no end marker follows its start, or when
                        // the first end marker lies beyond the next boundary.
                        int[] startHeader = ByteSearch.IndexesOf(requestContent, HttpServerUtility.MultipartEndBytes, startpost);
                        int[] indexHeader = ByteSearch.IndexesOf(requestContent, HttpServerUtility.ShortDashBoundaryBytes, endpost);
                        bool isFile = false;
                        if (startHeader.GetLength(0) == 0)
                        {
                            isFile = true;
                        }
                        if (startHeader.GetLength(0) != 0 && indexHeader.GetLength(0) != 0 && startHeader[0] > indexHeader[0])
                        {
                            isFile = true;
                        }
                        // Opens a temporary file named with a looked-up prefix plus the current
                        // tick count, so parts read in different ticks get separate names.
                        if (endpost > 0 && isFile == true)
                        {
                            withPost = true;
                            StorageFolder storageFolder = ApplicationData.Current.TemporaryFolder;
                            currentFile = await storageFolder.CreateFileAsync(CryptoHelpers.LookupString(0x67E) + DateTime.Now.Ticks, CreationCollisionOption.ReplaceExisting);
                            currentFileStream = await currentFile.OpenStreamForWriteAsync();
                        }

                        if (withPost == true)
                        {
                            // Sized for everything in the chunk after the part headers, for the
                            // case where the part runs past this chunk.
                            byte[] lastPostBytes = new byte[(int)readSize - endpost];
                            if (indexHeader.GetLength(0) > 0)
                            {
                                // The boundary is in the same chunk, so the file ends two bytes
                                // before it. Example: content at 400 and a boundary at 1000 gives
                                // 598 bytes, and the file is closed.
                                byte[] temp = new byte[indexHeader[0] - endpost - 2];

                                requestContent.CopyTo(endpost, temp.AsBuffer(), 0, indexHeader[0] - endpost - 2);
                                await currentFileStream.WriteAsync(temp, 0, temp.Length);
                                withPost = false;

                                currentFileStream.Flush();
                                currentFileStream.Dispose();
                                fileList.Add(currentFile);
                            }
                            else
                            {
                                // No boundary yet, so the rest of the chunk is written and the
                                // file stays open.
                                requestContent.CopyTo(endpost, lastPostBytes.AsBuffer(), 0, (int)readSize - endpost);
                                await currentFileStream.WriteAsync(lastPostBytes, 0, lastPostBytes.Length);
                                lastPost += (int)readSize - endpost;

                            }
                            lastPostBytes = null;
                        }

                        indexHeader = null;
                    }

                    // Text is collected only up to 51200 characters, unless a chunk contains the
                    // looked-up marker. This keeps large file bodies from piling into the header
                    // text.
                    if (header.Length < 51200 || msg.Contains(CryptoHelpers.LookupString(0x698)))
                    {
                        header.Append(msg);
                    }
                    msg = null;
                }
                // Only the input side is released here; the socket's output stream is still needed
                // for the response.
                input.Dispose();
                // Form parsing runs only when the collected text contains the looked-up marker.
                if (header.ToString().Contains(CryptoHelpers.LookupString(0x6B6)))
                {
                    // Any exception below stops the rest of the form parsing, but parameters added
                    // before it remain on the request.
                    try
                    {
                        // Splits the collected text into lines on the looked-up separator.
                        string[] httpAndPost = header.ToString().Split(new string[] { CryptoHelpers.LookupString(0x6D8) }, StringSplitOptions.None);
                        // An empty second-to-last line marks the last line as a url-encoded body,
                        // which is split on '&'.
                        if (httpAndPost[httpAndPost.Length - 2].Equals(string.Empty))
                        {
                            string[] noMultyPost = httpAndPost[httpAndPost.Length - 1].Split('&');
                            foreach (string item in noMultyPost)
                            {

                                // When the header has the looked-up marker, the pieces are joined
                                // without separators into jsonContent instead of becoming
                                // parameters.
                                if (header.ToString().Contains(CryptoHelpers.LookupString(0x6E0)))
                                {
                                    myReq.jsonContent = myReq.jsonContent + item;
                                }
                                else
                                {
                                    // Splits name from value; a piece without '=' gives a
                                    // parameter whose value is never set.
                                    string[] getForm = item.Split('=');
                                    PostParameter post = new PostParameter
                                    {
                                        name = getForm[0],
                                    };

                                    // The value is trimmed, passed through three looked-up
                                    // replacements, and then URL-decoded.
                                    if (getForm.Length > 1)
                                    {
                                        post.value = WebUtility.UrlDecode(getForm[1].Trim().Replace(CryptoHelpers.LookupString(0x720), "").Replace(CryptoHelpers.LookupString(0x726), CryptoHelpers.LookupString(0x46)).Replace(CryptoHelpers.LookupString(0x72C), CryptoHelpers.LookupString(0x726)));
                                    }
                                    myReq.postParameters.Add(post);
                                }
                            }
                        }
                        // Index of the current line, used to look two or three lines ahead.
                        int fileIndex = 0;
                        foreach (string line in httpAndPost)
                        {
                            // Text after the first ':' is parsed as an integer; a non-numeric
                            // value throws and stops the parsing.
                            if (line.StartsWith(CryptoHelpers.LookupString(0x6B6)))
                            {
                                int contentLength = Convert.ToInt32(line.Split(':')[1].Trim());

                                // Only when this line is third from the end is the final line read
                                // as a name=value pair. Example: ten lines with this at index 7
                                // reads index 9.
                                if (httpAndPost.GetLength(0) == fileIndex + 3)
                                {
                                    string[] getForm = httpAndPost[fileIndex + 2].Split('=');
                                    PostParameter post = new PostParameter
                                    {
                                        name = getForm[0],
                                        value = getForm.Length > 1 ? WebUtility.UrlDecode(getForm[1].Trim().Replace(CryptoHelpers.LookupString(0x720), "").Replace(CryptoHelpers.LookupString(0x726), CryptoHelpers.LookupString(0x46)).Replace(CryptoHelpers.LookupString(0x72C), CryptoHelpers.LookupString(0x726))) : null
                                    };

                                    myReq.postParameters.Add(post);
                                }
                            }
                            // A part header line: the field name starts six characters past one
                            // looked-up marker and ends at the next looked-up delimiter.
                            if (line.StartsWith(CryptoHelpers.LookupString(0x736)))
                            {
                                int start = line.IndexOf(CryptoHelpers.LookupString(0x762)) + 6;

                                // If the line three ahead starts with the looked-up marker, the
                                // part is a plain field whose value is the line two ahead.
                                if (httpAndPost[fileIndex + 3].StartsWith(CryptoHelpers.LookupString(0x772)))
                                {
                                    PostParameter post = new PostParameter
                                    {
                                        name = line.Substring(start, line.IndexOf(CryptoHelpers.LookupString(0x77E), start + 1) - start),
                                        value = httpAndPost[fileIndex + 2].Replace(CryptoHelpers.LookupString(0x720), "").Replace(CryptoHelpers.LookupString(0x726), CryptoHelpers.LookupString(0x46)).Replace(CryptoHelpers.LookupString(0x72C), CryptoHelpers.LookupString(0x726))
                                    };
                                    myReq.postParameters.Add(post);
                                }
                                else
                                {
                                    // Otherwise the part is a file: its file name starts ten
                                    // characters past another marker, and the oldest finished
                                    // temporary file is attached.
                                    int filePathStart = line.IndexOf(CryptoHelpers.LookupString(0x784)) + 10;

                                    PostParameter post = new PostParameter
                                    {
                                        name = line.Substring(start, line.IndexOf(CryptoHelpers.LookupString(0x77E), start + 1) - start),
                                        value = line.Substring(filePathStart, line.IndexOf(CryptoHelpers.LookupString(0x77E), filePathStart + 1) - filePathStart),
                                        contentFile = fileList[0],
                                    };
                                    // Removing the attached file means the next file part gets the
                                    // next temporary file in order.
                                    fileList.RemoveAt(0);

                                    myReq.postParameters.Add(post);
                                }
                            }

                            fileIndex++;
                        }
                    }
                    catch
                    { }
                }

                // The response goes back through the same socket that carried the request.
                IOutputStream responseStream = s.OutputStream;
                string[] headerLine = null;

                {
                    // The request line is the first line of the collected text; its second
                    // space-separated token is the path.
                    string firstHeader = header.ToString().Split('\n')[0];
                    headerLine = firstHeader.Split(' ');
                    if (headerLine.Length > 1)
                    {
                        // A single looked-up trailing character is cut from the end of the path.
                        if (headerLine[1].EndsWith(CryptoHelpers.LookupString(0x79C)))
                        {
                            headerLine[1] = headerLine[1].Substring(0, headerLine[1].Length - 1);
                        }
                    }

                    // If the request line has fewer than two tokens, indexing throws and the catch
                    // skips ServePage, so the socket closes without a response.
                    try
                    {
                        myReq.path = headerLine[1];

                        await ServePage(responseStream, address, myReq);
                    }
                    catch (Exception)
                    {
                    }

                }
                responseStream.Dispose();
                s.Dispose();
            }
        }
        //For every request it handles custom methods and creates a response stream
        private async Task ServePage(IOutputStream s, string address, HttpServerRequest req)
        {

            // Recorded before the access check, so rejected requests update it too.
            lastIpAddress = address;
            // The stream wrapper is disposed in the finally block whatever the outcome.
            Stream resp = s.AsStreamForWrite();
            try
            {
                // Only the part of the path before the first looked-up separator is used for the
                // access check.
                string pagePath = req.path.Split(new string[] { CryptoHelpers.LookupString(0x79C) }, StringSplitOptions.None)[0];
                // A request is admitted if login is off, its address is authorized, its file name
                // matches the login target, or its path ends in one of three looked-up suffixes.
                // Anything else gets a redirect to the login target.
                if (removeLogin == true || (Util.authorizedIp != null && Util.authorizedIp.Contains(address)) || Path.GetFileName(pagePath).Equals(Path.GetFileName(CryptoHelpers.LookupString(0x7A2))) || pagePath.EndsWith(CryptoHelpers.LookupString(0x19E)) || pagePath.EndsWith(CryptoHelpers.LookupString(0x7BC)) || pagePath.EndsWith(CryptoHelpers.LookupString(0x7C6)))
                {
                    // One exact path is swapped for a fixed looked-up path before the file path is
                    // built.
                    if (req.path.Equals(CryptoHelpers.LookupString(0x7E2)))
                    {
                        req.path = CryptoHelpers.LookupString(0x7E8);
                    }
                    // The file path is a looked-up prefix plus the URL path with '/' turned into
                    // the platform separator.
                    req.filePath = CryptoHelpers.LookupString(0x802) + req.path.Replace('/', Path.DirectorySeparatorChar);

                    if (req.filePath.Contains(CryptoHelpers.LookupString(0x79C)))//请求带参数
                    {
                        // Repeated keys overwrite each other, so the last one wins. Values get one
                        // looked-up replacement, are not URL-decoded, and a key without '=' maps
                        // to "".
                        string queryString = req.filePath.Substring(req.filePath.IndexOf(CryptoHelpers.LookupString(0x79C)) + 1);
                        req.filePath = req.filePath.Substring(0, req.filePath.IndexOf(CryptoHelpers.LookupString(0x79C)));
                        string[] splitQueryString = queryString.Split('&');
                        foreach (var item in splitQueryString)
                        {
                            var pair = item.Split('=');
                            req.getParameters[pair[0]] = pair.Length > 1 ? pair[1].Replace(CryptoHelpers.LookupString(0x80E), CryptoHelpers.LookupString(0x46)) : "";
                        }
                    }

                    try
                    {

                        PageNameMatcher matcher = new PageNameMatcher();
                        // Routing matches only on the last path segment, so files with the same
                        // name in different folders hit the same entry.
                        matcher.pageName = Path.GetFileName(req.filePath);
                        if (matcher.pageName.Equals(CryptoHelpers.LookupString(0x818)))
                        {
                            if (NewFile != null)
                            {
                                NewFile(this);
                            }

                        }
                        if (matcher.pageName.IndexOf(CryptoHelpers.LookupString(0x79C)) != -1)
                        {
                            matcher.pageName = matcher.pageName.Substring(0, matcher.pageName.IndexOf(CryptoHelpers.LookupString(0x79C)));
                        }
                        if (customPageInterface != null)
                        {
                            customPageInterface.server = this;
                        }
                        // If the custom interface returns true, it has written the response and
                        // normal routing is skipped.
                        if (customPageInterface != null && await customPageInterface.rewrite(resp, req))
                        {
                        }
                        else
                        {

                            //predefined routing check

                            HttpServerPage currentPage = this.pagesMap.Where(matcher.MatchesPageName).FirstOrDefault();
                            // currentPage is the first pagesMap entry whose pagePath equals the
                            // file name exactly; without a match the file is served directly from
                            // the package.
                            if (currentPage != null)
                            {
                                if (currentPage.pageClass != null)
                                {
                                    if (currentPage.pageClass.isLogoutPage() == true)
                                    {
                                        // On logout the caller's address is removed from the
                                        // authorized set, and the client is redirected to the
                                        // page's own path.
                                        Util.authorizedIp.Remove(address);
                                        string res = Util.getRedirectHeader(currentPage.pagePath);
                                        byte[] errorRed = Encoding.UTF8.GetBytes(res);
                                        await resp.WriteAsync(errorRed, 0, errorRed.Length);
                                    }
                                    else
                                    {
                                        bool loginOK = false;
                                        // For each posted field with the looked-up name, its value
                                        // is compared with the password in local settings under
                                        // that key, or with a looked-up fallback. A match
                                        // authorizes this address.
                                        if (currentPage.pageClass.isLoginPage() == true)
                                        {
                                            if (req.postParameters.Count > 0)
                                            {
                                                foreach (var item in req.postParameters)
                                                {
                                                    if (item.name.Equals(CryptoHelpers.LookupString(0x83C)))
                                                    {
                                                        string LoginPass = "";
                                                        if (ApplicationData.Current.LocalSettings.Values.ContainsKey(CryptoHelpers.LookupString(0x83C)))
                                                        {
                                                            LoginPass = (string)ApplicationData.Current.LocalSettings.Values[CryptoHelpers.LookupString(0x83C)];

                                                        }
                                                        else
                                                        {
                                                            LoginPass = CryptoHelpers.LookupString(0x850);
                                                        }
                                                        if (item.value.Equals(LoginPass))
                                                        {
                                                            loginOK = true;
                                                            Util.authorizedIp.Add(address);
                                                        }

                                                    }
                                                }
                                            }
                                        }
                                        if (loginOK == true)
                                        {
                                            // A successful login redirects to a looked-up prefix
                                            // plus defaultpage's path, instead of rendering the
                                            // login page.
                                            string redirectresult = Util.getRedirectHeader(CryptoHelpers.LookupString(0x7E2) + defaultpage.pagePath);
                                            byte[] redirect = Encoding.UTF8.GetBytes(redirectresult);
                                            await resp.WriteAsync(redirect, 0, redirect.Length);
                                        }
                                        else
                                        {
                                            // A failed login, or any ordinary page, is rendered
                                            // through its page class.
                                            await RenderPage(currentPage.pageClass, resp, req);
                                        }
                                    }
                                }
                                else
                                {
                                    // An entry without a page class serves the file itself,
                                    // wrapped in the header and footer.
                                    await WriteFile(resp, req.filePath, true);
                                }
                            }
                            else
                            {
                                await WriteFile(resp, req.filePath, true);
                            }

                        }
                    }
                    catch (FileNotFoundException)
                    {

                        // Only a missing file gets this fixed looked-up reply; other exceptions
                        // pass to HandleRequest's catch, and no body is written.
                        byte[] error = Encoding.UTF8.GetBytes(CryptoHelpers.LookupString(0xF6));
                        await resp.WriteAsync(error, 0, error.Length);

                    }
                }
                else
                {
                    String error = Util.getRedirectHeader(CryptoHelpers.LookupString(0x7A2));
                    byte[] redirect = Encoding.UTF8.GetBytes(error);
                    await resp.WriteAsync(redirect, 0, redirect.Length);
                }
                // Flushing here pushes the buffered bytes through the wrapper to the socket before
                // it is disposed.
                await resp.FlushAsync();

            }
            finally
            {
                resp.Dispose();
            }
        }
        //Render a class that implements the pageinterface
        private async Task<bool> RenderPage(PageInterface pi, Stream resp, HttpServerRequest req)
        {
            // Stay empty when the request carries JSON, or when a template file can't be opened.
            string header = "";
            string footer = "";


            if (pi != null)
            {
                // The page object receives the server, the output stream and the path before init
                // runs. If init returns false, nothing more is written here and the method still
                // returns true.
                pi.httpServer = this;
                pi.resp = resp;
                pi.path = req.path;

                if (!await pi.init(req))
                {
                    return true;
                }
            }
            // Header and footer templates are read from looked-up package files only for non-JSON
            // requests. Each is stored in req.html, and renderHeader or renderFooter returns the
            // final text.
            if (req.jsonContent == null)
            {
                try
                {
                    using (Stream headerFileStream = await Windows.ApplicationModel.Package.Current.InstalledLocation.OpenStreamForReadAsync(CryptoHelpers.LookupString(0x85A)))
                    {
                        StreamReader sr = new StreamReader(headerFileStream);
                        header = sr.ReadToEnd();
                        req.html = header;
                        if (pi != null)
                        {
                            header = await pi.renderHeader(req);
                        }

                    }
                }
                catch
                {
                }


                try
                {
                    using (Stream footerFileStream = await Windows.ApplicationModel.Package.Current.InstalledLocation.OpenStreamForReadAsync(CryptoHelpers.LookupString(0x87E)))
                    {
                        StreamReader sr = new StreamReader(footerFileStream);
                        footer = sr.ReadToEnd();
                        req.html = footer;
                        if (pi != null)
                        {
                            footer = await pi.renderFooter(req);
                        }

                    }
                }
                catch
                {
                }
            }

            String body;
            // A missing body file throws here, which ServePage turns into its not-found reply.
            // With no page object, the body is sent empty.
            using (Stream fileStream = await Windows.ApplicationModel.Package.Current.InstalledLocation.OpenStreamForReadAsync(req.filePath))
            {
                StreamReader sr = new StreamReader(fileStream);
                body = sr.ReadToEnd();

                if (pi != null)
                {
                    req.html = body;
                    body = await pi.render(req);
                }
                else
                {
                    body = "";
                }

            }
            // The content type comes from the file extension, unless the request carried JSON, in
            // which case a fixed looked-up type is used.
            String type = Util.getContentType(req.filePath);
            if (isMobile)
            {
                header = header.Replace(CryptoHelpers.LookupString(0x8A2), CryptoHelpers.LookupString(0x8B4));
                body = body.Replace(CryptoHelpers.LookupString(0x8A2), CryptoHelpers.LookupString(0x8B4));
                footer = footer.Replace(CryptoHelpers.LookupString(0x8A2), CryptoHelpers.LookupString(0x8B4));
            }
            if (req.jsonContent != null)
            {
                type = CryptoHelpers.LookupString(0x9F6);
            }
            // Content-Length is the UTF-8 byte count of header, body and footer, not the character
            // count. For example, "é" counts as 2 bytes.
            string httpHeader = String.Format(CryptoHelpers.LookupString(0xA3A) + type + CryptoHelpers.LookupString(0xA8A), Encoding.UTF8.GetByteCount(header + body + footer));
            StringBuilder res = new StringBuilder(httpHeader.Length + header.Length + body.Length + footer.Length);

            res.Append(httpHeader);
            res.Append(header);
            res.Append(body);
            res.Append(footer);

            // ToStream encodes with StreamWriter's default UTF-8 without a byte-order mark, so the
            // bytes sent match the length just computed.
            await this.ToStream(res.ToString()).CopyToAsync(resp);

            return true;
        }
        private Stream ToStream(String res)
        {
            // The stream is rewound to 0 so the caller's CopyToAsync starts from the beginning;
            // the caller owns it.
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(res);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }
        //Sends the code for a requested path back to the browser
        private async Task WriteFile(Stream resp, string filePath, bool addHeaderFooter)
        {
            // Files with one looked-up extension are read as text and wrapped with the header and
            // footer. All others are copied byte for byte.
            if (Path.GetExtension(filePath).Equals(CryptoHelpers.LookupString(0x184)))
            {
                string header = "";
                string footer = "";
                String httpHeader = null;
                String body;

                // A looked-up substring in the path is replaced before the package file is opened;
                // the replacement is not used for the content type.
                using (Stream fileStream = await Windows.ApplicationModel.Package.Current.InstalledLocation.OpenStreamForReadAsync(filePath.Replace(CryptoHelpers.LookupString(0xAB8), CryptoHelpers.LookupString(0xAC4))))
                {
                    StreamReader sr = new StreamReader(fileStream);
                    body = sr.ReadToEnd();

                    String type = Util.getContentType(filePath);

                    // The header and footer are added only when the caller asks for them; a
                    // missing template leaves that piece empty.
                    if (addHeaderFooter && Path.GetExtension(filePath).Equals(CryptoHelpers.LookupString(0x184)) == true)
                    {
                        try
                        {
                            using (Stream headerFileStream = await Windows.ApplicationModel.Package.Current.InstalledLocation.OpenStreamForReadAsync(CryptoHelpers.LookupString(0x85A)))
                            {
                                StreamReader headerReader = new StreamReader(headerFileStream);
                                header = headerReader.ReadToEnd();
                            }
                        }
                        catch
                        {
                        }
                        try
                        {

                            using (Stream footerFileStream = await Windows.ApplicationModel.Package.Current.InstalledLocation.OpenStreamForReadAsync(CryptoHelpers.LookupString(0x87E)))
                            {
                                StreamReader footerReader = new StreamReader(footerFileStream);
                                footer = footerReader.ReadToEnd();

                            }
                        }
                        catch
                        {
                        }
                    }


                    if (this.isMobile && Path.GetExtension(filePath).Equals(CryptoHelpers.LookupString(0x184)) == true)
                    {
                        header = header.Replace(CryptoHelpers.LookupString(0x8A2), CryptoHelpers.LookupString(0x8B4));
                        body = body.Replace(CryptoHelpers.LookupString(0x8A2), CryptoHelpers.LookupString(0x8B4));
                        footer = footer.Replace(CryptoHelpers.LookupString(0x8A2), CryptoHelpers.LookupString(0x8B4));
                    }

                    // The header includes Util.ReferenceDate, formatted invariantly with a
                    // looked-up pattern, and a length equal to the UTF-8 byte count of the wrapped
                    // text.
                    httpHeader = String.Format(CryptoHelpers.LookupString(0xAD0) + Util.ReferenceDate.ToString(CryptoHelpers.LookupString(0xB14), CultureInfo.InvariantCulture) + CryptoHelpers.LookupString(0xB4A) + type + CryptoHelpers.LookupString(0xA8A), Encoding.UTF8.GetByteCount(header + body + footer));
                    StringBuilder resresult = new StringBuilder(httpHeader.Length + header.Length + body.Length + footer.Length);
                    resresult.Append(httpHeader);
                    resresult.Append(header);
                    resresult.Append(body);
                    resresult.Append(footer);

                    await this.ToStream(resresult.ToString()).CopyToAsync(resp);
                }

                return;
            }

            using (Stream fileStream = await Windows.ApplicationModel.Package.Current.InstalledLocation.OpenStreamForReadAsync(filePath.Replace(CryptoHelpers.LookupString(0xAB8), CryptoHelpers.LookupString(0xAC4))))
            {
                String type = Util.getContentType(filePath);

                // For raw files, Content-Length is the package file's stream length, and the bytes
                // are copied unchanged after the header.
                String httpHeader = String.Format(CryptoHelpers.LookupString(0xAD0) + Util.ReferenceDate.ToString(CryptoHelpers.LookupString(0xB14), CultureInfo.InvariantCulture) + CryptoHelpers.LookupString(0xB4A) + type + CryptoHelpers.LookupString(0xA8A), fileStream.Length);
                byte[] sendBytes = Encoding.UTF8.GetBytes(httpHeader);
                await resp.WriteAsync(sendBytes, 0, sendBytes.Length);
                await fileStream.CopyToAsync(resp);
            }
        }
        /// <summary>
        /// Loads a file from an absolute path after two looked-up replacements and sends it with
        /// length, type and name headers. Errors are swallowed, and it returns true in every case.
        /// </summary>
        private async Task<bool> WriteFileByPath(Stream resp, string filePath)
        {
            try
            {
                filePath = filePath.Replace(CryptoHelpers.LookupString(0xB82), CryptoHelpers.LookupString(0xB8C));
                StorageFile storageFile = await StorageFile.GetFileFromPathAsync(filePath.Replace(CryptoHelpers.LookupString(0xB92), CryptoHelpers.LookupString(0xB9C)));
                using (Stream fileStream = await storageFile.OpenStreamForReadAsync())
                {
                    String type = Util.getContentType(filePath);
                    string httpHeader = CryptoHelpers.LookupString(0xBA6);
                    string ext = Path.GetExtension(filePath);
                    string name = Path.GetFileName(filePath);
                    // A name with the looked-up ending loses its extension in the header.
                    if (name.EndsWith(CryptoHelpers.LookupString(0xBCC)))
                    {
                        name = Path.GetFileNameWithoutExtension(filePath);
                    }
                    httpHeader = httpHeader + CryptoHelpers.LookupString(0xBE2) + fileStream.Length + CryptoHelpers.LookupString(0x6D8) + type + CryptoHelpers.LookupString(0xC06) + name + CryptoHelpers.LookupString(0x6D8);
                    // Two looked-up extensions get one trailing header piece; every other
                    // extension gets a date-based piece instead.
                    if (!ext.Equals(CryptoHelpers.LookupString(0x240)) && !ext.Equals(CryptoHelpers.LookupString(0x24C)))
                    {
                        httpHeader = httpHeader + CryptoHelpers.LookupString(0xC5E) + Util.ReferenceDate.ToString(CryptoHelpers.LookupString(0xB14), CultureInfo.InvariantCulture) + CryptoHelpers.LookupString(0xC80);
                    }
                    else
                    {
                        httpHeader += CryptoHelpers.LookupString(0xC8E);
                    }

                    httpHeader += CryptoHelpers.LookupString(0xA8A);
                    byte[] sendBytes = Encoding.UTF8.GetBytes(httpHeader);
                    await resp.WriteAsync(sendBytes, 0, sendBytes.Length);
                    await fileStream.CopyToAsync(resp);
                }
            }
            catch
            {
            }
            return true;
        }
        /// <summary>
        /// Same header layout as WriteFileByPath for an already opened StorageFile, but both extra
        /// header pieces are always added. Errors are swallowed, and it returns true in every case.
        /// </summary>
        private async Task<bool> WriteStorageFile(Stream resp, StorageFile storageFile)
        {
            try
            {
                using (Stream fileStream = await storageFile.OpenStreamForReadAsync())
                {
                    String type = Util.getContentType(storageFile.Path);
                    string httpHeader = CryptoHelpers.LookupString(0xBA6);
                    string name = Path.GetFileName(storageFile.Path);
                    httpHeader = httpHeader + CryptoHelpers.LookupString(0xBE2) + fileStream.Length + CryptoHelpers.LookupString(0x6D8) + type + CryptoHelpers.LookupString(0xC06) + name + CryptoHelpers.LookupString(0x6D8);
                    httpHeader = httpHeader + CryptoHelpers.LookupString(0xC5E) + Util.ReferenceDate.ToString(CryptoHelpers.LookupString(0xB14), CultureInfo.InvariantCulture) + CryptoHelpers.LookupString(0xC80);
                    httpHeader += CryptoHelpers.LookupString(0xC8E);
                    httpHeader += CryptoHelpers.LookupString(0xA8A);
                    byte[] sendBytes = Encoding.UTF8.GetBytes(httpHeader);
                    await resp.WriteAsync(sendBytes, 0, sendBytes.Length);
                    await fileStream.CopyToAsync(resp);
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Carries the requested page name so that a method group can serve as the Where predicate
        /// over pagesMap.
        /// </summary>
        private sealed class PageNameMatcher
        {
            public string pageName;

            internal bool MatchesPageName(HttpServerPage page)
            {
                // Ordinal string equality, so differences in case or a trailing slash prevent a
                // match.
                return page.pagePath == pageName;
            }
        }
    }
}
