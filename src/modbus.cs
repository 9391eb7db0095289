/*
 * Acts as a Modbus RTU master that reads and writes single inverter registers over a serial port.
 * Open sets up the port at 9600 8N1 with 300 ms timeouts. SendCom3 and SendCom6 each pass Send the
 * length of the answer they expect. Send builds the eight-byte request, writes it, reads until the
 * answer is complete, checks the answer's CRC and copies it into the caller's buffer. Results and
 * errors come back through modbusStatus. portError keeps the reason for a failed Open so later
 * sends can repeat it.
 */
using System;
using System.IO.Ports;

namespace WindowsFormsApplication1
{
    /// <summary>
    /// Клиент Modbus RTU: запросы 03 (чтение) и 06 (запись) одного регистра по RS-485.
    /// Адрес регистра = группа * 256 + номер параметра.
    /// </summary>
    public class modbus
    {
        SerialPort sp;
        // Причина, по которой порт не открылся (пусто, если открылся)
        string portError = string.Empty;
        /// <summary>
        /// Every Open, Close and Send overwrites this, so read it right after the call it
        /// describes.
        /// </summary>
        public string modbusStatus = string.Empty;

        public void Open(string portName, bool rtsEnabled)
        {
            // Closing first releases a port from an earlier Open before a new one is made.
            Close();
            try
            {
                sp = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One);
                sp.RtsEnable = rtsEnabled;
                // With no byte within 300 ms, Read throws TimeoutException, which Send reports as
                // no answer or an incomplete answer.
                sp.ReadTimeout = 300;
                sp.WriteTimeout = 300;
                sp.Open();
                // Clearing this stops an old failure from being reported after a reopen that
                // succeeds.
                portError = string.Empty;
                modbusStatus = "Порт " + portName + " открыт";
            }
            catch (Exception ex)
            {
                // sp may still hold the port that failed to open, so Send checks IsOpen and then
                // reports this reason.
                portError = "Порт " + portName + " не открыт: " + ex.Message;
                modbusStatus = portError;
            }
        }

        public void Close()
        {
            try
            {
                // Does nothing if the port was never opened or is already closed, so calling Close
                // twice is harmless.
                if (sp != null && sp.IsOpen) sp.Close();
            }
            catch (Exception ex)
            {
                modbusStatus = "Ошибка закрытия порта: " + ex.Message;
            }
        }

        /// <summary>
        /// count goes into the data field as the number of registers. For example, count 1 expects
        /// 7 bytes: address, 03, byte count 2, two data bytes and two CRC bytes.
        /// </summary>
        public void SendCom3(byte adres, byte command, byte group, byte param, ushort count, ref byte[] response)
        {
            // Ответ: адрес, команда, число байт, данные (2 на регистр), CRC
            Send(adres, command, group, param, count, 5 + 2 * count, ref response);
        }

        public void SendCom6(byte adres, byte command, byte group, byte param, ushort data, ref byte[] response)
        {
            // Ответ на запись - эхо запроса
            Send(adres, command, group, param, data, 8, ref response);
        }

        void Send(byte adres, byte command, byte group, byte param, ushort data, int answerLength, ref byte[] response)
        {
            // This runs before any return, so every failed call leaves response all zeros;
            // response must not be null.
            Array.Clear(response, 0, response.Length);
            if (sp == null || !sp.IsOpen)
            {
                modbusStatus = portError != string.Empty ? portError : "Порт не открыт";
                return;
            }
            // The register address is split into high byte group and low byte param, and the data
            // is sent high byte first. Example: group 2, param 2, data 0x1234 gives 01 06 02 02 12
            // 34, followed by the CRC.
            byte[] frame = { adres, command, group, param, (byte)(data >> 8), (byte)data, 0, 0 };
            // The CRC covers the first six bytes and goes out low byte first.
            ushort crc = CRC(frame, 6);
            frame[6] = (byte)crc;
            frame[7] = (byte)(crc >> 8);
            byte[] answer = new byte[answerLength];
            int got = 0;
            try
            {
                // Drops bytes left from an earlier late answer so they are not read as the start
                // of this one.
                sp.DiscardInBuffer();
                sp.Write(frame, 0, frame.Length);
                // Read may return fewer bytes than asked for, so reading continues at offset got.
                // If the second byte has the error bit, the expected length shrinks to 5 and the
                // loop ends without waiting for bytes that will never come.
                while (got < answer.Length)
                {
                    got += sp.Read(answer, got, answer.Length - got);
                    // Ответ с ошибкой: адрес, команда | 0x80, код ошибки, CRC
                    if (got >= 2 && (answer[1] & 0x80) != 0 && answer.Length > 5) Array.Resize(ref answer, 5);
                }
            }
            catch (TimeoutException)
            {
                // got is 0 only if not a single byte arrived before the timeout.
                modbusStatus = got == 0 ? "Нет ответа от инвертора" : "Неполный ответ инвертора";
                return;
            }
            catch (Exception ex)
            {
                modbusStatus = "Ошибка порта: " + ex.Message;
                return;
            }
            // The CRC is computed over all bytes but the last two; in a 5-byte error answer that
            // means the first three.
            crc = CRC(answer, answer.Length - 2);
            if (answer[answer.Length - 2] != (byte)crc || answer[answer.Length - 1] != (byte)(crc >> 8))
            {
                modbusStatus = "Ошибка CRC в ответе";
                return;
            }
            // A 7-byte read answer in an 8-byte buffer leaves the last byte at the zero set by
            // Array.Clear.
            Array.Copy(answer, response, Math.Min(answer.Length, response.Length));
            // When the function byte has bit 0x80 set, the answer is an error and its third byte
            // is the error code.
            if ((answer[1] & 0x80) != 0)
                modbusStatus = "Инвертор вернул ошибку, код " + answer[2];
            else
                modbusStatus = command == 6 ? "Запись выполнена" : "Чтение выполнено";
        }

        // CRC-16 Modbus: полином 0xA001, начальное значение 0xFFFF, младший байт первым
        static ushort CRC(byte[] buf, int len)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                // The byte is XORed into the low bits, then there are eight right shifts; 0xA001
                // is applied whenever the bit shifted out was 1.
                crc ^= buf[i];
                for (int b = 0; b < 8; b++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }
    }
}
