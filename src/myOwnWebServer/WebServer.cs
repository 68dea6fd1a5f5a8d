/*
 * Serves files from a web root over TCP, one connection at a time. Start accepts clients in an
 * endless loop and hands each one to MsgHandler. MsgHandler reads one buffer of request text, asks
 * ParseMsg for a status line and headers, and appends the raw file bytes only when that header
 * text contains 200 OK. ParseMsg stores the resolved path in filePath and MsgHandler reads it
 * afterwards, so the two calls share that state and must run in that order. The Content-Type
 * header depends on which extension group matches the requested path.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Collections.Generic;

namespace myOwnWebServer
{
    class WebServer
    {
        private IPEndPoint localEndPoint;
        private TcpListener listener;
        private TcpClient client;
        private string filePath { get; set; }
        private string webRoot { get; set; }
        private IPAddress webIP { get; set; }
        private int webPort { get; set; }
        /// <summary>
        /// The constructor adds these groups to extensions in this order. ParseMsg picks the
        /// content type by a group's index, so reordering them changes the headers sent.
        /// </summary>
        private string[] htmlEx = { "html", "htm", "php", "aspx", "asp", "jsp" };
        private string[] txtEx = { "txt" };
        private string[] jpegEx = { "jpg", "jpeg", "jpe", "jif", "jfif" };
        private string[] gifEx = { "gif" };
        private List<string[]> extensions = new List<string[]>();
        public WebServer(string webRoot, string webIP, int webPort)
        {
            this.webRoot = webRoot;
            this.webIP = IPAddress.Parse(webIP);
            this.webPort = webPort;
            this.extensions.Add(htmlEx);
            this.extensions.Add(txtEx);
            this.extensions.Add(jpegEx);
            this.extensions.Add(gifEx);
        }
        public void Start()
        {
            localEndPoint = new IPEndPoint(webIP, webPort);
            listener = new TcpListener(webIP, webPort);
            try
            {
                listener.Start();
                Console.WriteLine("Waiting for message!");
                while (true)
                {
                    // Blocks until a client connects. Clients are handled one after another on
                    // this thread, so a slow client delays every later one.
                    client = listener.AcceptTcpClient();
                    if (client.Connected)
                    {
                        Console.WriteLine("Connected!");
                        MsgHandler(client);
                    }
                    // Closes the connection once its single response has been written.
                    client.Close();
                }
            }
            catch (Exception e)
            {
                // Any listener failure, such as a port already in use, ends the loop, and Start
                // returns after printing the message.
                Console.WriteLine(e.Message);
            }
        }
        public void MsgHandler(object o)
        {
            TcpClient client = (TcpClient)o;
            try
            {
                string msg;
                NetworkStream stream = client.GetStream();
                byte[] data = new byte[client.ReceiveBufferSize];
                // Makes a single Read of at most ReceiveBufferSize bytes, so any request text
                // arriving after that read is never seen.
                int bytesRead = stream.Read(data, 0, data.Length);
                msg = Encoding.ASCII.GetString(data, 0, bytesRead);
                Console.WriteLine("Received:" + msg);
                string response = ParseMsg(msg);
                data = Encoding.ASCII.GetBytes(response);
                // The decision is made on the header text. Error responses are headers only, and
                // the file body follows only a 200 status.
                if (!response.Contains("200 OK"))
                {
                    stream.Write(data, 0, data.Length);
                }
                else
                {
                    // Reads the file at the path ParseMsg resolved, then writes the header before
                    // the raw bytes.
                    byte[] requestedFile = File.ReadAllBytes(filePath);
                    stream.Write(data, 0, data.Length);
                    stream.Write(requestedFile, 0, requestedFile.Length);
                }
                stream.Flush();
            }
            catch (Exception e)
            {
                // Nothing is sent to the client here; Start still closes the connection
                // afterwards.
                Console.WriteLine("500 Internal Server Error");
            }
        }
        public string ParseMsg(string msg)
        {
            string response;
            string status = "";
            string contentType = "";
            string content = "";
            int size = 0;
            // For example, "GET /a.txt HTTP/1.1\r\n..." yields "GET", "/a.txt" and "HTTP/1.1\r".
            // The trailing \r is trimmed later. A message with fewer than three parts throws,
            // which MsgHandler catches.
            string[] requestParts = msg.Split(' ', '\n');
            // The request target is appended to webRoot before the method is checked.
            filePath = webRoot + requestParts[1];
            if(requestParts[0] == "GET")
            {
                if (IsInsideWebRoot(filePath) && File.Exists(filePath))
                {
                    status = "200 OK";
                    // The file size in bytes. The image branches reassign it from the
                    // ASCII-decoded string, which has one char per byte.
                    size = (int)new FileInfo(filePath).Length;
                    for (int i = 0; i < extensions.Count; i++)
                    {
                        // Strips the dot and lowercases the extension, so "/x/Photo.JPG" gives
                        // "jpg" and matches group 2. If no group matches, the status stays 200 and
                        // no Content-Type header is added.
                        string ex = Array.Find<string>(extensions[i], element => element == Path.GetExtension(requestParts[1]).TrimStart('.').ToLower());
                        if(ex != null)
                        {
                            if(i == 0)
                            {
                                try
                                {
                                    contentType = "\r\nContent-Type: text/html";
                                    content = ReadTextFile(filePath);
                                    content = "\r\n\r\n" + content;
                                }
                                catch (Exception)
                                {
                                    status = "500 Internal Server Error";
                                }
                                break;
                            }
                            if (i == 1)
                            {
                                try
                                {
                                    contentType = "\r\nContent-Type: text/plain";
                                    content = ReadTextFile(filePath);
                                    content = "\r\n\r\n" + content;
                                }
                                catch (Exception)
                                {
                                    status = "500 Internal Server Error";
                                }
                                break;
                            }
                            if(i == 2)
                            {
                                try
                                {
                                    contentType = "\r\nContent-Type: image/jpeg";
                                    content = System.Text.Encoding.ASCII.GetString(System.IO.File.ReadAllBytes(filePath));
                                    size = content.Length;
                                    content = "\r\n\r\n" + content;
                                }
                                catch(Exception)
                                {
                                    status = "500 Internal Server Error";
                                }
                                break;
                            }
                            if (i == 3)
                            {
                                contentType = "\r\nContent-Type: image/gif";
                                try
                                {
                                    content = System.Text.Encoding.ASCII.GetString(ReadBinFile(filePath), 0, ReadBinFile(filePath).Length);
                                    size = content.Length;
                                    content = "\r\n\r\n" + content;
                                }
                                catch (Exception)
                                {
                                    status = "500 Internal Server Error";
                                }
                                break;
                            }
                        }
                    }
                }
                else
                   status = "404 Not Found";
            }
            else
                status = "400 Bad Request";
            // Only "200 OK" starts with '2', so only it gets the Content-Type and Content-Length
            // headers.
            if (status[0] == '2')
            {
                // Echoes the client's protocol version, for example "HTTP/1.1 200
                // OK\r\nContent-Type: text/html\r\nServer: ...\r\nDate: ...\r\nContent-Length:
                // 512\r\n\r\n". The date uses local time with its offset.
                response = requestParts[2].Trim() + " " + status + contentType + "\r\nServer: myOwnWebServer\r\nDate: " + DateTime.Now.ToString("ddd, d MMM yyyy HH:mm:ss K") + "\r\nContent-Length: " + size.ToString() + "\r\n\r\n";
            }
            else
            {
                // Error responses carry no Content-Length and no body.
                response = requestParts[2].Trim() + " " + status + "\r\nServer: myOwnWebServer\r\nDate: " + DateTime.Now.ToString("ddd, d MMM yyyy HH:mm:ss K") + "\r\n\r\n";
            }
            return response;
        }  
        /// <summary>
        /// Returns an empty string on any read error, so the surrounding catch blocks in ParseMsg
        /// do not fire for text files.
        /// </summary>
        public string ReadTextFile(string filePath)
        {
            try
            {
                return System.IO.File.ReadAllText(filePath);
            }
            catch(Exception)
            {
                return "";
            }
        }
        public byte[] ReadBinFile(string filePath)
        {
            return System.IO.File.ReadAllBytes(filePath);
        }
        /// <summary>
        /// Returns false on any path error, which ParseMsg turns into 404 Not Found.
        /// </summary>
        private bool IsInsideWebRoot(string path)
        {
            try
            {
                // Both paths are resolved to absolute form first, so ".." segments collapse. The
                // trailing separator keeps a sibling folder such as "site2" from matching root
                // "site". For example, webRoot /srv/site with request "/../x" resolves to /srv/x,
                // which lacks the prefix /srv/site/, so the check fails.
                string root = Path.GetFullPath(webRoot + "/");
                string full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
