/*
 * Talks to a BIZSS device over UDP. Each request opens a fresh datagram socket, sends a short
 * command to the device's port 25001, waits up to three seconds for one reply and closes the
 * socket again. Getstatus turns three flag bytes into an alarm list, Getparams slices a
 * fixed-position ASCII reply into "name:value;" pairs, Getlog writes the event table to a
 * semicolon-separated file, and Setparams sends nine digit bytes. Results are strings: "ok" or
 * data on success, and "err:"-prefixed text on failure. CallMethod routes a function name and
 * string arguments to these methods.
 */
using DevicesInt;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Globalization;
using System.Linq;



namespace izmer_bizss
{
    public class BIZSS : IDeviceInterface
    {
        #region network constants
        // ReSharper disable InconsistentNaming
        // ReSharper disable FieldCanBeMadeReadOnly.Local
        private const int Stport = 39000;//local interface
        /// <summary>
        /// Remote port that Getdata sends every request to; the reply is read from whichever
        /// endpoint answers.
        /// </summary>
        private const int Dport = 25001;//"admin" interface
        /// <summary>
        /// Wildcard address that SocBind binds on, trying ports upward from Stport.
        /// </summary>
        private static readonly IPAddress LIp = IPAddress.Any;

        private static readonly byte[] Strta = { 0x73, 0x74, 0x72, 0x74, 0x61 };// Команда "статус"   - strta
        private static readonly byte[] Strt  = { 0x73, 0x74, 0x72, 0x74 };      // Команда "параметры"   - strt
        private static readonly byte[] Log   = { 0x6C };                        // Команда "лог"      - l
        // ReSharper restore InconsistentNaming
        // ReSharper restore FieldCanBeMadeReadOnly.Local
        #endregion

        static BIZSS()
        {
            // Keeps a culture that is already set. Otherwise a UI culture whose name contains "ru"
            // or "RU", such as ru-RU, is replaced by the neutral "ru" culture, and any other
            // culture is used as is.
            if (BizssController.MyCurrentCulture == null)
            {

                var cult = System.Globalization.CultureInfo.CurrentUICulture;

                if (cult.Name.Contains("ru") || cult.Name.Contains("RU"))
                    BizssController.MyCurrentCulture = CultureInfo.GetCultureInfo("ru");
                else
                    BizssController.MyCurrentCulture = cult;
            }
        }

        #region private

        //Создание сокета
        private static void CreateSocket(out Socket soc)
        {
            // The socket is left unbound; the first SendTo binds it to an ephemeral local port.
            // The 3000 ms timeouts make a silent device raise a SocketException in Getdata instead
            // of blocking forever.
            soc = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            soc.ReceiveTimeout = 3000;
            soc.SendTimeout = 3000;
        }

        //Создание сокета и привязка его к нашему адресу
        private static int SocBind(out Socket soc)
        {
            soc = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) {ReceiveTimeout = 3000, SendTimeout = 3000};
            int port = Stport;

            // Tries ports upward from Stport until Bind succeeds, and a SocketException such as a
            // busy port moves on to the next one. With 39000 and 39001 taken, it binds 39002 and
            // leaves port at 39003, so port - 1 returns 39002. A result of -2 means the socket was
            // disposed, and -1 means any other failure.
            while (true)
            {
                try
                {
                    var ep = new IPEndPoint(LIp, port++);

                    soc.Bind(ep);
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return -2;
                }
                catch (Exception)
                {
                    return -1;
                }
                break;
            }
            return port - 1;
        }

        //Создание сокета для общения с устройством, перевод ip в IPAddress
        private static string Prepair(out Socket soc, string ip, out IPAddress ipd)
        {
            ipd = new IPAddress(new byte[4]);

            // The socket is created before the address is checked, so soc is always assigned and
            // every caller closes it on both the "ok" and the error path.
            CreateSocket(out soc);
            try
            {
                ipd = IPAddress.Parse(ip);
            }
            catch (FormatException)
            {
                return "err:Неверный ip-адрес";
            }
            return "ok";
        }

