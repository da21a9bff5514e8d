// Stand-in for the Dashboard app, which is not part of this project: prints its arguments, serves
// GameFolderPipe printing each message it receives, and sends each line of its standard input to
// DashboardPipe, one connection a line as the app does. It ends when its standard input ends.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace Dashboard
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Dashboard started with arguments: " + string.Join(" ", args));
            new Thread(ServeGameFolderPipe) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    using (NamedPipeClientStream client = new NamedPipeClientStream(".", "DashboardPipe", PipeDirection.Out))
                    {
                        client.Connect(10000);
                        using (StreamWriter writer = new StreamWriter(client))
                        {
                            writer.WriteLine(line);
                        }
                    }
                    Console.WriteLine("Dashboard sent on DashboardPipe: " + line);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Dashboard could not send on DashboardPipe: " + e.Message);
                }
            }
        }

        static void ServeGameFolderPipe()
        {
            while (true)
            {
                using (NamedPipeServerStream server = new NamedPipeServerStream("GameFolderPipe", PipeDirection.In))
                {
                    server.WaitForConnection();
                    using (StreamReader reader = new StreamReader(server))
                    {
                        string message;
                        while ((message = reader.ReadLine()) != null)
                        {
                            Console.WriteLine("Dashboard received on GameFolderPipe: " + message);
                        }
                    }
                }
            }
        }
    }
}
