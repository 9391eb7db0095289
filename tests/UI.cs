using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WindowsFormsApplication1;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Работа с окнами программы так, как с ними работает пользователь
    static class UI
    {
        // Порт стенда инвертора (stubs/with-drive.sh)
        public static void Drive()
        {
            SharedSettings.PortNo = Environment.GetEnvironmentVariable("INVERTER_PORT");
        }

        public static object Field(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (f != null) return f.GetValue(o);
            }
            throw new MissingFieldException(name);
        }

        public static T Get<T>(object o, string name)
        {
            return (T)Field(o, name);
        }

        // Нажатие кнопки: вызов её обработчика
        public static void Click(object form, string handler)
        {
            form.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { null, EventArgs.Empty });
        }

        // Обработка сообщений окна, пока не выполнится условие
        public static bool Pump(Func<bool> until, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!until() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return until();
        }

        // Открытое окно, которое выбирает which, или null; окна могут открываться в других потоках
        public static Form Find(Func<Form, bool> which)
        {
            try
            {
                foreach (Form f in Application.OpenForms)
                    if (which(f) && f.Visible && f.IsHandleCreated) return f;
            }
            catch (InvalidOperationException) { }
            return null;
        }

        // Ждёт с другого потока окно, которое выбирает which, и отвечает на него в его потоке
        static void Answer(Func<Form> which, Action<Form> answer)
        {
            Thread t = new Thread(() =>
            {
                for (int i = 0; i < 1500; i++)
                {
                    Thread.Sleep(20);
                    Form f = which();
                    if (f != null && f.Visible && f.IsHandleCreated)
                    {
                        f.Invoke((MethodInvoker)delegate { answer(f); });
                        return;
                    }
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        // Окно сообщения: нажимает его первую кнопку; Text() отдаёт текст сообщения
        public class Box
        {
            string text;
            public Box()
            {
                Answer(() => Find(f => f.GetType().Name == "MessageBoxForm"), f =>
                {
                    text = Get<string>(f, "msgbox_text");
                    ((Button)f.Controls[0]).PerformClick();
                });
            }
            public string Text()
            {
                Pump(() => text != null);
                return text;
            }
        }

        // Диалог открытия или сохранения файла: вводит имя файла и нажимает кнопку
        public static void FileDialog(FileDialog d, string path)
        {
            Answer(() => Get<Form>(d, "form"), f =>
            {
                Get<ComboBox>(d, "fileNameComboBox").Text = path;
                Get<Button>(d, "openSaveButton").PerformClick();
            });
        }
    }
}
