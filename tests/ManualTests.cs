/*
 * Tests the Manual window against the live inverter by setting its controls through reflection and
 * calling its send handler. They check the request and answer boxes and conversion between decimal
 * and hexadecimal.
 */
using System.Windows.Forms;
using WindowsFormsApplication1;
using Xunit;

namespace Tests
{
    public class ManualTests
    {
        public ManualTests() { UI.Drive(); }

        [Fact]
        public void ARequestByHandWritesAndReadsOneParameter()
        {
            using (Manual f = new Manual())
            {
                f.Show();
                ComboBox command = UI.Get<ComboBox>(f, "comboBox2");
                TextBox data = UI.Get<TextBox>(f, "textBox2");
                ToolStripStatusLabel status = UI.Get<ToolStripStatusLabel>(f, "toolStripStatusLabel1");
                // Selects group 2 and parameter 2, which makes register 0x0202.
                UI.Get<ComboBox>(f, "comboBoxGrPar").SelectedIndex = 2;
                UI.Get<TextBox>(f, "textBox1").Text = "2";
                data.Text = "100";
                UI.Click(f, "button1_Click");
                // No command is selected yet, so the status shows four spaces instead of any
                // modbus status.
                Assert.Equal("    ", status.Text);

                // Index 1 is function 06, write.
                command.SelectedIndex = 1;
                data.Text = "100";
                UI.Click(f, "button1_Click");
                // The value 100 is shown in hex as 64.
                Assert.Equal("1 6 2 2 64", UI.Get<TextBox>(f, "textBoxZapros").Text);
                // The echo is displayed as bytes without its CRC: the value splits into 0 and
                // 0x64.
                Assert.Equal("[1][6][2][2][0][64]", UI.Get<TextBox>(f, "textBoxOtvet").Text);
                Assert.Equal("Запись выполнена", status.Text);

                // Index 0 is function 03, read; its last request field is the register count, 1.
                command.SelectedIndex = 0;
                UI.Click(f, "button1_Click");
                Assert.Equal("1 3 2 2 1", UI.Get<TextBox>(f, "textBoxZapros").Text);
                // The answer is displayed as address, function, byte count 2, then the value
                // bytes.
                Assert.Equal("[1][3][2][0][64]", UI.Get<TextBox>(f, "textBoxOtvet").Text);
                Assert.Equal("100", UI.Get<TextBox>(f, "textBoxOtvetPar").Text);
                Assert.Equal("Чтение выполнено", status.Text);
            }
        }

        [Fact]
        public void DecAndHexConvertEachOther()
        {
            using (Manual f = new Manual())
            {
                f.Show();
                TextBox dec = UI.Get<TextBox>(f, "textBoxDEC"), hex = UI.Get<TextBox>(f, "textBoxHEX");
                dec.Text = "1000";
                // 1000 is 0x3e8, written in lowercase.
                Assert.Equal("3e8", hex.Text);
                hex.Text = "ffff";
                // ffff gives 65535, the top of the allowed range.
                Assert.Equal("65535", dec.Text);
                dec.Text = "12a";
                Assert.Equal("Ошибка: в поле десятичных чисел вводить можно только цифры, от 0 до 65535",
                    UI.Get<ToolStripStatusLabel>(f, "toolStripStatusLabel2").Text);
            }
        }
    }
}
