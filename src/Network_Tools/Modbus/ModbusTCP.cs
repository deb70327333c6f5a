/*
 * Asks a device on TCP port 502 for its Modbus device identification and returns the product code
 * text. GetProductCode connects within one second and sends one fixed request. It then uses
 * ReadBytes, which loops until exactly the requested count has arrived, first for the 7-byte MBAP
 * header and then for the PDU length that header announces. Any timeout, closed connection or
 * unexpected reply ends in null rather than an exception.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Modbus
{
    public static class ModbusTCP
    {
        public const int Port = 502;
        public const int Timeout_ms = 1000;

        // Read Device Identification (Funktion 0x2B, MEI-Typ 0x0E, Read Code 01 = Basic, ab Objekt 0).
        // Liefert Objekt 01 (ProductCode), oder null wenn nichts (Passendes) antwortet.
        public static string GetProductCode(IPAddress IPAddr)
        {
            try
            {
                using (TcpClient Client = new TcpClient())
                {
                    if (!Client.ConnectAsync(IPAddr, Port).Wait(Timeout_ms))
                        return null;
                    Client.ReceiveTimeout = Timeout_ms;
                    NetworkStream Stream = Client.GetStream();
                    // MBAP header with transaction 1, protocol 0, length 5 (unit id plus four PDU
                    // bytes) and unit 0xFF, then function 0x2B, MEI 0x0E, read code 01, object 0.
                    byte[] Request = { 0x00, 0x01, 0x00, 0x00, 0x00, 0x05, 0xFF, 0x2B, 0x0E, 0x01, 0x00 };
                    Stream.Write(Request, 0, Request.Length);
                    byte[] Header = ReadBytes(Stream, 7);
                    // The header's length counts the unit id byte too, so one is subtracted: a
                    // length of 0x0012 leaves 17 PDU bytes; a length of 0 gives -1, which
                    // ReadBytes turns into an empty buffer.
                    byte[] PDU = ReadBytes(Stream, ((Header[4] << 8) | Header[5]) - 1);
                    // PDU: 2B 0E ReadCode Conformity MoreFollows NextObject Anzahl, dann je Objekt: Id Laenge Wert
                    if ((PDU.Length < 7) || (PDU[0] != 0x2B) || (PDU[1] != 0x0E))
                        return null;
                    // Each object is Id, length, value, so the next one starts 2 + length bytes
                    // further; the walk ends after the announced object count or when no Id/length
                    // pair fits.
                    for (int Pos = 7, i = 0; (i < PDU[6]) && (Pos + 2 <= PDU.Length); i++, Pos += 2 + PDU[Pos + 1])
                    {
                        // Only a value lying wholly inside the PDU is decoded, so a truncated
                        // object 01 is passed over.
                        if ((PDU[Pos] == 0x01) && (Pos + 2 + PDU[Pos + 1] <= PDU.Length))
                            return Encoding.ASCII.GetString(PDU, Pos + 2, PDU[Pos + 1]);
                    }
                }
            }
            catch (Exception) { }
            // Reached when no object 01 was found or when any step threw, such as a refused
            // connection or a read timeout.
            return null;
        }

        private static byte[] ReadBytes(Stream Stream, int Count)
        {
            // A negative count becomes an empty buffer, so the loop below never runs.
            byte[] Buffer = new byte[Math.Max(Count, 0)];
            for (int Read = 0, n; Read < Buffer.Length; Read += n)
            {
                n = Stream.Read(Buffer, Read, Buffer.Length - Read);
                // Read returns 0 when the peer closed the connection before Count bytes arrived;
                // GetProductCode catches the exception.
                if (n == 0) throw new EndOfStreamException();
            }
            return Buffer;
        }
    }
}
