// Stand-in for the TCP gateway and the T38 tags and alarm behind it, which are a device: it
// listens on 127.0.0.1 at the port given as its argument and answers each 13-byte frame as the
// device at that address would. A line typed with a tag's address presses that tag's OK button.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

class Program
{
    // The last display frame written to each address, and the model seen in its frames.
    static readonly Dictionary<uint, byte[]> Displays = new Dictionary<uint, byte[]>();
    static readonly Dictionary<uint, byte> Models = new Dictionary<uint, byte>();
    static readonly byte[] Version = { 0x00, 0x01, 0x00, 0x02, 0x03 };
    static NetworkStream Library;

    static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("Gateway stand-in on 127.0.0.1:" + args[0] + "; type a tag's address to press its OK button.");
        new Thread(() => { while (true) new Thread(Serve) { IsBackground = true }.Start(listener.AcceptTcpClient()); }) { IsBackground = true }.Start();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            byte[] press;
            lock (Displays)
            {
                if (!uint.TryParse(line.Trim(), out uint address) || !Models.ContainsKey(address))
                {
                    Console.WriteLine("No tag has been seen at " + line);
                    continue;
                }
                byte model = Models[address];
                press = Frame(address, model == 0x50 ? (byte)0x8C : (byte)0x8E);
                if (model != 0x10) press[12] = 1;
            }
            Write(Library, press);
        }
    }

    static void Serve(object client)
    {
        var stream = ((TcpClient)client).GetStream();
        Library = stream;
        Console.WriteLine("Library connected");
        var request = new byte[13];
        try
        {
            while (true)
            {
                for (int read = 0, count; read < 13; read += count)
                    if ((count = stream.Read(request, read, 13 - read)) == 0) return;
                if (request[0] == 0x88) Write(stream, Answer(request));
            }
        }
        catch (IOException) { }
        finally { Console.WriteLine("Library disconnected"); }
    }

    static byte[] Answer(byte[] request)
    {
        uint address = (uint)(request[1] << 24 | request[2] << 16 | request[3] << 8 | request[4]);
        lock (Displays)
        {
            Models[address] = (byte)(request[6] & 0xF0);
            if (request[5] == 0x0D) Displays[address] = (byte[])request.Clone();
            byte[] reply = Frame(address, (byte)(request[5] | 0x80));
            switch (request[5])
            {
                case 0x0B:
                    // A D3 reports its three digits in the low four bits of byte 6, then byte 7.
                    if (Models[address] == 0x40)
                    {
                        reply[6] = (byte)(0x40 | reply[7] & 0x0F);
                        reply[7] = reply[8];
                    }
                    break;
                case 0x0F:
                    Array.Copy(Version, 0, reply, 8, 5);
                    break;
                case 0x01:
                    Array.Copy(request, 7, reply, 7, 6);
                    break;
                case 0x0A:
                    Array.Copy(request, 7, reply, 7, 4);
                    uint newAddress = (uint)(request[7] << 24 | request[8] << 16 | request[9] << 8 | request[10]);
                    byte model = Models[address];
                    Models.Remove(address);
                    Models[newAddress] = model;
                    if (Displays.TryGetValue(address, out byte[] display) && Displays.Remove(address)) Displays[newAddress] = display;
                    break;
            }
            return reply;
        }
    }

    // A frame from the device at this address, carrying its display.
    static byte[] Frame(uint address, byte code)
    {
        var frame = new byte[13];
        if (Displays.TryGetValue(address, out byte[] display)) Array.Copy(display, 6, frame, 6, 7);
        frame[0] = 0x88;
        frame[1] = (byte)(address >> 24);
        frame[2] = (byte)(address >> 16);
        frame[3] = (byte)(address >> 8);
        frame[4] = (byte)address;
        frame[5] = code;
        frame[6] = (byte)(Models[address] | frame[6] & 0x0F);
        return frame;
    }

    static void Write(NetworkStream stream, byte[] frame)
    {
        try
        {
            lock (stream) stream.Write(frame, 0, 13);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Send failed: " + ex.Message);
        }
    }
}
