// Stand-in for the HEP named-pipe server, the separate program that the Core's HEPHelper
// connects to (pipe name: the installer product code without braces) and sends
// "<pipe>:Suspend:" / "<pipe>:Resume:" to. Byte mode, one UTF-8 line per message.
// Each received line is printed, appended to the log file if one is given, and answered
// with "<pipe>:ACK:", which ends HEPHelper's wait for a reply. The same answer is sent on
// connect: HEPHelper.Connect reports success when the server answers it.
// Usage: mono HEPServer.exe [pipeName] [logFile]
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace HEPServer
{
    internal static class Program
    {
        // Must equal TaInstallerUtils.PRODUCT_CODE without its braces.
        private const string DefaultPipeName = "75F45663-D259-4413-ABD0-8F04ED5B18B5";

        private static void Main(string[] args)
        {
            string pipeName = args.Length > 0 ? args[0] : DefaultPipeName;
            string logFile = args.Length > 1 ? args[1] : null;
            var utf8 = new UTF8Encoding(false);

            Console.WriteLine($"HEP stand-in listening on pipe {pipeName}");
            Console.Out.Flush();
            while (true)
            {
                using (var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
                {
                    server.WaitForConnection();
                    var reader = new StreamReader(server, utf8);
                    var writer = new StreamWriter(server, utf8) { NewLine = "\n", AutoFlush = true };
                    try
                    {
                        writer.WriteLine($"{pipeName}:ACK:");
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            Console.WriteLine(line);
                            Console.Out.Flush();
                            if (logFile != null)
                            {
                                File.AppendAllText(logFile, line + "\n");
                            }
                            writer.WriteLine($"{pipeName}:ACK:");
                        }
                    }
                    catch (IOException)
                    {
                        // The client went away mid-answer; listen again.
                    }
                }
            }
        }
    }
}
