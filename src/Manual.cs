/*
 * A form for building and sending one Modbus request by hand to the device at
 * SharedSettings.adres, over the port set in SharedSettings. The user picks read (03) or write
 * (06), a parameter group, a parameter number and a data word. button1_Click shows the request in
 * hex, sends it up to three times through one shared modbus object, and decodes the reply into raw
 * bytes and one 16-bit value. Two text boxes convert between decimal and hex as the user types,
 * each writing into the other.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace WindowsFormsApplication1
{
    public partial class Manual : Form
    {
        /// <summary>
        /// One instance serves every request. It is opened before and closed after each attempt,
        /// and its modbusStatus is read in between.
        /// </summary>
        private modbus mb = new modbus();

        public Manual()
        {
            this.InitializeComponent();
            // DropDownList blocks typed text, so SelectedIndex is either -1 or a listed item.
            // Index 0 becomes command 3 and index 1 becomes command 6 in button1_Click.
            this.comboBox2.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox2.Items.Add("03-Чтение");
            this.comboBox2.Items.Add("06-Запись");
            this.comboBox2.SelectedIndex = -1;
            this.comboBoxGrPar.DropDownStyle = ComboBoxStyle.DropDownList;
            // The item's index is the group byte that is sent, so the order matters: "A - 0x03"
            // sits at index 3 and gives GrPar 3.
            this.comboBoxGrPar.Items.Add("0 - 0x00");
            this.comboBoxGrPar.Items.Add("d - 0x01");
            this.comboBoxGrPar.Items.Add("F - 0x02");
            this.comboBoxGrPar.Items.Add("A - 0x03");
            this.comboBoxGrPar.Items.Add("b - 0x04");
            this.comboBoxGrPar.Items.Add("C - 0x05");
            this.comboBoxGrPar.Items.Add("H - 0x06");
            this.comboBox2.SelectedIndex = -1;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            try
            {
                // The send methods fill this through ref. A nonzero byte 0 counts as a received
                // reply. Byte 7 selects the reply layout used below.
                byte[] MassAnsw = new byte[8];
                // If no operation is chosen, Command stays 0. No send block runs, but the request
                // line is still shown and the reply boxes show the zeros of the fresh array.
                byte Command = 0;
                switch (this.comboBox2.SelectedIndex)
                {
                    case 0:
                        Command = 3;
                        break;
                    case 1:
                        Command = 6;
                        break;
                }
                byte GrPar = 0;
                // With no group selected (-1), GrPar stays 0.
                switch (this.comboBoxGrPar.SelectedIndex)
                {
                    case 0:
                        GrPar = 0;
                        break;
                    case 1:
                        GrPar = 1;
                        break;
                    case 2:
                        GrPar = 2;
                        break;
                    case 3:
                        GrPar = 3;
                        break;
                    case 4:
                        GrPar = 4;
                        break;
                    case 5:
                        GrPar = 5;
                        break;
                    case 6:
                        GrPar = 6;
                        break;
                    case 7:
                        GrPar = 7;
                        break;
                }
                // Convert.ToUInt16 throws on empty or non-numeric text and on values above 65535;
                // the outer catch then drops the whole request and says so in the status bar.
                // The parameter number must fit one byte (0..255), otherwise Convert.ToByte
                // throws.
                byte ParNumber = Convert.ToByte(Convert.ToUInt16(this.textBox1.Text));
                ushort Data = Convert.ToUInt16(this.textBox2.Text);
                // Values are written in hex without zero padding. Address 1, command 3, group 2,
                // parameter 10 and data 1 give "1 3 2 a 1".
                this.textBoxZapros.Text = SharedSettings.adres.ToString("x") + " " + Command.ToString("x") + " " + GrPar.ToString("x") + " " + ParNumber.ToString("x") + " " + Data.ToString("x");
                if (Command == 3)
                {
                    try
                    {
                        // Up to three attempts. When a reply arrives, index is set to 2, so the ++
                        // ends the loop. Otherwise the handler sleeps 200 ms on the UI thread and
                        // tries again. The status label keeps the last attempt's status.
                        for (int index = 0; index < 3; ++index)
                        {
                            this.mb.Open(SharedSettings.PortNo, SharedSettings.RtsEnabled);
                            this.mb.SendCom3(SharedSettings.adres, Command, GrPar, ParNumber, Data, ref MassAnsw);
                            this.toolStripStatusLabel1.Text = this.mb.modbusStatus;
                            this.mb.Close();
                            if (MassAnsw[0] != 0)
                            {
                                index = 2;
                            }
                            else
                            {
                                Thread.Sleep(200);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this.toolStripStatusLabel1.Text = this.mb.modbusStatus + "   [ " + ex + " ]";
                    }
                }
                if (Command == 6)
                {
                    try
                    {
                        for (int index = 0; index < 3; ++index)
                        {
                            this.mb.Open(SharedSettings.PortNo, SharedSettings.RtsEnabled);
                            this.mb.SendCom6(SharedSettings.adres, Command, GrPar, ParNumber, Data, ref MassAnsw);
                            this.toolStripStatusLabel1.Text = this.mb.modbusStatus;
                            this.mb.Close();
                            if (MassAnsw[0] != 0)
                            {
                                index = 2;
                            }
                            else
                            {
                                Thread.Sleep(200);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this.toolStripStatusLabel1.Text = this.mb.modbusStatus + "   [ " + ex + " ]";
                    }
                }
                this.textBoxOtvet.Text = "";
                this.textBoxOtvetPar.Text = "";
                // A zero byte 7 is taken as the shorter reply: bytes 0..4 are shown and the value
                // comes from bytes 3-4. Otherwise bytes 0..5 are shown and the value comes from
                // bytes 4-5.
                if (MassAnsw[7] == 0)
                {
                    for (int index = 0; index < MassAnsw.Length - 3; ++index)
                        this.textBoxOtvet.Text = this.textBoxOtvet.Text + "[" + MassAnsw[index].ToString("x") + "]";
                }
                else
                {
                    for (int index = 0; index < MassAnsw.Length - 2; ++index)
                        this.textBoxOtvet.Text = this.textBoxOtvet.Text + "[" + MassAnsw[index].ToString("x") + "]";
                }
                if (MassAnsw[7] == 0)
                {
                    // Each byte is padded to two hex digits, so the pair reads high byte first.
                    // For example, 0x01 and 0x2C give "012c", which is shown as 300.
                    string s = MassAnsw[3].ToString("x2") + MassAnsw[4].ToString("x2");
                    this.textBoxOtvetPar.Text = Convert.ToString(Convert.ToUInt16(s, 16));
                }
                else
                {
                    string s = MassAnsw[4].ToString("x2") + MassAnsw[5].ToString("x2");
                    this.textBoxOtvetPar.Text = Convert.ToString(Convert.ToUInt16(s, 16));
                }
            }
            catch
            {
                // This is reached when a field fails to convert, and also by any other exception
                // outside the inner catches.
                this.toolStripStatusLabel1.Text = "Ошибка в полях (c), (d)";
            }
        }

        private void textBoxDEC_TextChanged(object sender, EventArgs e)
        {
            // At most five characters are converted; five digits above 65535 fail TryParse and get
            // the status message. An empty or longer field clears the hex box.
            if (this.textBoxDEC.TextLength != 0 && this.textBoxDEC.TextLength < 6)
            {
                foreach (char ch in this.textBoxDEC.Text)
                {
                    ushort num;
                    // The whole text is parsed once for each character, and the last character
                    // decides the status. For "12", the hex box gets "c" twice and the status is
                    // cleared. For "1a", parsing fails and the error stays.
                    if (ch >= '0' && ch <= '9' && ushort.TryParse(this.textBoxDEC.Text, out num))
                    {
                        this.textBoxHEX.Text = num.ToString("x");
                        this.toolStripStatusLabel2.Text = "";
                    }
                    else
                        this.toolStripStatusLabel2.Text = "Ошибка: в поле десятичных чисел вводить можно только цифры, от 0 до 65535";
                }
            }
            else
                this.textBoxHEX.Text = "";
        }

        private void textBoxHEX_TextChanged(object sender, EventArgs e)
        {
            // Up to four hex digits are accepted, which covers "ffff" = 65535. Invalid hex is
            // ignored and the decimal box keeps its value. An empty field or one of five or more
            // characters clears the decimal box.
            if (this.textBoxHEX.TextLength != 0 && this.textBoxHEX.TextLength < 5)
            {
                try
                {
                    this.textBoxDEC.Text = Convert.ToString(Convert.ToUInt16(this.textBoxHEX.Text, 16));
                }
                catch
                {
                }
            }
            else
                this.textBoxDEC.Text = "";
        }

        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A read sends a fixed data word of 1, so the field is filled and locked. Choosing
            // write clears it, and it must then be typed, or the conversion in button1_Click fails
            // with the field error.
            if (this.comboBox2.SelectedIndex == 0)
            {
                this.textBox2.Text = "1";
                this.textBox2.Enabled = false;
            }
            else
            {
                this.textBox2.Enabled = true;
                this.textBox2.Text = "";
            }
        }
    }
}