        //Закрытие сокета
        private static void SocClose(Socket soc)
        {
            // Shutdown can throw on a socket that never exchanged data or is already closed; that
            // error is swallowed, and the finally block still closes the socket.
            try
            {
                try
                {
                    soc.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                }
            }
            finally
            {
                soc.Close();
            }
        }

        //Получение ответа устройства
        private static byte[] Getdata(Socket soc, IPAddress ipd, byte[] req)
        {
            // Reads one datagram of at most 800 bytes; Getlog's 27 records of 28 bytes use 756 of
            // them.
            var data = new byte[800];
            int dlength;
            var ipEp = new IPEndPoint(ipd, Dport);
            EndPoint ep = ipEp;

            try
            {
                soc.SendTo(req, ipEp);
                // ReceiveFrom takes the first datagram from any sender and overwrites ep with that
                // sender's address.
                dlength = soc.ReceiveFrom(data, ref ep);
            }
            catch (SocketException)
            {
                // Errors are rethrown with "err:"-prefixed messages so callers can return
                // ex.Message unchanged as their result; a receive timeout after 3000 ms also ends
                // up here.
                throw new Exception("err:Нет связи с устройством");
            }
            catch (ObjectDisposedException e)
            {
                throw new Exception("err:"+e.Message);
            }

            // Only the received length is copied, so callers see the true reply size.
            var bytes = new byte[dlength];
            for (int i = 0; i < dlength; i++)
                bytes[i] = data[i];

            return bytes;
        }
        #endregion ===========================private===========================

        #region interface

        /// <summary>
        /// Each call makes a new controller bound to ip; it holds no socket, because every request
        /// opens its own.
        /// </summary>
        public DeviceControl GetController(string ip)
        {
            return new BizssController(ip);
        }

        /// <summary>
        ///     Получает состояние устройства (список тревог).
        /// </summary>
        string IDeviceInterface.Getstatus(string ip)
        {
            // These explicit interface members forward to the static methods, so interface callers
            // and CallMethod run the same code.
            return Getstatus(ip);
        }

        /// <summary>
        ///     Получает параметры изделия.
        /// </summary>
        string IDeviceInterface.Getparams(string ip)
        {
            return Getparams(ip);
        }

        /// <summary>
        ///     Запись журнала событий в файл.
        /// </summary>
        string IDeviceInterface.Getlog(string ip, string logFilePath)
        {
            return Getlog(ip, logFilePath);
        }

        string IDeviceInterface.TrapHandle(string devName, byte[] serializedTrap, DateTime date)
        {
            return TrapHandle(devName, serializedTrap, date);
        }

        /// <summary>
        ///     Заглушка
        /// </summary>
        public static string TrapHandle(string devName, byte[] serializedTrap, DateTime date)
        {
            // Ignores its arguments and reports "ok" for every trap.
            return "ok";
        }

        /// <summary>
        /// Получает состояние устройства в виде строки из параметров
        /// 
        /// формат: "Alarm:Отсутствие сигнала GPS;Alarm:Отсутствуют сигналы 10 МГц или 1 PPS от Nimbra 360; ...
        /// вывод варнингов и ошибок
        /// </summary>
        private static string Getstatus(string ip)
        {
            Socket soc;			       
            // This array is replaced by Getdata's reply and is kept only when the exchange fails,
            // in which case s is no longer "ok".
            var b = new byte[3];
            IPAddress ipd;
            var s = Prepair(out soc, ip, out ipd);

            if (s != "ok")
            {
                SocClose(soc);
                return s;
            }

            try
            {
                b = Getdata(soc, ipd, Strta);
            }
            catch (Exception ex)
            {
                s = ex.Message;
            }

            // The socket is closed on both paths before the error check.
            SocClose(soc);
            if (s != "ok") return s;

            s = "";
            // Each of the first three reply bytes is a flag, and only the value 1 raises its
            // alarm. For a reply {1,0,1} the result is the GPS alarm and the difference alarm
            // joined by ';' with the trailing ';' cut off. No raised flag gives "ok".
            if (b[0] == 1) s += "Alarm:Отсутствие сигнала GPS;";
            if (b[1] == 1) s += "Alarm:Отсутствуют сигналы 10 МГц или 1 PPS от Nimbra 360;";
            if (b[2] == 1) s += "Alarm:Значение разницы превышает значение нормы;";
            s = s.Length > 0 ? s.Substring(0, s.Length - 1) : "ok";

            return s;
        }

