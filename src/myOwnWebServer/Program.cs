/*
 * Reads the web root, IP address and port from the first three command-line arguments, strips
 * their prefixes, and starts a WebServer. It reports invalid arguments if constructing or starting
 * the server throws, then waits for a key press.
 */
using System;

namespace myOwnWebServer
{
    class Program
    {
        static void Main(string[] args)
        {
            // Arguments are taken by position. The prefix is only removed by Replace, so a value
            // given without its prefix is accepted as is.
            string webRoot = args[0];
            webRoot = webRoot.Replace("-webRoot=", String.Empty);
            string webIP = args[1];
            webIP = webIP.Replace("-webIP=", String.Empty);
            string portStr = args[2];
            portStr = portStr.Replace("-webPort=", String.Empty);
            try
            {
                WebServer webServer = new WebServer(webRoot, webIP, Int32.Parse(portStr));
                webServer.Start();
            }
            catch(Exception e)
            {
                Console.WriteLine("Invalid command line arguments to start a server with");
            }
            Console.ReadKey();
        }
    }
}
