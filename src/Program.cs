using System;
using System.Windows.Forms;

namespace WindowsFormsApplication1
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Окно ручного управления немодальное: его кнопка отправки имеет DialogResult = Cancel
            new Manual().Show();
            Application.Run(new External());
        }
    }
}