        /// <summary>
        /// Получает параметры изделия в виде строки.
        /// 
        /// формат: "Количество спутников:0;Качество сигнала:0;...
        /// </summary>
        public static string Getparams(string ip)
        {
            Socket soc;
            
            var b = new byte[41];
            IPAddress ipd;
            var s = Prepair(out soc,ip,out ipd);

            if (s != "ok")
            {
                SocClose(soc);
                return s;
            }

            try
            {
                b = Getdata(soc, ipd, Strt);
            }
            catch (Exception ex)
            {
                s = ex.Message;
            }

            // A failed first exchange is retried once on the same socket, and only a second
            // failure is returned, so an unreachable device costs up to two 3000 ms timeouts.
            if (s != "ok")
            {
                try
                {
                    b = Getdata(soc, ipd, Strt);
                }
                catch (Exception ex)
                {
                    s = ex.Message;
                }
                SocClose(soc);
                if (s != "ok") return s;
            }
            else
            {
                SocClose(soc);
            }

            // АА.КВ.ГГ.ММММ.СССССС.СССССССС.ББББББ.ААААААА

            s = "";
            // The reply is read as ASCII at fixed offsets: 0–4 time, 6–10 date, 11 signal quality,
            // 12–16 satellites, 17–23 standard, 24–25 norm, 26–32 delay and 33–39 difference. It
            // must therefore hold at least 40 bytes, or Substring throws.
            s += "Количество спутников:";
            s += Encoding.ASCII.GetString(b).Substring(12, 5) + ";";                    //АА
            s += "Качество сигнала:";
            s += Encoding.ASCII.GetString(b).Substring(11, 1)+ ";";                     //КВ
            s += "Дата/Время:";
            // The date characters 6–10 come first, then a slash, then the time characters 0–4.
            s += Encoding.ASCII.GetString(b).Substring(6, 5) + "/"+ Encoding.ASCII.GetString(b).Substring(0, 5) + ";";//ГГ,ММММ
            s += "Эталон:";                                                                                                                 
            // Standard, delay and difference arrive as seven fraction digits with "0," put in
            // front, so "1230000" becomes "0,1230000". The norm's two digits become "d,d", so "15"
            // gives "1,5". Every pair, including the last, ends with ';'.
            s += "0," + Encoding.ASCII.GetString(b).Substring(17, 7) + ";";             //СССССС.СССССССС
            s += "Норма:";
            s += Encoding.ASCII.GetString(b).Substring(24, 1) + "," + Encoding.ASCII.GetString(b).Substring(25, 1) + ";";  //ББ.БББББ
            s += "Задержка:";
            s += "0," + Encoding.ASCII.GetString(b).Substring(26, 7) + ";";             //ААААААА
            s += "Разница:";
            s += "0," + Encoding.ASCII.GetString(b).Substring(33, 7) + ";";             //ААААААА

            return s;
        }

