/*
 * Runs the built server as a separate dotnet process over a temporary web root and talks raw HTTP
 * to it over loopback TCP. ServerFixture writes the files, picks a port, starts the server and
 * waits for its first printed line. xUnit builds one fixture for all WebServerTests and disposes
 * it afterwards, which kills the process and deletes the folder. Each test sends one request and
 * splits the answer into header and body by the length of the file on disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace myOwnWebServer.Tests
{
    // Starts the built myOwnWebServer, as its users do, over a web root in a temporary folder.
    public class ServerFixture : IDisposable
    {
        public string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public int Port;
        private Process server;

        public ServerFixture()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "www"));
            // Written one level above the web root, so the ../secret.txt request has a real file
            // it must not reach.
            File.WriteAllText(Path.Combine(Folder, "secret.txt"), "secret");
            // The non-ASCII letters make the byte count differ from the character count: 18
            // characters become 20 bytes, which Content-Length must report.
            File.WriteAllText(Path.Combine(Folder, "www", "u.html"), "<p>café naïve</p>\n");
            File.WriteAllText(Path.Combine(Folder, "www", "a.txt"), "plain text");
            File.WriteAllText(Path.Combine(Folder, "www", "noext"), "no type");
            Directory.CreateDirectory(Path.Combine(Folder, "www", "d.v2"));
            File.WriteAllText(Path.Combine(Folder, "www", "d.v2", "a.b.html"), "<p>dots</p>");
            // The body includes a zero byte and bytes above 0x7F, which would change if the server
            // passed the file through a text encoding.
            File.WriteAllBytes(Path.Combine(Folder, "www", "a.jpg"), new byte[] { 0xFF, 0xD8, 0x00, 0x80, 0xFF, 0xD9 });
            File.WriteAllBytes(Path.Combine(Folder, "www", "a.gif"), new byte[] { 0x47, 0x49, 0x46, 0x00, 0x9C, 0x3B });
            // Port 0 makes the OS choose a free port; stopping the listener releases it for the
            // server to bind.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server = Start(out string output, "-webRoot=" + Path.Combine(Folder, "www"), "-webIP=127.0.0.1", "-webPort=" + Port);
            // The constructor blocks on this first line, so no test connects before the server
            // prints it.
            Assert.Equal("Waiting for message!", output);
        }

        // Starts the server with these arguments and returns it with the first line it prints.
        public static Process Start(out string firstLine, params string[] args)
        {
            // Standard output must be redirected for OutputDataReceived to fire.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "myOwnWebServer.dll"));
            args.ToList().ForEach(info.ArgumentList.Add);
            Process process = Process.Start(info);
            string line = null;
            ManualResetEventSlim printed = new ManualResetEventSlim();
            // Only the first event is kept; if the process ends silently, that event's Data is
            // null and so is the returned line.
            process.OutputDataReceived += (sender, e) => { if (!printed.IsSet) { line = e.Data; printed.Set(); } };
            process.BeginOutputReadLine();
            // If nothing arrives within 30 seconds, firstLine stays null and the caller's
            // assertion fails.
            printed.Wait(TimeSpan.FromSeconds(30));
            firstLine = line;
            return process;
        }

        // Sends one request and reads the answer until the server closes the connection.
        public byte[] Send(string request)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", Port))
            {
                // Makes CopyTo throw after five silent seconds instead of hanging if the server
                // never closes.
                client.ReceiveTimeout = 5000;
                NetworkStream stream = client.GetStream();
                byte[] data = Encoding.ASCII.GetBytes(request + "\r\nHost: 127.0.0.1\r\n\r\n");
                stream.Write(data, 0, data.Length);
                MemoryStream answer = new MemoryStream();
                stream.CopyTo(answer);
                return answer.ToArray();
            }
        }

        public void Dispose()
        {
            // Waiting for exit lets the process finish ending before the folder is deleted.
            server.Kill();
            server.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    public class WebServerTests : IClassFixture<ServerFixture>
    {
        private ServerFixture fixture;

        public WebServerTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Theory]
        [InlineData("u.html", "text/html")]
        [InlineData("a.txt", "text/plain")]
        [InlineData("a.jpg", "image/jpeg")]
        [InlineData("a.gif", "image/gif")]
        [InlineData("d.v2/a.b.html", "text/html")]
        [InlineData("noext", null)]
        public void GetServesTheFileWithItsContentType(string name, string contentType)
        {
            byte[] file = File.ReadAllBytes(Path.Combine(fixture.Folder, "www", name));
            byte[] answer = fixture.Send("GET /" + name + " HTTP/1.1");
            // Everything except the last file.Length bytes counts as header; for a.txt the final
            // 10 bytes are the body.
            string header = Encoding.ASCII.GetString(answer, 0, answer.Length - file.Length);
            Assert.StartsWith("HTTP/1.1 200 OK\r\n", header);
            if (contentType == null)
            {
                Assert.DoesNotContain("Content-Type", header);
            }
            else
            {
                Assert.Contains("\r\nContent-Type: " + contentType + "\r\n", header);
            }
            // Content-Length must be the final header, and its value counts bytes.
            Assert.EndsWith("\r\nContent-Length: " + file.Length + "\r\n\r\n", header);
            Assert.Equal(file, answer.Skip(answer.Length - file.Length).ToArray());
        }

        [Theory]
        [InlineData("GET /nope.html HTTP/1.1", "HTTP/1.1 404 Not Found")]
        [InlineData("GET /../secret.txt HTTP/1.1", "HTTP/1.1 404 Not Found")]
        [InlineData("POST /u.html HTTP/1.1", "HTTP/1.1 400 Bad Request")]
        public void ErrorAnswersEndAndCloseTheConnection(string request, string status)
        {
            string answer = Encoding.ASCII.GetString(fixture.Send(request));
            // Send returns only after the server closes, so reaching this line shows the
            // connection closed.
            Assert.StartsWith(status + "\r\nServer: myOwnWebServer\r\nDate: ", answer);
            // An answer ending in the blank line carries no body.
            Assert.EndsWith("\r\n\r\n", answer);
        }

        [Fact]
        public void StartWithAPortThatDoesNotParsePrintsTheError()
        {
            Process process = ServerFixture.Start(out string output, "-webRoot=.", "-webIP=127.0.0.1", "-webPort=abc");
            // Killed in case the process is still running after printing.
            process.Kill();
            Assert.Equal("Invalid command line arguments to start a server with", output);
        }
    }
}
