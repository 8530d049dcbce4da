// Stand-in for the licence server behind LicenseLibrary's url, which can't be had here. It listens on 127.0.0.1
// at the port given as its argument, prints the first line of each request and refuses every one: 403 Forbidden.
// The library reaches it through the standard proxy setting HTTPS_PROXY=http://127.0.0.1:PORT (a CONNECT request).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"Licence server stand-in on 127.0.0.1:{args[0]}: every request is refused");

while (true)
{
    using TcpClient client = listener.AcceptTcpClient();
    using NetworkStream stream = client.GetStream();
    StreamReader reader = new StreamReader(stream, Encoding.ASCII);

    // Prints the request line, then reads the headers up to the blank line
    Console.WriteLine(reader.ReadLine());
    while (!string.IsNullOrEmpty(reader.ReadLine()))
    {
    }

    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
}
