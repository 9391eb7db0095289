/*
 * Checks the modbus class directly against the inverter: a write followed by a read of the same
 * register, then a timeout, an exception answer and a port that fails to open.
 */
using WindowsFormsApplication1;
using Xunit;

namespace Tests
{
    public class ModbusTests
    {
        public ModbusTests() { UI.Drive(); }

        [Fact]
        public void WriteThenReadGivesTheValueBack()
        {
            modbus mb = new modbus();
            byte[] answer = new byte[8];
            mb.Open(SharedSettings.PortNo, SharedSettings.RtsEnabled);
            mb.SendCom6(SharedSettings.adres, 6, 2, 2, 0x1234, ref answer);
            // The write echo repeats the request: address 1, function 6, register 0x0202 and value
            // 0x1234.
            Assert.Equal(new byte[] { 1, 6, 2, 2, 0x12, 0x34 }, new[] { answer[0], answer[1], answer[2], answer[3], answer[4], answer[5] });
            Assert.NotEqual(0, answer[6] + answer[7]);
            mb.SendCom3(SharedSettings.adres, 3, 2, 2, 1, ref answer);
            mb.Close();
            Assert.Equal(new byte[] { 1, 3, 2, 0x12, 0x34 }, new[] { answer[0], answer[1], answer[2], answer[3], answer[4] });
            // Byte 7 held the write's CRC, but it is zeroed because the 7-byte read answer does
            // not reach it.
            Assert.Equal(0, answer[7]);
            Assert.Equal("Чтение выполнено", mb.modbusStatus);
        }

        [Fact]
        public void FailuresLeaveTheAnswerEmptyAndSayWhy()
        {
            modbus mb = new modbus();
            // The buffer is filled with 9s so the test can show that a failed call clears it.
            byte[] answer = { 9, 9, 9, 9, 9, 9, 9, 9 };
            mb.Open(SharedSettings.PortNo, false);
            // другой адрес: инвертор молчит
            mb.SendCom3(2, 3, 2, 2, 1, ref answer);
            Assert.Equal(new byte[8], answer);
            Assert.Equal("Нет ответа от инвертора", mb.modbusStatus);
            // регистра 0x0700 у инвертора нет
            mb.SendCom3(SharedSettings.adres, 3, 7, 0, 1, ref answer);
            // The inverter has no register 0x0700, so it answers with function 0x83 and error code
            // 2.
            Assert.Equal(new byte[] { 1, 0x83, 2 }, new[] { answer[0], answer[1], answer[2] });
            Assert.Equal("Инвертор вернул ошибку, код 2", mb.modbusStatus);
            mb.Close();
            // A second Close on a closed port does nothing.
            mb.Close();

            mb.Open("/nonexistent/port", false);
            Assert.Contains("не открыт", mb.modbusStatus);
            mb.SendCom6(SharedSettings.adres, 6, 2, 2, 1, ref answer);
            Assert.Equal(new byte[8], answer);
            // After a failed Open, Send repeats the reason the port did not open.
            Assert.Contains("/nonexistent/port не открыт", mb.modbusStatus);
        }
    }
}
