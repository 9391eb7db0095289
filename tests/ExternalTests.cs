/*
 * Drives the External window as a user would, against a live inverter on the INVERTER_PORT port.
 * The UI helpers use reflection to reach private controls and call click handlers directly. They
 * answer message boxes and file dialogs from a background thread and pump the message loop while
 * waiting. Register bypasses the window to set a register before a test or check it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using WindowsFormsApplication1;
using Xunit;

namespace Tests
{
    public class ExternalTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test points SharedSettings.PortNo at
        /// the test bench port first.
        /// </summary>
        public ExternalTests() { UI.Drive(); }

        // Регистр инвертора напрямую, мимо окна
        static ushort Register(byte group, byte param, int write = -1)
        {
            modbus mb = new modbus();
            // Eight bytes hold both the write echo (8) and a one-register read (7).
            byte[] answer = new byte[8];
            mb.Open(SharedSettings.PortNo, SharedSettings.RtsEnabled);
            // The default -1 means read only; any value from 0 to 65535 is written first.
            if (write >= 0) mb.SendCom6(SharedSettings.adres, 6, group, param, (ushort)write, ref answer);
            mb.SendCom3(SharedSettings.adres, 3, group, param, 1, ref answer);
            mb.Close();
            // Bytes 3 and 4 hold the register value high byte first; 01 03 02 01 00 gives 256. A
            // failed read leaves zeros, so it returns 0.
            return (ushort)(answer[3] << 8 | answer[4]);
        }

        static External Open()
        {
            External f = new External();
            // Show creates the window handle, which the form's updates and the TextChanged checks
            // rely on.
            f.Show();
            return f;
        }

        // Отмечает изменение текста этих элементов не из потока окна
        static Func<bool> ChangedFromAnotherThread(External f, params string[] controls)
        {
            // The form is created on this thread, so this is the window's thread.
            int window = Thread.CurrentThread.ManagedThreadId;
            bool other = false;
            foreach (string c in controls)
                UI.Get<Control>(f, c).TextChanged += delegate { other |= Thread.CurrentThread.ManagedThreadId != window; };
            return () => other;
        }

        static string[] Lines(External f, string box)
        {
            // Empty lines are dropped, so a trailing line break does not count.
            return UI.Get<TextBox>(f, box).Lines.Where(l => l != "").ToArray();
        }

        [Fact]
        public void OpenPutsTheFileIntoTheRequestBox()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllLines(path, new[] { "F2=10", "A1=5", "H3=1" });
            using (External f = Open())
            {
                // The dialog helper is armed before the click because ShowDialog blocks until the
                // background thread fills it in.
                UI.FileDialog(UI.Get<OpenFileDialog>(f, "openFileDialog1"), path);
                UI.Click(f, "buttonOpen_Click");
                Assert.Equal(new[] { "F2=10", "A1=5", "H3=1" }, Lines(f, "textBoxFromFile"));
                Assert.Equal("Всего 3 строк", UI.Get<Label>(f, "label3").Text);
                // файл как есть идёт в обработку запросов
                UI.Box box = new UI.Box();
                // The loaded lines go to the inverter unchanged; all three are valid, so the write
                // succeeds.
                UI.Click(f, "button2_Click");
                Assert.Equal("Запись прошла успешно.", box.Text());
            }
            File.Delete(path);
        }

        [Fact]
        public void RequestsAreWrittenWithTheirScaleAndReadBack()
        {
            using (External f = Open())
            {
                // F2=25,6 stores 256 in register 0x0202 (group 2, parameter 2), so this parameter
                // is scaled by 10; H11=65535 is the largest register value.
                UI.Get<TextBox>(f, "textBoxFromFile").Lines = new[] { "F2=25,6", "A3=7", "b5=300", "C21=1", "H11=65535" };
                Func<bool> fromWorker = ChangedFromAnotherThread(f, "textBoxOtvet", "button2");
                UI.Box box = new UI.Box();
                UI.Click(f, "button2_Click");
                // The button is still disabled after the handler returns, so the requests are
                // still being processed while the message box waits.
                Assert.False(UI.Get<Button>(f, "buttonGetAllData").Enabled);
                Assert.Equal("Запись прошла успешно.", box.Text());
                Assert.True(UI.Get<Button>(f, "buttonGetAllData").Enabled);
                // Each request is read back; 25.6 is formatted in the current culture, as the form
                // shows it.
                Assert.Equal(new[] { "F2=" + 25.6, "A3=7", "b5=300", "C21=1", "H11=65535" }, Lines(f, "textBoxOtvet"));
                Assert.Equal(256, Register(2, 2));
                // Every change to the answer box and to button2 happened on the window's thread.
                Assert.False(fromWorker());
            }
        }

        [Fact]
        public void BadRequestsGiveTheirErrors()
        {
            using (External f = Open())
            {
                TextBox requests = UI.Get<TextBox>(f, "textBoxFromFile");
                string error = "Одно или несколько полей содержат ошибки. Проверте данные запроса.";
                // следующий запуск - когда предыдущий закончился: его окно сообщения закрыто
                Func<bool> over = () => UI.Get<bool>(f, "cancel1");
                // A line with no '=' is an error, yet the valid line before it is still answered.
                requests.Lines = new[] { "F1=10", "H1" };
                UI.Box box = new UI.Box();
                UI.Click(f, "button2_Click");
                Assert.Equal(error, box.Text());
                Assert.Equal(new[] { "F1=10" }, Lines(f, "textBoxOtvet"));

                // неверное значение, неверный номер параметра
                foreach (string bad in new[] { "F1=abc", "Fx=5" })
                {
                    // Waits until the previous run has finished before starting the next one.
                    UI.Pump(over);
                    requests.Lines = new[] { bad };
                    box = new UI.Box();
                    UI.Click(f, "button2_Click");
                    Assert.Equal(error, box.Text());
                    // The answer box shows the error for the bad line in place of a value.
                    Assert.StartsWith("Ошибка:", UI.Get<TextBox>(f, "textBoxOtvet").Text);
                }

                UI.Pump(over);
                requests.Text = "";
                box = new UI.Box();
                UI.Click(f, "button2_Click");
                Assert.Equal("Текстовое поле запроса не содержит ни одной строки", box.Text());
            }
        }

        [Fact]
        public void ReadAllListsEveryParameterAndReadsAgainOnTheNextClick()
        {
            // Sets F2 to 25.6 beforehand so the read-all check does not depend on which tests ran
            // before.
            Register(2, 2, 256);
            using (External f = Open())
            {
                Label state = UI.Get<Label>(f, "label3");
                Func<bool> fromWorker = ChangedFromAnotherThread(f, "textBoxOtvet", "label3", "buttonGetAllData");
                for (int run = 0; run < 2; run++)
                {
                    // Clearing the label makes the wait below detect this run's end, not the
                    // previous run's.
                    state.Text = "";
                    UI.Click(f, "buttonGetAllData_Click");
                    Assert.False(UI.Get<Button>(f, "button2").Enabled);
                    // On failure, the run number and the label's current text are reported.
                    Assert.True(UI.Pump(() => state.Text == "Процесс чтения окончен"), "run " + run + ": " + state.Text);
                    Assert.True(UI.Get<Button>(f, "button2").Enabled);
                    string[] lines = Lines(f, "textBoxOtvet");
                    // 143 parameters, from d1 first to H11 last.
                    Assert.Equal(143, lines.Length);
                    Assert.Equal("d1=0", lines[0]);
                    Assert.Contains("F2=" + 25.6, lines);
                    Assert.StartsWith("H11=", lines[142]);
                    Assert.Equal(200, UI.Get<ToolStripProgressBar>(f, "toolStripProgressBar1").Value);
                    // After two runs, the second click started a new read instead of cancelling,
                    // because the caption was back to its idle text.
                    Assert.Equal("Считать все данные с инвертора", UI.Get<Button>(f, "buttonGetAllData").Text);
                }
                Assert.False(fromWorker());
            }
        }

        [Fact]
        public void ASecondClickCancelsTheRead()
        {
            using (External f = Open())
            {
                TextBox answer = UI.Get<TextBox>(f, "textBoxOtvet");
                // второе нажатие, как только показаны пять значений
                answer.TextChanged += delegate { if (Lines(f, "textBoxOtvet").Length == 5) UI.Click(f, "buttonGetAllData_Click"); };
                UI.Click(f, "buttonGetAllData_Click");
                // Pumps messages for two full seconds, so any values that arrived after the cancel
                // would show.
                UI.Pump(() => false, 2);
                Assert.Equal(5, Lines(f, "textBoxOtvet").Length);
                // A cancelled read leaves the label without the end-of-reading message.
                Assert.Equal("", UI.Get<Label>(f, "label3").Text);
                Assert.Equal("Считать все данные с инвертора", UI.Get<Button>(f, "buttonGetAllData").Text);
            }
        }

        [Fact]
        public void SaveWritesTheAnswerBoxButNotTheFactoryFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            using (External f = Open())
            {
                UI.Box box = new UI.Box();
                UI.Click(f, "button1_Click");
                Assert.Equal("Текстовое поле ответа инвертора не содержит ни одной строки", box.Text());

                UI.Get<TextBox>(f, "textBoxOtvet").Text = "F2=10";
                // The file name FactoryConfig.txt is refused even in a directory of its own.
                UI.FileDialog(UI.Get<SaveFileDialog>(f, "saveFileDialog1"), Path.Combine(dir, "FactoryConfig.txt"));
                box = new UI.Box();
                UI.Click(f, "button1_Click");
                Assert.Equal("Запись в файл заводских настроек не разрешена", box.Text());
                Assert.False(File.Exists(Path.Combine(dir, "FactoryConfig.txt")));
            }
            string path = Path.Combine(dir, "answer.txt");
            using (External f = Open())
            {
                UI.Get<TextBox>(f, "textBoxOtvet").Text = "F2=10" + Environment.NewLine + "H1=5";
                UI.FileDialog(UI.Get<SaveFileDialog>(f, "saveFileDialog1"), path);
                UI.Box box = new UI.Box();
                UI.Click(f, "button1_Click");
                // The message contains the full path exactly as entered.
                Assert.Equal("Запись в файл" + path + " прошла успешно", box.Text());
                // The file holds the box text as it is, with no line break added.
                Assert.Equal("F2=10" + Environment.NewLine + "H1=5", File.ReadAllText(path));
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void FactoryResetWritesOneToB12()
        {
            // Sets register 0x040C to 0 first, so a 1 afterwards can only come from the click.
            Register(4, 12, 0);
            using (External f = Open())
            {
                UI.Click(f, "button4_Click");
                Assert.Equal(1, Register(4, 12));
                // The status label shows the modbus status of the last write.
                Assert.Equal("Запись выполнена", UI.Get<ToolStripStatusLabel>(f, "toolStripStatusLabel1").Text);
            }
        }

        [Fact]
        public void AboutBoxTellsWhatTheProgramIs()
        {
            using (External f = Open())
            {
                UI.Box box = new UI.Box();
                UI.Click(f, "button3_Click");
                Assert.StartsWith("Программа управления и настройки частотного преобразователя", box.Text());
            }
        }
    }
}
