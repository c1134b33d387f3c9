using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Communication_Protocol.Tests
{
    /// <summary>
    /// A socat pair of pseudo-terminals under a fresh temp folder: Near is for SerialCommunicator,
    /// the far end is held by the test or by the device stand-in.
    /// </summary>
    internal sealed class Cable : IDisposable
    {
        readonly string folder = Directory.CreateTempSubdirectory("cable").FullName;
        readonly Process socat;
        SerialPort far;
        Process device;

        internal string Near => Path.Combine(folder, "near");
        string Far => Path.Combine(folder, "far");

        internal Cable()
        {
            socat = Process.Start("socat", $"pty,raw,echo=0,link={Near} pty,raw,echo=0,link={Far}");
            for (int i = 0; i < 250 && !(File.Exists(Near) && File.Exists(Far)); i++)
                Thread.Sleep(20);
        }

        internal void StartDevice(uint serial)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "Device.dll");
            device = Process.Start(new ProcessStartInfo("dotnet", $"{dll} {Far} 9600 {serial}") { RedirectStandardOutput = true });
            device.StandardOutput.ReadLine(); // its first line says that it is listening
        }

        SerialPort FarPort
        {
            get
            {
                if (far == null)
                {
                    far = new SerialPort(Far) { ReadTimeout = 2000 };
                    far.Open();
                }
                return far;
            }
        }

        /// <summary>Reads one request frame of requestLength bytes on the far end, then writes reply.</summary>
        internal Task Answer(int requestLength, byte[] reply)
        {
            _ = FarPort; // open before the request is sent
            return Task.Run(() =>
            {
                Read(requestLength);
                Write(reply);
            });
        }

        internal void Write(byte[] bytes) => FarPort.Write(bytes, 0, bytes.Length);

        internal byte[] Read(int count)
        {
            var bytes = new byte[count];
            for (int n = 0; n < count;)
                n += FarPort.Read(bytes, n, count - n);
            return bytes;
        }

        /// <summary>A frame built apart from SerialCommunicator: CRC-16, init 0xFFFF, poly 0x1021, low byte first.</summary>
        internal static byte[] Frame(byte cmd, params byte[] payload)
        {
            var frame = new List<byte> { 0x01, (byte)(payload.Length + 6), cmd };
            frame.AddRange(payload);
            ushort crc = 0xFFFF;
            foreach (byte b in frame)
            {
                crc ^= (ushort)(b << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            frame.AddRange(new byte[] { (byte)crc, (byte)(crc >> 8), 0x03 });
            return frame.ToArray();
        }

        public void Dispose()
        {
            far?.Dispose();
            if (device != null) { device.Kill(); device.WaitForExit(); }
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>Each test gets its own cable, with a SerialCommunicator connected to the near end.</summary>
    public abstract class LinkedTest : IDisposable
    {
        internal readonly Cable cable = new Cable();
        internal readonly SerialCommunicator link = new SerialCommunicator();

        protected LinkedTest() => Assert.True(link.Connect(cable.Near, 9600));

        public void Dispose()
        {
            link.Disconnect();
            cable.Dispose();
        }
    }
}