        /// <summary>
        /// Получить журнал событий
        /// </summary>
        private static string Getlog(string ip,string path)
        {
            Socket soc;
            // Captured here and set again after a successful write.
            var cur_dir = Directory.GetCurrentDirectory();
            byte[] b;
            IPAddress ipd;
            var s = Prepair(out soc,ip,out ipd);

            if (s != "ok")
            {
                SocClose(soc);
                return s;
            }
            try
            {
                // Unlike in Getparams, a failed exchange here is not retried.
                b = Getdata(soc, ipd, Log);
            }
            catch (Exception ex)
            {
                SocClose(soc);
                return ex.Message;
            }

            SocClose(soc);
            //create log for events
            try
            {
                // The file is overwritten rather than appended, in the system default encoding.
                using (var sw = new StreamWriter(path, false, Encoding.Default))
                {
                    sw.WriteLine("Severity;Name;Source;Details;Time;OffTime");
                    // The reply holds 27 records of 28 bytes, with record j starting at 28*j, and
                    // they are written from j = 26 down to 0. A first byte of 0xFF marks an empty
                    // slot that is skipped.
                    for (var j = 26; j >= 0; j--)
                    {
                        if (b[28 * j] == 0xFF) continue;
                        // Byte 1 of a record is an ASCII alarm code from '1' to '3' that selects
                        // the alarm name.
                        switch (Encoding.ASCII.GetString(b, 28 * j + 1, 1))
                            {
                                case "1":
                                    s = "Отсутствие сигнала GPS";
                                    break;
                                case "2":
                                    s = "Отсутствуют сигналы 10 МГц или 1 PPS от Nimbra 360";
                                    break;
                                case "3":
                                    s = "Значение разницы превышает значение нормы";
                                    break;
                            }
                        // The start time has the day at +3, month at +6, hour at +9 and minute at
                        // +12, and the end time uses the same layout at +17, +20, +23 and +26. The
                        // record has no year, so the current one is used: day "05", month "03",
                        // hour "14" and minute "07" give "<year>-03-05 14:07".
                        var t1 = DateTime.Now.Year.ToString(CultureInfo.InvariantCulture) + "-" + Encoding.ASCII.GetString(b, 28 * j + 6, 2) + "-" + Encoding.ASCII.GetString(b, 28 * j + 3, 2) + " " + Encoding.ASCII.GetString(b, 28 * j + 9, 2) + ":" + Encoding.ASCII.GetString(b, 28 * j + 12, 2);
                        var t2 = DateTime.Now.Year.ToString(CultureInfo.InvariantCulture) + "-" + Encoding.ASCII.GetString(b, 28 * j + 20, 2) + "-" + Encoding.ASCII.GetString(b, 28 * j + 17, 2) + " " + Encoding.ASCII.GetString(b, 28 * j + 23, 2) + ":" + Encoding.ASCII.GetString(b, 28 * j + 26, 2);
                        DateTime t;
                        DateTime tt;
                        // A record is written only when both times parse; otherwise it is skipped
                        // without error.
                        if (DateTime.TryParse(t1, out t) && DateTime.TryParse(t2, out tt))
                        {
                            sw.WriteLine("Alarm" + ';' + s + ";;;" + t1 + ';'+t2);
                        }
                        
                    }
                }
            }
            catch (Exception w)
            {
                // On any write failure the partly written file is deleted and the error is
                // returned.
                if (File.Exists(path)) File.Delete(path);
                return "err:"+w.Message;
            }

            s = "ok";
            Directory.SetCurrentDirectory(cur_dir);
            return s;
        }
        #endregion

        /// <summary>
        ///     Устанавливает параметры на устройстве.
        /// </summary>
        /// <param name="ip">IP-адрес устройства.</param>
        /// <param name="data">
        ///     Строка параметров из 9 цифр.
        /// </param>
        public static string Setparams(string ip, string data)
        {
            Socket soc;
            var send = new byte[9];
            var ret = "err:wrong_input_data:length";
            // Exactly nine characters are required. Each is parsed as a single decimal digit and
            // sent as its numeric value, not its ASCII code, so "123000015" becomes bytes
            // {1,2,3,0,0,0,0,1,5}. A non-digit makes int.Parse throw, and that exception reaches
            // the caller.
            if (data.Length != 9) return ret;
            for (int i = 0; i < 9; i++)
            {
                send[i] = (byte)int.Parse(data.Substring(i, 1));
            }
            IPAddress ipd;
                // From here ret stays "ok" unless preparing or the exchange fails; the content of
                // the device's reply is ignored.
                ret = Prepair(out soc, ip, out ipd);
                if (ret != "ok")
                {
                    SocClose(soc);
                    return ret;
                }

                try
                {
                    Getdata(soc, ipd, send);
                }

                catch(Exception ex)
                {
                   ret = ex.Message;
                }

                SocClose(soc);
            return ret;
        }

