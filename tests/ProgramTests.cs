/*
 * Runs the program's entry point on its own thread, waits for both windows by their titles, closes
 * the main window and checks that the entry point then returns.
 */
using System.Threading;
using System.Windows.Forms;
using WindowsFormsApplication1;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        [Fact]
        public void MainOpensBothWindowsAndEndsWithTheMainOne()
        {
            Thread main = new Thread(() => typeof(External).Assembly.EntryPoint.Invoke(null, null));
            // The new thread must be set to STA itself, because Windows Forms needs a
            // single-threaded apartment.
            main.SetApartmentState(ApartmentState.STA);
            // A background thread cannot keep the test process alive if Main never returns.
            main.IsBackground = true;
            main.Start();
            Form external = null, manual = null;
            // Polls up to 500 times at 20 ms, about 10 seconds.
            for (int i = 0; i < 500 && (external == null || manual == null); i++)
            {
                Thread.Sleep(20);
                external = UI.Find(f => f.Text == "Работа с файлом настроек инвертора");
                manual = UI.Find(f => f.Text == "Ручное управление");
            }
            Assert.NotNull(external);
            Assert.NotNull(manual);
            // The window is closed on its own thread. Application.Run returns once the main window
            // closes, even while Manual is still open.
            external.Invoke((MethodInvoker)delegate { external.Close(); });
            Assert.True(main.Join(10000));
        }
    }
}
