/*
 * Talks to a device over a serial port with a small framed protocol. Each frame is a start byte
 * 0x01, a one-byte total length, a command byte, an optional payload, a 16-bit CRC and an end byte
 * 0x03. Head and tail structs become bytes through Marshal in RawSerialize and RawDeserialize,
 * which also unpack reply payloads into fixed-layout values. SendPacket builds and writes a frame
 * and ReceivePacket reads and checks one. Each public command pairs one send with one receive on
 * the shared port and judges success by the reply's command byte, so Connect must succeed first.
 */
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace Communication_Protocol
{
    internal class SerialCommunicator
    {
        #region for serialize and deserialize
        /// <summary>
        /// Copies the value's marshalled layout into a new array through a temporary unmanaged
        /// buffer; the length is Marshal.SizeOf, so a COMM_HEAD gives 3 bytes.
        /// </summary>
        internal static byte[] RawSerialize(object anything)
        {

            int size = Marshal.SizeOf(anything);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(anything, buffer, false);

            byte[] rawDatas = new byte[size];
            Marshal.Copy(buffer, rawDatas, 0, size);
            Marshal.FreeHGlobal(buffer);
            return rawDatas;

        }

        /// <summary>
        /// Rebuilds a boxed value from Marshal.SizeOf(anyType) bytes starting at position. It
        /// returns null rather than read past the array, so a null payload or one too short (2
        /// bytes for a UInt32) yields null, which the commands below turn into false.
        /// </summary>
        internal static object RawDeserialize(byte[] rawData, int position, Type anyType)
        {
            int size = Marshal.SizeOf(anyType);

            if (rawData == null || position < 0 || size > rawData.Length - position)
                return null;

            IntPtr buffer = Marshal.AllocHGlobal(size);

            Marshal.Copy(rawData, position, buffer, size);
            object retobj = Marshal.PtrToStructure(buffer, anyType);
            Marshal.FreeHGlobal(buffer);
            return retobj;
        }
        #endregion

        #region Open & Close
        /// <summary>
        /// Requests and replies from every method below go over this one port in turn.
        /// </summary>
        SerialPort serialPort = new SerialPort();

        /// <summary>
        /// Any exception from setting the name or rate or from Open is swallowed and reported as
        /// false.
        /// </summary>
        internal bool Connect(string portName, int baudRate)
        {
            try
            {
                serialPort.PortName = portName;
                serialPort.BaudRate = baudRate;

                serialPort.Open();
                return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Returns true when the port was already closed; only an exception from Close gives false.
        /// </summary>
        internal bool Disconnect()
        {
            try
            {
                if (serialPort.IsOpen == true)
                    serialPort.Close();
                return true;
            }
            catch
            {
                return false;
            }


        }
        #endregion

        #region send & receive with sending packet

        /// <summary>
        /// Feeds one data byte, most significant bit first, into the register with the CCITT
        /// polynomial 0x1021. Each step compares the register's top bit, moved down to 0x80, with
        /// the current data bit, and when they differ the shifted register is XORed with 0x1021.
        /// </summary>
        ushort CalcCRC(ushort crcData, ushort crcReg)
        {
            for (byte i = 0; i < 8; i++)
            {
                if ((((crcReg & 0x8000) >> 8) ^ (crcData & 0x0080)) != 0)
                    crcReg = (ushort)((crcReg << 1) ^ 0x1021);
                else
                    crcReg <<= 1;
                // Brings the next lower data bit into the 0x80 position tested above; bits pushed
                // higher are masked out by that test.
                crcData <<= 1;
            }
            return crcReg;
        }

        /// <summary>
        /// Starts at 0xFFFF and runs the first len bytes through CalcCRC in order. Both sides call
        /// this over head plus payload, so the results match only if those bytes arrived unchanged.
        /// </summary>
        private ushort CompChecksum(byte[] pBuffer, ushort len)
        {
            ushort crc = 0xffff;

            for (ushort i = 0; i < len; i++)
                crc = CalcCRC(pBuffer[i], crc);
            return crc;
        }

        /// <summary>
        /// Replies carry the request code with bit 0x80 set (0x01 to 0x81, 0x04 to 0x84, 0x10 to
        /// 0x90); SET_PARAM is answered by ACK 0x80.
        /// </summary>
        internal enum COMM_CMD : byte
        {
            COMM_CMD_ECHO = 0x01,
            COMM_CMD_SET_PARAM = 0x02,
            COMM_CMD_GET_PARAM = 0x04,
            COMM_CMD_RESET_COUNTERS = 0x10,
            COMM_RSP_ACK = 0x80,
            COMM_RSP_NAK = 0x8F,
            COMM_RSP_ECHO = 0x81,
            COMM_RSP_GET_PARAM = 0x84,
            COMM_RSP_RESET_COUNTERS = 0x90,
        };

        internal enum COMM_Result
        {
            COMM_OK = 0,
            COMM_ERR = 1,
            COMM_CRC_ERR = 2,
            COMM_FORMAT_ERR = 3,
            COMM_TIMEOUT = 4,
        }


        /// <summary>
        /// Pack = 1 keeps the head at exactly 3 bytes on the wire; len counts the whole frame, head
        /// and tail included.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct COMM_HEAD
        {
            internal byte soh;
            internal byte len;
            internal COMM_CMD cmd;
        }

        /// <summary>
        /// Never marshalled as a whole: head and tail are converted separately and the payload
        /// bytes sit between them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct COMM_PACKET
        {
            internal COMM_HEAD head;
            internal byte[] payload;
            internal COMM_TAIL tail;
        }

        /// <summary>
        /// Also 3 bytes with Pack = 1; Marshal writes the CRC in the machine's native byte order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct COMM_TAIL
        {
            internal UInt16 crc;
            internal byte etx;


        }

        internal COMM_Result SendPacket(COMM_CMD command, byte[] payload)
        {
            COMM_PACKET packet = new COMM_PACKET();
            byte[] serialized;

            if (!serialPort.IsOpen)
                return COMM_Result.COMM_ERR;

            packet.head.soh = 0x01;
            packet.head.cmd = command;
            // Head and tail are 3 bytes each, so an empty frame has len 6 and a 12-byte payload
            // gives 18; being one byte, len limits the whole frame to 255.
            packet.head.len = (byte)(Marshal.SizeOf(packet.head) + Marshal.SizeOf(packet.tail));
            packet.payload = payload;
            if (packet.payload != null)
            {
                packet.head.len += (byte)packet.payload.Length;
            }
            // Placeholder; the real CRC replaces it once head and payload are laid out.
            packet.tail.crc = 0xffff;
            packet.tail.etx = 0x03;

            serialized = new byte[packet.head.len];

            System.Array.Copy(RawSerialize(packet.head), serialized, Marshal.SizeOf(packet.head));
            System.Array.Copy(RawSerialize(packet.tail), 0, serialized, serialized.Length - Marshal.SizeOf(packet.tail), Marshal.SizeOf(packet.tail));
            if (payload != null)
            {
                System.Array.Copy(payload, 0, serialized, Marshal.SizeOf(packet.head), payload.Length);
            }

            byte[] datatosend;
            // The CRC covers every byte before the tail; for an Echo with no payload that is just
            // 01 06 01.
            datatosend = new byte[packet.head.len - Marshal.SizeOf(packet.tail)];
            System.Array.Copy(serialized, datatosend, datatosend.Length);
            packet.tail.crc = CompChecksum(datatosend, (ushort)datatosend.Length);

            // Serializes the tail again so the computed CRC overwrites the placeholder in the last
            // three bytes.
            System.Array.Copy(RawSerialize(packet.tail), 0, serialized, serialized.Length - Marshal.SizeOf(packet.tail), Marshal.SizeOf(packet.tail));


            try
            {
                // Drops unread input so leftovers from an earlier exchange are not taken as the
                // reply to this request.
                serialPort.DiscardInBuffer();
                serialPort.Write(serialized, 0, serialized.Length);
            }
            catch
            {
                return COMM_Result.COMM_ERR;
            }



            return COMM_Result.COMM_OK;

        }



        /// <summary>
        /// Reads one frame in three stages, head, payload and tail, and checks start byte, length,
        /// end byte and CRC before handing out the payload. Any read exception, timeout included,
        /// gives COMM_TIMEOUT, and the timeout applies to each Read call, not to the whole frame.
        /// </summary>
        internal COMM_Result ReceivePacket(out COMM_PACKET packet, int timeout)
        {
            packet = new COMM_PACKET();

            // 1024 bytes exceeds the 255 a one-byte length can describe, so every offset below
            // stays in range.
            byte[] frame = new byte[1024];
            UInt16 crcToCompare = 0;

            int received = 0;

            // ReadTimeout is in milliseconds.
            serialPort.ReadTimeout = timeout;

            if (!serialPort.IsOpen)
                return COMM_Result.COMM_ERR;

            do
            {
                try
                {
                    // Read may return fewer bytes than asked, so each stage loops and asks only
                    // for what is still missing.
                    received += serialPort.Read(frame, received, Marshal.SizeOf(packet.head) - received);

                }
                catch
                {
                    return COMM_Result.COMM_TIMEOUT;
                }
            } while (received < Marshal.SizeOf(packet.head));

            packet.head = (COMM_HEAD)RawDeserialize(frame, 0, typeof(COMM_HEAD));

            if (packet.head.soh != 0x01)
                return COMM_Result.COMM_FORMAT_ERR;

            // A length below 6 cannot hold head and tail and would make the later offsets
            // negative.
            if (packet.head.len < Marshal.SizeOf(packet.head) + Marshal.SizeOf(packet.tail))
                return COMM_Result.COMM_FORMAT_ERR;

            if (packet.head.len > Marshal.SizeOf(packet.head) + Marshal.SizeOf(packet.tail))
            {
                received = 0;
                do
                {
                    try
                    {
                        // The payload lands right after the 3-byte head; with len 14 that is 8
                        // bytes at offsets 3 to 10.
                        received += serialPort.Read(frame, Marshal.SizeOf(packet.head) + received, packet.head.len - Marshal.SizeOf(packet.head) - Marshal.SizeOf(packet.tail) - received);
                    }
                    catch
                    {
                        return COMM_Result.COMM_TIMEOUT;
                    }

                } while (received < packet.head.len - Marshal.SizeOf(packet.head) - Marshal.SizeOf(packet.tail));

            }


            received = 0;
            do
            {
                try
                {
                    // The tail goes at len - 3, right after the payload or head; with len 14 it
                    // fills offsets 11 to 13.
                    received += serialPort.Read(frame, packet.head.len - Marshal.SizeOf(packet.tail) + received, Marshal.SizeOf(packet.tail) - received);
                }
                catch
                {
                    return COMM_Result.COMM_TIMEOUT;
                }
            } while (received < Marshal.SizeOf(packet.tail));

            packet.tail = (COMM_TAIL)RawDeserialize(frame, packet.head.len - Marshal.SizeOf(packet.tail), typeof(COMM_TAIL));

            if (packet.tail.etx != 0x03)
                return COMM_Result.COMM_FORMAT_ERR;


            byte[] datatocompare;
            // The CRC covers head plus payload, matching CompChecksum on the send side.
            datatocompare = new byte[packet.head.len - Marshal.SizeOf(packet.tail)];
            System.Array.Copy(frame, datatocompare, datatocompare.Length);
            crcToCompare = CompChecksum(datatocompare, (ushort)datatocompare.Length);
            if (crcToCompare != packet.tail.crc)
                return COMM_Result.COMM_CRC_ERR;

            if (packet.head.len > Marshal.SizeOf(packet.head) + Marshal.SizeOf(packet.tail))
            {
                // The payload is copied out of the local frame buffer; a frame with no payload
                // leaves it null.
                packet.payload = new byte[packet.head.len - Marshal.SizeOf(packet.head) - Marshal.SizeOf(packet.tail)];
                System.Array.Copy(frame, Marshal.SizeOf(packet.head), packet.payload, 0, packet.payload.Length);
            }
            else
                packet.payload = null;


            return COMM_Result.COMM_OK;
        }
        #endregion


        #region for smdk command(user defined)

        /// <summary>
        /// Read timeout in milliseconds used by every command below.
        /// </summary>
        int global_timeout = 200;

        /// <summary>
        /// A failed send is not reported on its own: with no reply, ReceivePacket times out or
        /// returns COMM_ERR and Echo returns false. The reply payload needs at least 4 bytes, read
        /// as a UInt32 in native byte order.
        /// </summary>
        public bool Echo(out UInt32 serial)
        {
            serial = 0;

            SendPacket(COMM_CMD.COMM_CMD_ECHO, null);

            COMM_PACKET packet;
            COMM_Result result = ReceivePacket(out packet, global_timeout);
            if (result == COMM_Result.COMM_OK)
            {
                if (packet.head.cmd == COMM_CMD.COMM_RSP_ECHO)
                {
                    object value = RawDeserialize(packet.payload, 0, typeof(UInt32));
                    if (value == null)
                        return false;
                    serial = (UInt32)value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sequential layout with default packing: a 4-byte Period then eight single bytes, 12
        /// bytes with no padding. So SetParameters sends a 12-byte payload (len 18) and
        /// GetParameters needs at least 12 reply bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PL_PARAMS
        {
            internal UInt32 Period;
            internal byte VIF1;
            internal byte VIF2;
            internal byte VIF3;
            internal byte CON1;
            internal byte CON2;
            internal byte CON3;
            internal byte DUMMY1;
            internal byte DUMMY2;

        }

        public bool GetParameters(out PL_PARAMS parameters)
        {
            // Each field is zeroed so the out parameter is definitely assigned on the false
            // returns.
            parameters.Period = 0;
            parameters.VIF1 = 0;
            parameters.VIF2 = 0;
            parameters.VIF3 = 0;
            parameters.CON1 = 0;
            parameters.CON2 = 0;
            parameters.CON3 = 0;
            parameters.DUMMY1 = 0;
            parameters.DUMMY2 = 0;

            SendPacket(COMM_CMD.COMM_CMD_GET_PARAM, null);

            COMM_PACKET packet;
            COMM_Result result = ReceivePacket(out packet, global_timeout);
            if (result == COMM_Result.COMM_OK)
            {
                if (packet.head.cmd == COMM_CMD.COMM_RSP_GET_PARAM)
                {
                    object value = RawDeserialize(packet.payload, 0, typeof(PL_PARAMS));
                    if (value == null)
                        return false;
                    parameters = (PL_PARAMS)value;
                    return true;
                }
            }
            return false;
        }

        public bool SetParameters(PL_PARAMS parameters)
        {
            // The struct's 12 marshalled bytes become the payload unchanged.
            SendPacket(COMM_CMD.COMM_CMD_SET_PARAM, RawSerialize(parameters));

            COMM_PACKET packet;
            COMM_Result result = ReceivePacket(out packet, global_timeout);
            if (result == COMM_Result.COMM_OK)
            {
                // A NAK or any other reply command counts as failure.
                if (packet.head.cmd == COMM_CMD.COMM_RSP_ACK)
                {
                    return true;
                }
            }
            return false;
        }

        public bool ResetCounters()
        {
            SendPacket(COMM_CMD.COMM_CMD_RESET_COUNTERS, null);

            COMM_PACKET packet;
            COMM_Result result = ReceivePacket(out packet, global_timeout);
            if (result == COMM_Result.COMM_OK)
            {
                // Only the matching reset response counts; an ACK here returns false.
                if (packet.head.cmd == COMM_CMD.COMM_RSP_RESET_COUNTERS)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion
    }
}
