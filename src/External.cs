/*
 * A settings window that moves parameter values between a text box and the device reached through
 * the modbus object mb. It can read every register of six groups into the response box, write the
 * lines of a request text to the device and read each one back, save the response box to a text
 * file, and send a single reset write. The two long jobs each run on their own background thread,
 * started by a button that then becomes a cancel button. The flags cancel and cancel1 are true
 * while their job is idle or cancelled and false while it runs; workers poll them through
 * IsCancelled or IsCancelled1 and pass every control change to the window's thread with Invoke.
 * Register values travel as 16-bit integers and are scaled by per-group tables in tp: divided when
 * read, multiplied before writing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.IO.Ports;

namespace WindowsFormsApplication1
{
    public class External : Form
    {
        #region Переменные и свойства

        /// <summary>
        /// Path the save button writes to. Opening a request file sets it as well, so a later save
        /// writes back over that request file with no dialog; it stays empty until one of the two
        /// dialogs returns OK.
        /// </summary>
        string fn = string.Empty;
        /// <summary>
        /// True while the read-all worker is idle or cancelled, false while it runs. The button
        /// handler flips it, the worker polls it through IsCancelled, and the worker sets it back
        /// to true when it finishes.
        /// </summary>
        bool cancel;
        /// <summary>
        /// Same protocol as cancel, for the request-writing worker, which polls it through
        /// IsCancelled1.
        /// </summary>
        bool cancel1;
        /// <summary>
        /// One instance serves the read-all worker, the request worker and the reset button; each
        /// opens and closes it around its own requests.
        /// </summary>
        modbus mb = new modbus();
        SerialPort sp = new SerialPort();
        /// <summary>
        /// Per-group scale tables d_tab, f_tab, a_tab, b_tab, c_tab and h_tab, indexed by parameter
        /// number. Raw register values are divided by an entry for display, and request values are
        /// multiplied by the same entry before writing.
        /// </summary>
        TablePar tp = new TablePar();
        private IContainer components;
        #endregion

        #region Конструктор
        public External()
        {
            InitializeComponent();
            // Both workers pass their changes to text boxes, labels and the progress bar to this
            // window's thread through Invoke, but SendAllRequest still reads textBoxFromFile from
            // its own thread. This setting stops WinForms from throwing on that cross-thread read.
            CheckForIllegalCrossThreadCalls = false;
            openFileDialog1.DefaultExt = "txt";
            openFileDialog1.Filter = "*.txt|*.txt";
            openFileDialog1.Title = "Открыть файл настроек";
            openFileDialog1.Multiselect = false;

            // This 0 to 180 range is only the starting state; each worker sets its own range
            // before it steps the bar.
            toolStripProgressBar1.Maximum = 180;
            toolStripProgressBar1.Minimum = 0;
            toolStripProgressBar1.Step =1; 

            saveFileDialog1.DefaultExt = "txt";
            saveFileDialog1.Filter = "*.txt|*.txt";
            saveFileDialog1.Title = "Сохранить текстовый файл ответа инвертора";
            toolStripProgressBar1.Visible = false;
            // Both flags start true, which the two button handlers read as no job running, so the
            // first click starts a job.
            cancel = true;
            cancel1 = true;
        }
        #endregion

        #region Кнопка  Открыть файл
        private void buttonOpen_Click(object sender, EventArgs e)
        {
            // Both boxes are cleared before the dialog opens, so cancelling the dialog still
            // leaves them empty.
            textBoxFromFile.Text = "";
            textBoxOtvet.Text = "";
            openFileDialog1.FileName = string.Empty;
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                // fn is set before the file is read, so even a failed read changes where the save
                // button will write.
                fn = openFileDialog1.FileName;
                try
                {
                    StreamReader r1 = new StreamReader(fn);
                    label3.Text = "";
                    string temp;
                    int chet = 0;
                    // Lines are joined with NewLine between them and none after the last: a 3-line
                    // file gives chet = 3 and text with two line breaks.
                    while ((temp = r1.ReadLine()) != null)
                    {
                        textBoxFromFile.Text = textBoxFromFile.Text + (chet > 0 ? Environment.NewLine : "") + temp;
                        chet += 1;
                    }
                    label3.Text = "Всего " + chet + " строк";
                    r1.Close();
                }
                catch (Exception Ex)
                {
                    // The box keeps any lines appended before the failure, and label3 stays empty
                    // because it was cleared before reading.
                    MessageBox.Show("Ошибка окрытия файла\n" + Ex.ToString(), " Ошибка ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        #endregion

        #region Кнопка Чтения заводских настроек
        /// <summary>
        /// Прочитать все заводские настройки
        /// </summary>
        private void ReadAllFunc(byte grPar)
        {
            // Register counts per group are 17, 4, 65, 25, 21 and 11, so a full pass makes 143
            // reads. A grPar outside 1 to 6 leaves countParam at 0 and the loop reads nothing.
            Int32 countParam=0;
            byte[] ParData = new byte[8];
            byte ParNumber;
            String sResult;
            Double iResult;
            int j;
            switch(grPar){
                case 1:
                    countParam=17;
                    break;
                case 2:
                    countParam = 4;
                    break;
                case 3:
                    countParam = 65;
                    break;
                case 4:
                    countParam = 25;
                    break;
                case 5:
                    countParam = 21;
                    break;
                case 6:
                    countParam = 11;
                    break;
            }
           
            // Parameter numbers start at 1 and the last one is included, so group 2 reads
            // parameters 1 to 4.
            for (j = 1; j <= countParam; j++)
            {
                    IsCancelled();
                    ParNumber = Convert.ToByte(j);
                    // Function code 3 for one register at the shared device address, with the
                    // group and parameter numbers as the register address and a count of 1. The
                    // reply lands in the 8-byte ParData, which this loop reuses for every read.
                    mb.SendCom3(SharedSettings.adres, 3, grPar, ParNumber, 1, ref ParData);
                    // Invoke waits until the delegate has run on the window's thread, so j and
                    // ParData still hold this iteration's values when the delegate reads them.
                    Invoke((MethodInvoker)delegate {
                    // A reply counts only when byte 0 is nonzero and byte 7 is zero. Otherwise no
                    // line is added, but the bar still advances.
                    if (ParData[7] == 0 && ParData[0] != 0)
                    {
                        // Bytes 3 and 4 form a big-endian 16-bit value through a hex string: 0x01
                        // and 0x2C give "012c", which is 300. For group 2 with j = 2 and a table
                        // entry of 10, the line reads F2=30.
                        sResult = ParData[3].ToString("x2") + ParData[4].ToString("x2");
                        iResult = Convert.ToUInt16(sResult, 16);
                        switch (grPar)
                        {
                            case 1:      
                                    iResult /= tp.d_tab[j];
                                    textBoxOtvet.Text = textBoxOtvet.Text+"d"+j+"="+ Convert.ToString(iResult) + 
                                        Environment.NewLine;
                                break;
                            case 2: 
                                iResult /= tp.f_tab[j];
                                textBoxOtvet.Text = textBoxOtvet.Text+"F"+j+"="+ Convert.ToString(iResult) + 
                                    Environment.NewLine;
                                break;
                            case 3:
                                iResult /= tp.a_tab[j];
                                textBoxOtvet.Text = textBoxOtvet.Text+"A"+j+"="+ Convert.ToString(iResult) + 
                                    Environment.NewLine;
                                break;
                            case 4:
                                iResult /= tp.b_tab[j];
                                textBoxOtvet.Text = textBoxOtvet.Text+"b"+j+"="+ Convert.ToString(iResult) + 
                                    Environment.NewLine;
                                break;
                            case 5:
                                iResult /= tp.c_tab[j];
                                textBoxOtvet.Text = textBoxOtvet.Text+"C"+j+"="+ Convert.ToString(iResult) + 
                                    Environment.NewLine;
                                break;
                            case 6:
                                iResult /= tp.h_tab[j];
                                textBoxOtvet.Text = textBoxOtvet.Text + "H" + j + "=" + Convert.ToString(iResult) +
                                    Environment.NewLine;
                                break;
                        }
                    }
                    
                    // Moving the caret to the end keeps the newest line in view.
                    textBoxOtvet.SelectionStart = textBoxOtvet.Text.Length;
                    // One step per parameter; a full pass adds 143, which stays below the 200
                    // maximum that GetAllData sets, so the value never leaves the range.
                    toolStripProgressBar1.Value += 1;
                    });
                    // Checking both before and after each read lets a cancel stop the pass between
                    // any two registers.
                    IsCancelled();
            }
        }
        /// <summary>
        /// Отмена прерывания
        /// </summary>
        private void IsCancelled()
        {
            // Aborts whatever thread calls it, so it belongs on the read-all worker only; called
            // from the window's thread while cancel is true, it would end that thread. On the
            // worker, the abort unwinds GetAllData without its closing steps, which the cancel
            // handler has already done for the window and the port.
            if (cancel)
            {
                Thread thread = Thread.CurrentThread;
                thread.Abort(); // останавливаем поток  
            }
        }
        /// <summary>
        /// Отмена прерывания 2
        /// </summary>
        private void IsCancelled1()
        {
            // Same rule for the request worker, driven by cancel1. When the abort starts inside a
            // try in SendAllRequest, it passes through that try's catch first.
            if (cancel1)
            {
                Thread thread = Thread.CurrentThread;
                thread.Abort(); // останавливаем поток  
            }
        }
        /// <summary>
        /// Чтение всех данных
        /// </summary>
        private void GetAllData()
        {
            // Prepares the window on its own thread before any request: range 0 to 200, bar at 0,
            // a wait message and an empty response box.
            Invoke((MethodInvoker)delegate {
            toolStripProgressBar1.Visible = true;
            toolStripProgressBar1.Minimum = 0;
            toolStripProgressBar1.Maximum = 200;
            toolStripProgressBar1.Value = toolStripProgressBar1.Minimum;
            label3.Text = "Пожалуйста, ожидайте";
            textBoxOtvet.Text = "";
            });
            // The port is opened once for all six groups and closed after the last one. If the
            // read is cancelled in between, the button handler's mb.Close does the closing.
            mb.Open(SharedSettings.PortNo, SharedSettings.RtsEnabled);
            #region Группа 1
            // Groups are read in order 1 to 6, and their lines are appended in that order with the
            // prefixes d, F, A, b, C and H.
            IsCancelled();
            ReadAllFunc(1);
            IsCancelled();
            #endregion
            #region Группа 2
            ReadAllFunc(2);
            IsCancelled();
            #endregion
            #region Группа 3
            ReadAllFunc(3);
            IsCancelled();
            #endregion
            #region Группа 4
            ReadAllFunc(4);
            IsCancelled();
            #endregion
            #region Группа 5
            ReadAllFunc(5);
            IsCancelled();
            #endregion
            #region Группа 6
            ReadAllFunc(6);
            IsCancelled();
            #endregion

            // Jumps the bar to the end, since the 143 steps taken never reach 200.
            Invoke((MethodInvoker)delegate {
            toolStripProgressBar1.Value = toolStripProgressBar1.Maximum;
            });
            mb.Close();
          
            // Hands the window back: the reset and request buttons are enabled again and the read
            // button shows its start caption.
            Invoke((MethodInvoker)delegate {
            label3.Text = "Процесс чтения окончен";
                button4.Enabled = true;
                button2.Enabled = true;
            toolStripProgressBar1.Visible = false;
            buttonGetAllData.Text = "Считать все данные с инвертора";
            });
            Thread thread = Thread.CurrentThread;
     
            // The worker finishes by aborting itself after the UI has been reset. cancel is reset
            // first so the next click starts a new read instead of cancelling.
            cancel = true;
            thread.Abort(); // останавливаем поток  
        }
        /// <summary>
        /// кнопка Чтения данных с инвертора
        /// </summary>
        private void buttonGetAllData_Click(object sender, EventArgs e)
        {
            // A true cancel means no read is running, so the click starts one; otherwise the click
            // is a cancel request.
            if (cancel == true)
            {
                button4.Enabled = false;
                button2.Enabled = false;
                Thread t1 = new Thread(new ThreadStart(GetAllData));
                // As a background thread, the worker does not keep the process alive when the
                // window's application exits.
                t1.IsBackground = true;
                // cancel is cleared before Start, so the worker's first check already sees false.
                cancel = false;
                t1.Start();
                buttonGetAllData.Text = "Отменить чтение";
            toolStripProgressBar1.Visible = true;
            }
            else
            {
                // Cancel path: the window is reset here at once, and the worker aborts at its next
                // IsCancelled check without reaching its own reset. The port is closed from this
                // thread.
                button4.Enabled = true;
                button2.Enabled = true;
                buttonGetAllData.Text = "Считать все данные с инвертора";
                cancel = true;
            toolStripProgressBar1.Visible = false;
                mb.Close();
                label3.Text = "";
            }
        }
        #endregion

        #region Кнопка СОХРАНИТЬ файл настроек
        private void button1_Click(object sender, EventArgs e)
        {
            // bOk chooses between the success message and the interrupted message at the end.
            bool bOk = false;
            if (textBoxOtvet.TextLength != 0)
            {
                // The dialog appears only while no path is known. After a file has been opened or
                // saved, later saves go straight to fn. A path chosen here also becomes the window
                // title.
                if (fn == string.Empty)
                {
                    if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                    {
                        fn = saveFileDialog1.FileName;
                        this.Text = fn;
                        bOk = true;
                    }
                    else bOk = false;
                }
                if (fn != string.Empty)
                {
                    // Any path containing FactoryConfig.txt, compared case-sensitively, is
                    // refused, and the method returns without the final message.
                    if (!fn.Contains("FactoryConfig.txt"))
                    {
                        try
                        {
                            FileInfo fileInf = new FileInfo(fn);
                            // CreateText replaces any existing content of the file with the
                            // response text.
                            StreamWriter sw = fileInf.CreateText();
                            sw.Write(textBoxOtvet.Text);
                            sw.Close();
                            bOk = true;
                        }
                        catch (Exception Ex)
                        {
                            bOk = false;
                            MessageBox.Show(Ex.ToString(), "MB n-100", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }

                    }
                    else
                    {
                        MessageBox.Show("Запись в файл заводских настроек не разрешена", "Запись в файл настроек N100", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                }
                // If the dialog was cancelled, fn stays empty and bOk stays false, so the
                // interrupted-by-user message follows.
                if (bOk) MessageBox.Show("Запись в файл" + fn +" прошла успешно" , "Запись в файл настроек N100", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else MessageBox.Show("Запись в файл прервана пользователем", "Запись в файл настроек N100", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // An empty response box gets only this error; no file is touched.
                MessageBox.Show("Текстовое поле ответа инвертора не содержит ни одной строки", "MB n-100", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion

        #region Кнопка ПРОЧИТАТЬ файл настроек
        /// <summary>
        /// Worker for the request button. It handles each line that starts with F, A, b, C or H and
        /// has the form letter, parameter number, '=', value: the value is scaled, written to group
        /// 2, 3, 4, 5 or 6 with function 6, then read back with function 3, and the read-back is
        /// appended in the same form. Lines starting with d, such as the group 1 lines a full read
        /// produces, match no branch and are passed over.
        /// </summary>
        private void SendAllRequest()
        {
            bool bOk = false;
            /*Проверяем количество строк*/
            if (textBoxFromFile.Lines.Length != 0)
            {
                Invoke((MethodInvoker)delegate {
                textBoxOtvet.Text = "";
                });
                byte[] ParData = new byte[8];              
                for (int i = 0; i < textBoxFromFile.Lines.Length; i++)
                {
                    // Range and value are refreshed for every line: with 10 lines the bar shows 0
                    // to 9 of 10 while working and jumps to 10 at the end.
                    Invoke((MethodInvoker)delegate {
                    toolStripProgressBar1.Minimum = 0;
                    toolStripProgressBar1.Maximum = textBoxFromFile.Lines.Length;                                       
                    toolStripProgressBar1.Value = i;
                    });
                    IsCancelled1();
                    // A line shorter than two characters, a blank line included, marks the run as
                    // failed and stops it, so later lines are not sent.
                    if (textBoxFromFile.Lines[i].Length >= 2)
                    {
                        IsCancelled1();
                        // Each letter branch tests position 0 only, and case matters: "b5=1" is
                        // handled, but "B5=1" matches no branch.
                        if (textBoxFromFile.Lines[i].IndexOf('F') == 0)//Если буква F
                        {
                            bOk = true;
                            // A known letter without '=' marks the line as an error and sends
                            // nothing.
                            if (textBoxFromFile.Lines[i].IndexOf('=') != -1)//Если таки есть =
                            {
                                int iTemp = textBoxFromFile.Lines[i].IndexOf('=');//искать позицию =
                                // The text between the letter and '=' must be a number from 0 to
                                // 255, because it becomes the register number within the group;
                                // any other text is an error line through the catch below.
                                try
                                {
                                    // For "F2=10", iTemp is 2 and Substring(1, 1) gives "2". For
                                    // "F=10" it gives an empty string, which Convert.ToByte
                                    // rejects.
                                    byte ParNumber = Convert.ToByte(textBoxFromFile.Lines[i].Substring(1, iTemp - 1));// берём всё что да = и получаем номер параметра                            
                                    IsCancelled1();
                                    String sTenp;
                                    // A comma decimal separator becomes a dot so the invariant
                                    // parse accepts it: "F2=10,5" yields 10.5. Values that
                                    // Convert.ToString printed with a comma under the current
                                    // culture can therefore be fed back.
                                    if (textBoxFromFile.Lines[i].IndexOf(',') != -1) sTenp = textBoxFromFile.Lines[i].Replace(",", ".");
                                    else sTenp = textBoxFromFile.Lines[i];
                                    Double fTemp = Convert.ToDouble(sTenp.Substring(iTemp + 1, sTenp.Length - iTemp - 1), CultureInfo.InvariantCulture);
                                    // Scales the value to the raw register unit: 10.5 with a table
                                    // entry of 10 becomes 105. Convert.ToUInt16 rounds to the
                                    // nearest integer and throws for results outside 0 to 65535,
                                    // which sends the line to the catch.
                                    fTemp *= tp.f_tab[ParNumber];
                                    UInt16 ParValue = Convert.ToUInt16(fTemp);

                                    // Each line opens and closes the port around its own write and
                                    // read, unlike the read-all pass.
                                    mb.Open(SharedSettings.PortNo, SharedSettings.RtsEnabled);
                                    /*Записать значение Е(ParNumber), в регистр ENTR c адресом adress*/
                                    mb.SendCom6(SharedSettings.adres, 6, 2, ParNumber, ParValue, ref ParData);
                                    Thread.Sleep(5);

                                    // A cancel seen here, between the write and the read-back,
                                    // leaves the written value unreported; the cancel handler then
                                    // closes the port.
                                    IsCancelled1();
                                    /*Очистить ParData*/
                                    for (int j = 0; j < 8; j++)
                                    {
                                        // After the buffer is zeroed, a nonzero byte 0 below can
                                        // only come from the read-back request and not from the
                                        // write's reply.
                                        ParData[j] = 0;
                                    }
                                    /*Попробовать прочитать тот-же ParNumber*/
                                    mb.SendCom3(SharedSettings.adres, 3, 2, ParNumber, 1, ref ParData);
                                    Thread.Sleep(5);
                                    mb.Close();
                                    Invoke((MethodInvoker)delegate {
                                    // The response shows what the device returns for the register,
                                    // scaled back by the same table entry, not the value taken
                                    // from the request line.
                                    if (ParData[0] != 0)
                                    {
                                        sTenp = ParData[3].ToString("x2") + ParData[4].ToString("x2");
                                        fTemp = Convert.ToUInt16(sTenp, 16);
                                        fTemp /= tp.f_tab[ParNumber];
                                        textBoxOtvet.Text = textBoxOtvet.Text + "F" + ParNumber + "=" + Convert.ToString(fTemp) + Environment.NewLine;
                                        textBoxOtvet.SelectionStart = textBoxOtvet.Text.Length;
                                    }
                                    });

                                }
                                catch (Exception Ex)
                                {
                                    // A parse, range or port error appends the exception text,
                                    // marks the line failed and lets the loop continue. A cancel
                                    // raised inside the try throws the thread abort exception, so
                                    // it also shows here as an error entry before the abort goes
                                    // on after the catch.
                                    bOk = false;
                                    Invoke((MethodInvoker)delegate {
                                    textBoxOtvet.Text = textBoxOtvet.Text + "Ошибка:" + Environment.NewLine + Ex;
                                    });
                                }
                            }
                            else
                            {
                                bOk = false;
                            }
                        }

                        IsCancelled1();
                        // Same sequence as the F branch, using group 3 and tp.a_tab.
                        if (textBoxFromFile.Lines[i].IndexOf('A') == 0)//Если буква A
                        {
                            bOk = true;
                            if (textBoxFromFile.Lines[i].IndexOf('=') != -1)//Если таки есть =
                            {
                                int iTemp = textBoxFromFile.Lines[i].IndexOf('=');//искать позицию =
                                try
                                {
                                    byte adrPar = Convert.ToByte(textBoxFromFile.Lines[i].Substring(1, iTemp - 1));// берём всё что да = и получаем номер параметра                            
                                    IsCancelled1();
                                    String sTenp;
                                    if (textBoxFromFile.Lines[i].IndexOf(',') != -1) sTenp = textBoxFromFile.Lines[i].Replace(",", ".");
                                    else sTenp = textBoxFromFile.Lines[i];
                                    Double fTemp = Convert.ToDouble(sTenp.Substring(iTemp + 1, sTenp.Length - iTemp - 1), CultureInfo.InvariantCulture);
                                    fTemp *= tp.a_tab[adrPar];
                                    UInt16 ParValue = Convert.ToUInt16(fTemp);

                                    mb.Open(SharedSettings.PortNo, SharedSettings.RtsEnabled);
                                    /*Записать значение Е(ParNumber), в регистр ENTR c адресом adress*/
                                    mb.SendCom6(SharedSettings.adres, 6, 3, adrPar, ParValue, ref ParData);
                                            IsCancelled1();
                                    Thread.Sleep(5);
                                            IsCancelled1();
                                    /*Очистить ParData*/
                                    for (int j = 0; j < 8; j++)
                                    {
                                        ParData[j] = 0;
                                    }
                                    /*Попробовать прочитать тот-же ParNumber*/
                                    mb.SendCom3(SharedSettings.adres, 3, 3, adrPar, 1, ref ParData);
                                            IsCancelled1();
                                    Thread.Sleep(5);
                                            IsCancelled1();

                                    mb.Close();
                                    Invoke((MethodInvoker)delegate {
                                    if (ParData[0] != 0)
                                    {
                                        sTenp = ParData[3].ToString("x2") + ParData[4].ToString("x2");
                                        fTemp = Convert.ToUInt16(sTenp, 16);
                                        fTemp /= tp.a_tab[adrPar];
                                        textBoxOtvet.Text = textBoxOtvet.Text + "A" + adrPar + "=" + Convert.ToString(fTemp) + Environment.NewLine;
                                        textBoxOtvet.SelectionStart = textBoxOtvet.Text.Length;
                                    }
                                    });
                                }
                                catch (Exception Ex)
                                {
                                    bOk = false;
                                    Invoke((MethodInvoker)delegate {
                                    textBoxOtvet.Text = textBoxOtvet.Text + "Ошибка:" + Environment.NewLine + Ex;
                                    });
                                }
                            }
                            else
                            {
                                bOk = false;
                            }
                        }

                        IsCancelled1();
                        // Same sequence with group 4 and tp.b_tab; only a lowercase b matches.
                        if (textBoxFromFile.Lines[i].IndexOf('b') == 0)//Если буква b
                        {
                            bOk = true;
                            if (textBoxFromFile.Lines[i].IndexOf('=') != -1)//Если таки есть =
                            {
                                int iTemp = textBoxFromFile.Lines[i].IndexOf('=');//искать позицию =
                                try
                                {
                                    byte adrPar = Convert.ToByte(textBoxFromFile.Lines[i].Substring(1, iTemp - 1));// берём всё что да = и получаем номер параметра                            
                                    String sTenp;
                                    if (textBoxFromFile.Lines[i].IndexOf(',') != -1) sTenp = textBoxFromFile.Lines[i].Replace(",", ".");
                                    else sTenp = textBoxFromFile.Lines[i];
                                    Double fTemp = Convert.ToDouble(sTenp.Substring(iTemp + 1, sTenp.Length - iTemp - 1), CultureInfo.InvariantCulture);
                                    fTemp *= tp.b_tab[adrPar];
                                    UInt16 ParValue = Convert.ToUInt16(fTemp);

                                    mb.Open(SharedSettings.PortNo, SharedSettings.RtsEnabled);
                                    /*Записать значение Е(ParNumber), в регистр ENTR c адресом adress*/
                                    mb.SendCom6(SharedSettings.adres, 6, 4, adrPar, ParValue, ref ParData);
                                            IsCancelled1();
                                    Thread.Sleep(5);
                                            IsCancelled1();
                                    /*Очистить ParData*/
                                    for (int j = 0; j < 8; j++)
                                    {
                                        ParData[j] = 0;
                                    }
                                    /*Попробовать прочитать тот-же ParNumber*/
                                    mb.SendCom3(SharedSettings.adres, 3, 4, adrPar, 1, ref ParData);
                                            IsCancelled1();
                                    Thread.Sleep(5);
                                    mb.Close();

                                    Invoke((MethodInvoker)delegate {
                                    if (ParData[0] != 0)
                                    {
                                        sTenp = ParData[3].ToString("x2") + ParData[4].ToString("x2");
                                        fTemp = Convert.ToUInt16(sTenp, 16);
                                        fTemp /= tp.b_tab[adrPar];
                                        textBoxOtvet.Text = textBoxOtvet.Text + "b" + adrPar + "=" + Convert.ToString(fTemp) + Environment.NewLine;
                                        textBoxOtvet.SelectionStart = textBoxOtvet.Text.Length;
                                    }
                                    });
                                }
                                catch (Exception Ex)
                                {
                                    bOk = false;
                                    Invoke((MethodInvoker)delegate {
                                    textBoxOtvet.Text = textBoxOtvet.Text + "Ошибка:" + Environment.NewLine + Ex;
                                    });
                                }
                            }
                            else
                            {
                                bOk = false;
                            }
                        }

                        IsCancelled1();
                        // Same sequence with group 5 and tp.c_tab.
                        if (textBoxFromFile.Lines[i].IndexOf('C') == 0)//Если буква С
                        {
                            bOk = true;
                            if (textBoxFromFile.Lines[i].IndexOf('=') != -1)//Если таки есть =
                            {
                                int iTemp = textBoxFromFile.Lines[i].IndexOf('=');//искать позицию =
                                try
                                {
                                    byte adrPar = Convert.ToByte(textBoxFromFile.Lines[i].Substring(1, iTemp - 1));// берём всё что да = и получаем номер параметра                            
                                    String sTenp;
                                    if (textBoxFromFile.Lines[i].IndexOf(',') != -1) sTenp = textBoxFromFile.Lines[i].Replace(",", ".");
                                    else sTenp = textBoxFromFile.Lines[i];
                                    Double fTemp = Convert.ToDouble(sTenp.Substring(iTemp + 1, sTenp.Length - iTemp - 1), CultureInfo.InvariantCulture);
                                    fTemp *= tp.c_tab[adrPar];
                                    UInt16 ParValue = Convert.ToUInt16(fTemp);

                                    mb.Open(SharedSettings.PortNo, SharedSettings.RtsEnabled);
                                    /*Записать значение Е(ParNumber), в регистр ENTR c адресом adress*/
                                    mb.SendCom6(SharedSettings.adres, 6, 5, adrPar, ParValue, ref ParData);
                                    Thread.Sleep(5);
                                            IsCancelled1();
                                    /*Очистить ParData*/
                                    for (int j = 0; j < 8; j++)
                                    {
                                        ParData[j] = 0;
                                    }
                                    /*Попробовать прочитать тот-же ParNumber*/
                                    mb.SendCom3(SharedSettings.adres, 3, 5, adrPar, 1, ref ParData);
                                    Thread.Sleep(5);
                                    mb.Close();

                                    Invoke((MethodInvoker)delegate {
                                    if (ParData[0] != 0)
                                    {
                                        sTenp = ParData[3].ToString("x2") + ParData[4].ToString("x2");
                                        fTemp = Convert.ToUInt16(sTenp, 16);
                                        fTemp /= tp.c_tab[adrPar];
                                        textBoxOtvet.Text = textBoxOtvet.Text + "C" + adrPar + "=" + Convert.ToString(fTemp) + Environment.NewLine;
                                        textBoxOtvet.SelectionStart = textBoxOtvet.Text.Length;
                                    }
                                    });
                                }
                                catch (Exception Ex)
                                {
                                    bOk = false;
                                    Invoke((MethodInvoker)delegate {
                                    textBoxOtvet.Text = textBoxOtvet.Text + "Ошибка:" + Environment.NewLine + Ex;
                                    });
                                }
                            }
                            else
                            {
                                bOk = false;
                            }
                        }

                        IsCancelled1();
                        // Same sequence with group 6 and tp.h_tab.
                        if (textBoxFromFile.Lines[i].IndexOf('H') == 0)//Если буква H
                        {
                            bOk = true;
                            if (textBoxFromFile.Lines[i].IndexOf('=') != -1)//Если таки есть =
                            {
                                int iTemp = textBoxFromFile.Lines[i].IndexOf('=');//искать позицию =
                                try
                                {
                                    byte adrPar = Convert.ToByte(textBoxFromFile.Lines[i].Substring(1, iTemp - 1));// берём всё что да = и получаем номер параметра                            
                                    String sTenp;
                                    if (textBoxFromFile.Lines[i].IndexOf(',') != -1) sTenp = textBoxFromFile.Lines[i].Replace(",", ".");
                                    else sTenp = textBoxFromFile.Lines[i];
                                    Double fTemp = Convert.ToDouble(sTenp.Substring(iTemp + 1, sTenp.Length - iTemp - 1), CultureInfo.InvariantCulture);
                                    fTemp *= tp.h_tab[adrPar];
                                    UInt16 ParValue = Convert.ToUInt16(fTemp);

                                    mb.Open(SharedSettings.PortNo, SharedSettings.RtsEnabled);
                                    /*Записать значение Е(ParNumber), в регистр ENTR c адресом adress*/
                                    mb.SendCom6(SharedSettings.adres, 6, 6, adrPar, ParValue, ref ParData);
                                    Thread.Sleep(5);
                                            IsCancelled1();
                                    /*Очистить ParData*/
                                    for (int j = 0; j < 8; j++)
                                    {
                                        ParData[j] = 0;
                                    }
                                    /*Попробовать прочитать тот-же ParNumber*/
                                    mb.SendCom3(SharedSettings.adres, 3, 6, adrPar, 1, ref ParData);
                                    Thread.Sleep(5);
                                    mb.Close();

                                    Invoke((MethodInvoker)delegate {
                                    if (ParData[0] != 0)
                                    {
                                        sTenp = ParData[3].ToString("x2") + ParData[4].ToString("x2");
                                        fTemp = Convert.ToUInt16(sTenp, 16);
                                        fTemp /= tp.h_tab[adrPar];
                                        textBoxOtvet.Text = textBoxOtvet.Text + "H" + adrPar + "=" + Convert.ToString(fTemp) + Environment.NewLine;
                                        textBoxOtvet.SelectionStart = textBoxOtvet.Text.Length;
                                    }
                                    });
                                }
                                catch (Exception Ex)
                                {
                                    bOk = false;
                                    Invoke((MethodInvoker)delegate {
                                    textBoxOtvet.Text = textBoxOtvet.Text + "Ошибка:" + Environment.NewLine + Ex;
                                    });
                                }
                            }
                            else
                            {
                                bOk = false;
                            }
                        }

                        IsCancelled1();
                    }
                    else
                    {
                        bOk = false;
                        break;
                    }
                }
                // Fills the bar after the last line, or after a short line stopped the run.
                Invoke((MethodInvoker)delegate {
                toolStripProgressBar1.Value = toolStripProgressBar1.Maximum;
                });
            }
            else
            {
                // With no lines, the thread ends after the message, so the window and cancel1
                // are reset here as they are below.
                IsCancelled1();
                bOk = false;
                Invoke((MethodInvoker)delegate {
                toolStripProgressBar1.Visible = false;
                button2.Text = "Начать обработку запросов";
                button4.Enabled = true;
                buttonGetAllData.Enabled = true;
                });
                // The message box is shown from the worker thread, not through Invoke.
                MessageBox.Show("Текстовое поле запроса не содержит ни одной строки", "MB n-100", MessageBoxButtons.OK, MessageBoxIcon.Error);
                cancel1 = true;
                Thread thread1 = Thread.CurrentThread;
                thread1.Abort(); // останавливаем поток  
            }

            // Restores the window whether the loop finished or was stopped by a short line.
            Invoke((MethodInvoker)delegate {
            toolStripProgressBar1.Visible = false;
            button2.Text = "Начать обработку запросов";
            button4.Enabled = true;
            buttonGetAllData.Enabled = true;
            });
            if (!bOk)
            {
                string errStr = "Одно или несколько полей содержат ошибки. Проверте данные запроса.";
                MessageBox.Show(errStr, "MB n-100", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                string mesStr = "Запись прошла успешно.";
                MessageBox.Show(mesStr, "MB n-100", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // cancel1 returns to true before the self-abort, so the next click on the request
            // button starts a new run.
            cancel1 = true;
            Thread thread = Thread.CurrentThread;
            thread.Abort(); // останавливаем поток  
        }
        /// <summary>
        /// Toggles the request worker with cancel1, in the same way buttonGetAllData_Click toggles
        /// the read-all worker with cancel.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            // The factory reset button and the other worker's button stay disabled while a worker
            // runs, so no other request can overlap a worker's port use.
            if (cancel1 )
            {
                button4.Enabled = false;
                buttonGetAllData.Enabled = false;
                Thread t1 = new Thread(new ThreadStart(SendAllRequest));
                t1.IsBackground = true;
                // cancel1 is cleared before Start: with an empty request box the worker checks it
                // at once, before any Invoke.
                cancel1 = false;
                t1.Start();
                button2.Text = "Отменить обработку";
                toolStripProgressBar1.Visible = true;
            }
            else
            {
                // Cancel path: the window is reset here, and the worker aborts at its next
                // IsCancelled1 check without reaching its own reset or final message.
                button4.Enabled = true;
                buttonGetAllData.Enabled = true;
                button2.Text = "Начать обработку запросов";
                cancel1 = true;
                toolStripProgressBar1.Visible = false;
                mb.Close();                
            }
        }
        #endregion

        #region кнопка ? информация о программе
        /// <summary>
        /// Shows a fixed information message and changes no state.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            string s = "Программа управления и настройки частотного преобразователя HYUNDAI N100 с ПК по RS485(Modbus RTU)."
              + Environment.NewLine + "Разработка группы компаний Норд." + Environment.NewLine +"www.vendor.example";
                MessageBox.Show(s, "MB n-100", MessageBoxButtons.OK, MessageBoxIcon.Information);
          
        }
        #endregion

        #region Кнопка сброса на заводские установки
        /// <summary>
        /// Runs on the window's thread, so the window does not respond until the attempts end. Each
        /// attempt opens the port, sends function 6 writing 1 to group 4, parameter 12, shows mb's
        /// status text and closes the port.
        /// </summary>
        private void button4_Click(object sender, EventArgs e)
        {
            byte[] ParData = new byte[8];            
            try
            {
                for (int i = 0; i < 5; i++)
                {
                    mb.Open(SharedSettings.PortNo, SharedSettings.RtsEnabled);
                    mb.SendCom6(SharedSettings.adres, 6, 4, 12, 1, ref ParData);
                    toolStripStatusLabel1.Text = mb.modbusStatus;
                    mb.Close();
                    // A nonzero byte 0 counts as a reply, and setting i to 4 lets the loop's i++
                    // end it. Otherwise the loop waits 75 ms and retries, up to 5 attempts, so
                    // with no reply at all the waits alone add 375 ms.
                    if (ParData[0] != 0)
                    {
                        i = 4;
                    }
                    else
                    {
                        Thread.Sleep(75);
                    }
                }
            }
            catch (Exception Ex)
            {
                // An exception ends the retries, and the status bar shows mb's status text with
                // the exception appended.
                toolStripStatusLabel1.Text = mb.modbusStatus + "   [ " + Ex + " ]";
            }
        }
        #endregion

        /// <summary>
        /// Disposes the designer components container when disposing, then lets the base form
        /// dispose its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and places the controls and wires each button's Click: buttonOpen to opening a
        /// request file, button2 to the request worker, buttonGetAllData to the read-all worker,
        /// button1 to saving, button4 to the reset write and button3 to the information message.
        /// label5 and label4 show the request line format, F2=10.
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonOpen = new System.Windows.Forms.Button();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.textBoxFromFile = new System.Windows.Forms.TextBox();
            this.textBoxOtvet = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.buttonGetAllData = new System.Windows.Forms.Button();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripProgressBar1 = new System.Windows.Forms.ToolStripProgressBar();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.button3 = new System.Windows.Forms.Button();
            this.button4 = new System.Windows.Forms.Button();
            this.helpProvider1 = new System.Windows.Forms.HelpProvider();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonOpen
            // 
            this.buttonOpen.Location = new System.Drawing.Point(7, 7);
            this.buttonOpen.Name = "buttonOpen";
            this.buttonOpen.Size = new System.Drawing.Size(67, 50);
            this.buttonOpen.TabIndex = 0;
            this.buttonOpen.Text = "Открыть файл запросов txt";
            this.buttonOpen.UseVisualStyleBackColor = true;
            this.buttonOpen.Click += new System.EventHandler(this.buttonOpen_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // textBoxFromFile
            // 
            this.textBoxFromFile.Location = new System.Drawing.Point(7, 82);
            this.textBoxFromFile.Multiline = true;
            this.textBoxFromFile.Name = "textBoxFromFile";
            this.textBoxFromFile.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxFromFile.Size = new System.Drawing.Size(200, 300);
            this.textBoxFromFile.TabIndex = 1;
            // 
            // textBoxOtvet
            // 
            this.textBoxOtvet.Location = new System.Drawing.Point(225, 82);
            this.textBoxOtvet.Multiline = true;
            this.textBoxOtvet.Name = "textBoxOtvet";
            this.textBoxOtvet.ReadOnly = true;
            this.textBoxOtvet.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxOtvet.Size = new System.Drawing.Size(200, 300);
            this.textBoxOtvet.TabIndex = 2;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(11, 66);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(85, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "Текст запроса:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(230, 66);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(96, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "Oтвет инвертора:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Arial Narrow", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label3.Location = new System.Drawing.Point(219, 386);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(13, 20);
            this.label3.TabIndex = 5;
            this.label3.Text = " ";
            // 
            // buttonGetAllData
            // 
            this.buttonGetAllData.Location = new System.Drawing.Point(153, 7);
            this.buttonGetAllData.Name = "buttonGetAllData";
            this.buttonGetAllData.Size = new System.Drawing.Size(79, 50);
            this.buttonGetAllData.TabIndex = 6;
            this.buttonGetAllData.Text = "Считать все данные с инвертора";
            this.buttonGetAllData.UseVisualStyleBackColor = true;
            this.buttonGetAllData.Click += new System.EventHandler(this.buttonGetAllData_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.toolStripProgressBar1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 425);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(437, 22);
            this.statusStrip1.TabIndex = 8;
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(0, 17);
            // 
            // toolStripProgressBar1
            // 
            this.toolStripProgressBar1.Name = "toolStripProgressBar1";
            this.toolStripProgressBar1.Size = new System.Drawing.Size(100, 16);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(238, 7);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(79, 50);
            this.button1.TabIndex = 9;
            this.button1.Text = "Сохранить в файл txt";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(80, 7);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(67, 50);
            this.button2.TabIndex = 10;
            this.button2.Text = "Начать обработку запросов";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(4, 406);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(37, 13);
            this.label4.TabIndex = 16;
            this.label4.Text = "F2=10";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label5.Location = new System.Drawing.Point(4, 390);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(205, 16);
            this.label5.TabIndex = 15;
            this.label5.Text = "Пример (записать в F2: 10сек):";
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(408, 7);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(22, 50);
            this.button3.TabIndex = 17;
            this.button3.Text = "?";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // button4
            // 
            this.button4.Location = new System.Drawing.Point(323, 7);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(79, 50);
            this.button4.TabIndex = 18;
            this.button4.Text = "Сброс на заводские";
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Click += new System.EventHandler(this.button4_Click);
            // 
            // helpProvider1
            // 
            this.helpProvider1.HelpNamespace = "C:\\Users\\user\\Documents\\Visual Studio 2010\\Projects\\MB-n100 v1.5\\help.htm";
            // 
            // External
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(437, 447);
            this.Controls.Add(this.button4);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.buttonGetAllData);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.textBoxOtvet);
            this.Controls.Add(this.textBoxFromFile);
            this.Controls.Add(this.buttonOpen);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(449, 485);
            this.Name = "External";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Работа с файлом настроек инвертора";
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        private Button buttonOpen;
        private OpenFileDialog openFileDialog1;
        /// <summary>
        /// Request text with one parameter per line; the request worker reads it from its own
        /// thread.
        /// </summary>
        private TextBox textBoxFromFile;
        /// <summary>
        /// Read-only output of both workers, and the text the save button writes.
        /// </summary>
        private TextBox textBoxOtvet;
        private Label label1;
        private Label label2;
        private Label label3;
        private Button buttonGetAllData;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        /// <summary>
        /// Shared by both workers; each sets its own range before stepping it.
        /// </summary>
        private ToolStripProgressBar toolStripProgressBar1;
        private SaveFileDialog saveFileDialog1;
        private Button button1;
        private Button button2;
        private Label label4;
        private Label label5;
        private Button button3;
        private Button button4;
        private HelpProvider helpProvider1;
    }
}
