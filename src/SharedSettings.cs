using System;
using System.Configuration;

namespace WindowsFormsApplication1
{
    /// <summary>
    /// Настройки связи с инвертором из App.config (appSettings)
    /// </summary>
    public static class SharedSettings
    {
        // Имя последовательного порта: COM1 в Windows, /dev/ttyUSB0 и т.п. под Mono
        public static string PortNo = ConfigurationManager.AppSettings["PortNo"];
        // Адрес инвертора в сети Modbus
        public static byte adres = Convert.ToByte(ConfigurationManager.AppSettings["adres"]);
        // Линия RTS для преобразователей RS-485, которым она нужна
        public static bool RtsEnabled = Convert.ToBoolean(ConfigurationManager.AppSettings["RtsEnabled"]);
    }
}