        /// <summary>
        /// Не реализовано.
        /// </summary>
        private static string Flush()
        {
            // Holds no state to reset and reports "ok".
            return "ok";
        }



       /// <summary>
       /// Точка входа для вызова из сервера. 
       /// Для метода запуска подпрограммы сервера, в который будет передана ее функция, вызывается эта функция. Дальнейшее выполнение зависит от параметра "func"" и внутренней реализации функции.
        /// </summary>
        /// <param name="func">Имя вызываемой подфункции</param> getstatus/getparams/traphandle/getlog/setparams/flush
        /// <param name="pars">Массив параметров.</param>
        /// <returns>Выходная строка, формат определяется функцией. В случае непредвиденных ситуаций вернет строку формата "err:Сообщение об ошибке"</returns>
        [System.Reflection.Obfuscation(Feature = "DllExport")]
        public static string CallMethod(string func, params string[] pars)
        {

            // Each case catches its own exceptions. Too few entries in pars raise
            // IndexOutOfRangeException, which maps to the arguments_count error, and any other
            // exception becomes "err:" plus its message. getstatus and getparams read pars[0],
            // while getlog and setparams read pars[0] and pars[1].
            switch (func)
            {
                //Проверка предупреждений и ошибок. 
                case "getstatus":
                    try
                    {
                        //Проверяем каждый параметр. Если вышли за норму - возвращаем различного рода ошибки, иначе - "ok".
                        return Getstatus(pars[0]);
                    }
                    catch (Exception ex)
                    {
                        if (ex is IndexOutOfRangeException) return "err:wrong_input_data:arguments_count";
                        return "err:"+ex.Message;
                    }
                //Метод для чтения информационных полей устройства.
                case "getparams":
                    try
                    {
                        //Опрос устройства о его параметрах. 
                        return Getparams(pars[0]); //Get device params.
                    }
                    catch (Exception ex)
                    {
                        if (ex is IndexOutOfRangeException) return "err:wrong_input_data:arguments_count";
                        return "err:" + ex.Message;
                    }
                //Метод для обработки SNMP-ловушки.
                case "traphandle":
                    try
                    {
                        // pars is not read here; the handler receives an empty trap and the
                        // current time.
                        return TrapHandle("",new byte[0], DateTime.Now);
                    }
                    catch (Exception ex)
                    {
                        return "err:" + ex.Message;
                    }
                //Метод для сохранения журнала событий.
                case "getlog":
                    try
                    {
                        return Getlog(pars[0],pars[1]);
                    }
                    catch (Exception ex)
                    {
                        if (ex is IndexOutOfRangeException) return "err:wrong_input_data:arguments_count";
                        return "err:" + ex.Message;
                    }
                //Установка параметров на устройстве.
                case "setparams":
                    try
                    {
                        return Setparams(pars[0],pars[1]);
                    }
                    catch(Exception ex)
                    {
                        if (ex is IndexOutOfRangeException) return "err:wrong_input_data:arguments_count";
                        return "err:" + ex.Message;
                    }

                //Метод для сброса всех внутренних параметров взаимодействия.
                case "flush":
                    try
                    {
                        return Flush();
                    }
                    catch (Exception ex)
                    {
                        return "err:" + ex.Message;
                    }
                // Names are matched case-sensitively against the lowercase labels above.
                default:
                    return "err:Такой функции не существует";
            }
        }
    }
}
