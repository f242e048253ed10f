/*
 * Polls a networked device over SNMP v2c, collects its trap messages, and keeps a
 * semicolon-separated alarm log file for each device. Status and log tables are read with subtree
 * walks in StatusData, and every column lands in its own variable list. Parsed traps are held in a
 * static dictionary keyed by device name, and a per-device Mutex guards it. Getlog walks the
 * device log, and CreateLogs merges those rows with the trap records and the open entries of a
 * temp file, then rewrites both the log and the temp file. CallMethod dispatches by name to these
 * operations, and Flush releases mutexes and deletes temp files.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using DevicesInt;

#endregion

namespace t_vips_analizator
{
	/// <summary>
	/// dll-интерфейс для работы devGameser
	/// </summary>
	public class T_VIPS : IDeviceInterface
	{
		/// <summary>
		/// Функция запроса контроллера устройства
		/// </summary>
		/// <returns> об'ект класса-наследника <see cref="DeviceControl"/></returns>
		public DeviceControl GetController(string ip)
		{
			// The IP is only stored; MyDeviceControl.GetControl later turns it into an http URL.
			return new MyDeviceControl { IpAddress = ip };
		}
		#region Trap's page

		//подклас, описывающий записи в логе
		private class LogRecord
		{
			/// <summary>
			/// These are compared with ordinal string equality against trap Enterprise text and
			/// ObjectId column values, so the text must match exactly, including the leading dot.
			/// </summary>
			public const string UnitAsserted = ".1.3.6.1.4.1.22909.1.1.0.2";//Unit Asserted Trap Type
			public const string UnitCleared = ".1.3.6.1.4.1.22909.1.1.0.3";//Unit Cleared Trap Type
			public const string UnitEvent = ".1.3.6.1.4.1.22909.1.1.0.4";//Unit Event
			/// <summary>
			/// Asserted is the enum default, so a record whose OID matches none of the three
			/// constants stays Asserted. AssertedAndCleared is set when a Cleared arrives for a
			/// RefNumber already held, and it makes CorrectList replace the stored record outright.
			/// </summary>
			public enum ObjectIdType
			{
				Asserted,
				Cleared,
				Event,
				AssertedAndCleared
			}

			/// <summary>
			/// Values are positions in the trap's variable list, not consecutive: for example, the
			/// alarm name is read from variables[3] and the details from variables[9].
			/// </summary>
			public enum LogVar
			{   // порядок потребляемых переменных прерывания
				Severity = 0,
				AlarmName = 3,
				RefNumber = 4,
				SourceText = 8,
				Details = 9
			}

			/// <summary>
			/// Rebuilt by each constructor, so it is filled before TrapHandle looks up severities.
			/// A code outside "1"–"6" throws KeyNotFoundException there.
			/// </summary>
			public static Dictionary<string, string> LogSeverities;
			public string Severity = "";
			public string Name = "";
			public string Source = "";
			public string Details = "";
			public string OnTime = "";
			public string OffTime = "";
			public ObjectIdType RecordType;
            /// <summary>
            /// -1 marks a record whose number was never set; ReadFile drops such records.
            /// </summary>
            public int RefNumber = -1;

			private static void CreateSeverities()
			{
				LogSeverities = new Dictionary<string, string>(6)
				{
					{ "1", "Cleared" },
					{ "2", "Indeterminate" },
					{ "3", "Warning" },
					{ "4", "Minor" },
					{ "5", "Major" },
					{ "6", "Critical" }
				};
			}

			public LogRecord ()
			{
				CreateSeverities();
			}

			public LogRecord (string[] list)
			{
				CreateSeverities();
				CreateFromList(list);
			}

			/// <summary>
			/// Создаёт запись по списку значений
			/// </summary>
			/// <param name="list"></param>
			public void CreateFromList (string[] list)
			{
				// Expects at least seven fields in the temp-file order
				// Severity;Name;Source;Details;OnTime;OffTime;RefNumber, which CreateLogs writes.
				// Fewer fields throw IndexOutOfRangeException, and a non-numeric last field throws
				// FormatException; ReadFile catches both.
				Severity = list[0];
				Name = list[1];
				Source = list[2];
				Details = list[3];
				OnTime = list[4];
				OffTime = list[5];
				RefNumber = Int32.Parse(list[6]);
			}

			/// <summary>
			/// Читает лог-файл и создаёт коллекцию записей
			/// </summary>
			/// <param name="path"></param>
			/// <returns></returns>
			public static Dictionary<int,LogRecord> ReadFile (string path)
			{
                Dictionary<int, LogRecord> records = new Dictionary<int, LogRecord>();
				// A missing temp file is the first-run case and yields an empty dictionary.
				if (!File.Exists(path)) return records;
				try
				{
                    
                    using (StreamReader reader = new StreamReader(path, Encoding.Default))
					{
						while (true)
						{
							var s = reader.ReadLine();
							if (s == null) break;
							var newLogRecord = new LogRecord(s.Split(';'));
                            // Only open alarms are carried over: a closed line such as
                            // "Major;Fan;Unit;;t1;t2;17;" has a non-empty OffTime and is skipped.
                            if (newLogRecord.RefNumber == -1 || 
                               (newLogRecord.OffTime != "")) continue;
                            // A second open line with the same RefNumber makes Add throw
                            // ArgumentException. The catch below then ends reading, and the
                            // records gathered so far are returned.
                            records.Add(newLogRecord.RefNumber, newLogRecord);
						}
					}
				}
				catch (Exception ex)
				{
					// Any read failure overwrites a sibling file named path + "ERROR" with the
					// exception message instead of propagating.
					using (StreamWriter errorWriter = new StreamWriter(path + "ERROR", false, Encoding.Default))
						errorWriter.Write(ex.Message);
				}
                return records;
			}

			/// <summary>
			/// Корректирует список записей по полученному списку
			/// </summary>
			/// <param name="oldList"></param>
			/// <param name="list"></param>
            public static void CorrectList(ref Dictionary<int,LogRecord> oldList, Dictionary<int, LogRecord> list)
			{
                // Keys are RefNumbers. Asserted is added only if absent. Cleared sets the existing
                // entry's OffTime to its own OnTime and is dropped if no entry exists. Event is
                // closed at once (OffTime = OnTime) and added if absent. AssertedAndCleared
                // overwrites whatever is stored.
                foreach (KeyValuePair<int, LogRecord> newLogRecord in list)
				{
                    
					switch (newLogRecord.Value.RecordType)
					{
						case ObjectIdType.Asserted:
							if (!oldList.ContainsKey(newLogRecord.Key)) oldList.Add(newLogRecord.Key, newLogRecord.Value);
							break;
						case ObjectIdType.Cleared:
                            if (oldList.ContainsKey(newLogRecord.Key)) oldList[newLogRecord.Key].OffTime = newLogRecord.Value.OnTime;
							break;
						case ObjectIdType.Event:
							newLogRecord.Value.OffTime = newLogRecord.Value.OnTime;
                            if (!oldList.ContainsKey(newLogRecord.Key)) oldList.Add(newLogRecord.Key, newLogRecord.Value);
							break;
						case ObjectIdType.AssertedAndCleared:
                            oldList[newLogRecord.Key] = newLogRecord.Value;
							break;
					}
				}
			}

			/// <summary>
			/// Возвращает путь к временному файлу, полученному по динамическому
			/// </summary>
			/// <param name="path"></param>
			/// <returns></returns>
			public static string GetTempFilePath (string path)
			{
				// Example: "C:\logs\dev_x_1.log" gives the folder "C:\logs\T_VIPS_temp", which is
				// created if absent, and returns "C:\logs\T_VIPS_temp\dev_1.log". The file name
				// needs at least three '_' parts. Paths are split and joined at the platform's separator.
				string[] pathArr = path.Split(Path.DirectorySeparatorChar);
				string[] inPath = pathArr[pathArr.Length - 1].Split('_');
                // One slot longer than the input so it can hold the temp folder name and the
                // shortened file name.
                string[] pathArrTmp = new string[pathArr.Length + 1];
                string[] tmpFilesPathArr = new string[pathArr.Length];
                pathArr.CopyTo(tmpFilesPathArr, 0);
                pathArr.CopyTo(pathArrTmp, 0);
                // The file name slot is replaced by the folder name, giving the temp directory
                // path.
                tmpFilesPathArr[tmpFilesPathArr.Length - 1] = TempDirName;
				var tmpFilesPathBuilder = new StringBuilder();
				foreach (var s in tmpFilesPathArr)
					tmpFilesPathBuilder.Append(s + Path.DirectorySeparatorChar);
				tmpFilesPathBuilder.Remove(tmpFilesPathBuilder.Length - 1, 1);//убираю последний слэш
                var tmpFilesPath = tmpFilesPathBuilder.ToString();
				if (!Directory.Exists(tmpFilesPath)) Directory.CreateDirectory(tmpFilesPath);

                pathArrTmp[pathArrTmp.Length - 2] = TempDirName;
                // inPath[2] still carries the extension, so the middle part is the only one
                // dropped.
                pathArrTmp[pathArrTmp.Length - 1] = inPath[0]+"_"+inPath[2];
				var tmpPathBuilder = new StringBuilder();
                foreach (var s in pathArrTmp)
					tmpPathBuilder.Append(s + Path.DirectorySeparatorChar);
				tmpPathBuilder.Remove(tmpPathBuilder.Length - 1, 1);//убираю последний слэш
				return tmpPathBuilder.ToString();
			}

			/// <summary>
			/// Возвращает имя устройства из полного пути
			/// </summary>
			/// <param name="path"></param>
			/// <returns></returns>
			public static string GetDeviceNameFromPath (string path)
			{
				// Example: "C:\logs\dev_x_1.log" gives "dev_1". This name keys _recordsFromTraps
				// and _trapsMtx, so trap handling must pass the same form for records to meet. A
				// file name with fewer than three '_' parts throws IndexOutOfRangeException.
				var fileInfo = new FileInfo(path);
				var fileName = fileInfo.Name;
				var fileNameArr = fileName.Split('_');
				var deviceType = fileNameArr[0];
				var numberWithExtension = fileNameArr[2];
				var numberArr = numberWithExtension.Split('.');
				var deviceNumber = numberArr[0];
				return deviceType + "_" + deviceNumber;
			}

			/// <summary>
			/// Emits six fields with a trailing ';' and leaves out RefNumber; CreateLogs appends
			/// the number itself for the temp file. Callers hold a LogRecord-typed value, so this
			/// method is the one that runs.
			/// </summary>
			public string ToString ()
			{
				return Severity + ";" + Name + ";" + Source + ";" + Details + ";" + OnTime + ";" + OffTime + ";";
			}
		}
		//имя временной директории
		private const string TempDirName = "T_VIPS_temp";

		//хранит названия временных файлов, созданных при GetLog, что бы их потом удалить
		private static readonly List<string> _tempFiles = new List<string>();

		//ключ - тип устройства и его номер; значение - коллекция вхождений в лог
		private static Dictionary<string, Dictionary<int, LogRecord>> _recordsFromTraps =
			new Dictionary<string, Dictionary<int, LogRecord>>();

		//ключ - тип устройства и его номер; значение - объект синхронизации
		private static Dictionary<string, Mutex> _trapsMtx = new Dictionary<string, Mutex>();

		/// <summary>
		/// SNMP polling helpers. Each Prepair method pairs column OIDs with one list per column,
		/// and GetData fills those lists in the same order.
		/// </summary>
		public static class StatusData
		{
			/// <summary>
			/// Community string sent with every walk.
			/// </summary>
			private const string Community = "public";

			/// <summary>
			/// Per-walk timeout in milliseconds, passed to Messenger.Walk on each attempt.
			/// </summary>
			private static int _timeout = 800;

			public static int Timeout
			{
				get { return _timeout; }
				set { _timeout = value; }
			}

			/// <summary>
			/// The lists start empty, so the first walked row is at index 0. Getstatus reads list 0
			/// as the severity code, and lists 1, 2 and 3 as text columns.
			/// </summary>
			private static void PrepairForVars(out List<ObjectIdentifier> Params, out List<Variable>[] vars)
			{
				Params = new List<ObjectIdentifier>(4)
					{
						new ObjectIdentifier("1.3.6.1.4.1.22909.1.1.1.20.1.5"),
						new ObjectIdentifier("1.3.6.1.4.1.22909.1.1.1.20.1.4"),
						new ObjectIdentifier("1.3.6.1.4.1.22909.1.1.1.20.1.8"),
						new ObjectIdentifier("1.3.6.1.4.1.22909.1.1.1.20.1.9")
					};
				vars = new List<Variable>[4];
				for (var i = 0; i < vars.Length; i++)
				{
					vars[i] = new List<Variable>();
				}
			}

			/// <summary>
			/// Each list is seeded with a placeholder whose data is a field label, so walked rows
			/// start at index 1. Getlog switches on the label at [i][0], so a column can move in
			/// this list as long as its label still matches a case there.
			/// </summary>
			private static void PrepairForLogs(out List<ObjectIdentifier> Params, out List<Variable>[] vars)
			{
				Params = new List<ObjectIdentifier>(7)
					{
						new ObjectIdentifier("1.3.6.1.4.1.22909.1.1.1.21.1.3"),
						new ObjectIdentifier("1.3.6.1.4.1.22909.1.1.1.21.1.6"),
						new ObjectIdentifier("1.3.6.1.4.1.22909.1.1.1.21.1.11"),
						new ObjectIdentifier("1.3.6.1.4.1.22909.1.1.1.21.1.13"),
						new ObjectIdentifier("1.3.6.1.4.1.22909.1.1.1.21.1.14"),
						new ObjectIdentifier("1.3.6.1.4.1.22909.1.1.1.21.1.2"),
						new ObjectIdentifier("1.3.6.1.4.1.22909.1.1.1.21.1.7")
					};
				vars = new List<Variable>[7];
				for (var i = 0; i < vars.Length; i++)
				{
					vars[i] = new List<Variable>();
				}
				// Labels must match the case strings in Getlog exactly.
				vars[0].Add(new Variable(Params[0], new OctetString("Severity")));
				vars[1].Add(new Variable(Params[1], new OctetString("Name")));
				vars[2].Add(new Variable(Params[2], new OctetString("Source")));
				vars[3].Add(new Variable(Params[3], new OctetString("Details")));
				vars[4].Add(new Variable(Params[4], new OctetString("Time")));
				vars[5].Add(new Variable(Params[5], new OctetString("ObjectId")));
				vars[6].Add(new Variable(Params[6], new OctetString("RefNumber")));
			}
			
			/// <summary>
			/// Walks each column OID into vars[i] in turn. A column that fails three times makes
			/// this stop walking and append a marker variable with OID "1.3" to vars[0]. Callers
			/// test for the ".1.3" text: Getstatus at [0][0] and Getlog at [0][1].
			/// </summary>
			private static List<Variable>[] GetData (string ip, IEnumerable<ObjectIdentifier> Params, List<Variable>[] vars)
			{
				var targetEndPoint
						= new IPEndPoint(IPAddress.Parse(ip), 161);
				var i = 0; //счётчик массива vars
				try
				{
					foreach (var parametr in Params)//перебор полученных идентификаторов
					{
						int count = 4;
						// count goes 3, 2, 1 over three attempts. After a success the break leaves
						// it at 1 or more, and after three timeouts it reaches 0.
						while ((count = count - 1) > 0)//опрашиваю устройство до 3 раз
						{
							try
							{
								// WithinSubtree appends every variable under the column OID, so
								// each list gets one entry per table row.
								Messenger.Walk(
								VersionCode.V2, //опрашивать будем по протоколу SNMP version 2c
								targetEndPoint,
								new OctetString(Community),
								parametr,
								vars[i],
								_timeout,
								WalkMode.WithinSubtree);
								break;
							}
							catch (Lextm.SharpSnmpLib.Messaging.TimeoutException) { }
							catch(IndexOutOfRangeException){ }
						}
						if (count == 0)//если ни разу не получилось подключиться к устройству
                        {
							vars[0].Add(new Variable(new ObjectIdentifier("1.3")));//добавляю служебные значения
							break;
						}
						i++;
					}
				}
				catch (IndexOutOfRangeException) { }
				return vars;
			}

			/// <summary>
			/// Запрашивает у устройства значения, описывающие его состояние
			/// </summary>
			/// <param name="ip"></param>
			/// <returns></returns>
			public static List<Variable>[] GetVariables (string ip)
			{
				List<ObjectIdentifier> Params;
				List<Variable>[] vars;
				PrepairForVars(out Params, out vars);
				return GetData(ip, Params, vars);
			}

			public static List<Variable>[] GetLog (string ip)
			{
				List<ObjectIdentifier> Params;
				List<Variable>[] vars;
				PrepairForLogs(out Params, out vars);
				return GetData(ip, Params, vars);
			}

			/// <summary>
			/// Создаёт массив с индексами коррекции порядка значений
			/// </summary>
			/// <param name="varList"></param>
			/// <param name="corList"></param>
			/// <returns></returns>
			public static int CreateCorrectionIndexes (List<Variable>[] varList, out int[] corList)
			{
				corList = new int[varList.Length];
				string idString = varList[0][1].Id.ToString();
				string[] strSplit = idString.Split('.');
				// Unlike the later columns, the first uses Int32.Parse, so a non-numeric suffix
				// here throws instead of returning -1.
				corList[0] = Int32.Parse(strSplit[strSplit.Length - 1]);
				int s_min = corList[0];
				int s_max = corList[0];//нахожу первый элемент
				for (int i = 1; i < varList.Length; i++)
				{
					idString = varList[i][1].Id.ToString();
					strSplit = idString.Split('.');
					if (!Int32.TryParse(strSplit[strSplit.Length - 1], out corList[i])) return -1;
					if (corList[i] > s_max) s_max = corList[i];
					if (corList[i] < s_min) s_min = corList[i];
				}
				int result = s_max - s_min;
				for (int i = 0; i < corList.Length; i++)
				{
					corList[i] = s_max - corList[i];
				}
				return result;
			}
		}

		/// <summary>
		/// Обрабатывает приходящие трапы
		/// </summary>
		/// <param name="devName"></param>
		/// <param name="serializedTrap"></param>
		/// <param name="date"></param>
		/// <returns></returns>
		public string TrapHandle (string devName, byte[] serializedTrap, DateTime date)
		{
			// Any exception from deserialization becomes "err:wrong_input_data: serializedTrap";
			// exceptions from the overload below are not caught here.
			TrapV2Message trap;
			try
			{
				trap = MySerializer.Deserialize<TrapV2Message>(serializedTrap, false);
			}
			catch (Exception) { return "err:wrong_input_data: serializedTrap"; }
			//вытаскиваю данные
            return TrapHandle(devName, trap, date);
		}

		/// <summary>
		/// Builds one LogRecord from the trap and stores it under the device's mutex. It returns
		/// "ok", or "serr:" with the message if storing fails. Severity and RefNumber parsing
		/// happen before the mutex is taken, so their exceptions reach the caller.
		/// </summary>
		private static string TrapHandle (string devName, TrapV2Message trap, DateTime date)
		{
			var logR = new LogRecord();
			var objectIdType = trap.Enterprise.ToString();
			//трап содержит переменные в определённой последовательности
			IList<Variable> variables = trap.Scope.Pdu.Variables;
			var sb = new StringBuilder();
			// Fields are not zero-padded: a time of 9:05:03 becomes "9:5:3", the same format
			// Getlog produces.
			sb.Append(date.Year.ToString(CultureInfo.InvariantCulture) + "-" +
						date.Month.ToString(CultureInfo.InvariantCulture) + "-" +
						date.Day.ToString(CultureInfo.InvariantCulture) + " " +
						date.Hour.ToString(CultureInfo.InvariantCulture) + ":" +
						date.Minute.ToString(CultureInfo.InvariantCulture) + ":" +
						date.Second.ToString(CultureInfo.InvariantCulture));
			logR.Severity = LogRecord.LogSeverities[variables[(int)LogRecord.LogVar.Severity].Data.ToString()];
			logR.Name = variables[(int)LogRecord.LogVar.AlarmName].Data.ToString();
			logR.Source = variables[(int)LogRecord.LogVar.SourceText].Data.ToString();
			logR.Details = variables[(int)LogRecord.LogVar.Details].Data.ToString();
			logR.RefNumber = Int32.Parse(variables[(int)LogRecord.LogVar.RefNumber].Data.ToString());
			logR.OnTime = sb.ToString();
			if (String.Compare(objectIdType, LogRecord.UnitAsserted, StringComparison.Ordinal) == 0)
			{
				logR.RecordType = LogRecord.ObjectIdType.Asserted;
			}
			else if (String.Compare(objectIdType, LogRecord.UnitCleared, StringComparison.Ordinal) == 0)
			{
				logR.RecordType = LogRecord.ObjectIdType.Cleared;
			}
			else if (String.Compare(objectIdType, LogRecord.UnitEvent, StringComparison.Ordinal) == 0)
			{
				logR.RecordType = LogRecord.ObjectIdType.Event;
			}
			// The lock only makes creation of each device's mutex happen once. Waiting happens
			// outside it, so devices do not block one another, and CreateLogs waits on the same
			// mutex.
			lock (_trapsMtx) if (!_trapsMtx.ContainsKey(devName)) _trapsMtx.Add(devName, new Mutex());
			_trapsMtx[devName].WaitOne();
			try
			{
				if (!_recordsFromTraps.ContainsKey(devName)) _recordsFromTraps.Add(devName, new Dictionary<int,LogRecord>());
				// A Cleared trap for a held RefNumber closes that record and marks it
				// AssertedAndCleared, so CorrectList later overwrites the temp-file entry with the
				// closed one. An unmatched Cleared is kept as Cleared, and CorrectList uses it
				// only to close a matching temp-file record.
				if (logR.RecordType == LogRecord.ObjectIdType.Cleared)
				{
					if (_recordsFromTraps[devName].ContainsKey(logR.RefNumber))
					{
						_recordsFromTraps[devName][logR.RefNumber].OffTime = logR.OnTime;
						_recordsFromTraps[devName][logR.RefNumber].RecordType = LogRecord.ObjectIdType.AssertedAndCleared;
					}
					else
					{
						_recordsFromTraps[devName].Add(logR.RefNumber, logR);
					}
				}
				else
				{
                    // For Asserted and Event, the first record per RefNumber wins and later
                    // duplicates are ignored.
                    if (!_recordsFromTraps[devName].ContainsKey(logR.RefNumber)) _recordsFromTraps[devName].Add(logR.RefNumber, logR);
				}
			}
			catch (Exception e) { return "serr:" + e.Message; }
			finally { _trapsMtx[devName].ReleaseMutex(); }
			return "ok";
		}

		#endregion

		#region Main logic

		string IDeviceInterface.Getlog(string ip, string logFilePath)
		{
			return Getlog(ip, logFilePath);
		}

		/// <summary>
		/// Walks the device log table and turns each aligned row into a LogRecord keyed by
		/// RefNumber. CreateLogs then merges these with pending trap records and the temp file, and
		/// writes both files. It returns "ok", or an "err:" string on a missing connection, bad
		/// data or an exception.
		/// </summary>
		private static string Getlog(string ip, string logFilePath)
		{
			// Both helpers need a file name with at least three '_' parts, or they throw before
			// any SNMP traffic.
			var tempFilePath = LogRecord.GetTempFilePath(logFilePath);
			var devName = LogRecord.GetDeviceNameFromPath(logFilePath);
			var recordsFromTemp = new Dictionary<int, LogRecord>();
			// Saved so the finally block can restore the process's current directory.
			var curDir = Environment.CurrentDirectory;
			var varList = StatusData.GetLog(ip);
			// Column 0 holding only its label means the device returned no log rows; nothing is
			// written.
			if (varList[0].Count() < 2) return "ok";//устройство выключено
			// Even without a connection, CreateLogs is called without device records so that
			// pending trap records still reach the files.
			if (varList[0][1].Id.ToString() == ".1.3")
			{
				//нет соединения с устройством
				CreateLogs(logFilePath, devName, tempFilePath);
				return "err:Нет связи с устройством";
			}
			int[] corIndexes;
			int CIStatus = StatusData.CreateCorrectionIndexes(varList, out corIndexes);
            if (CIStatus < 0)
            {
                CreateLogs(logFilePath, devName, tempFilePath);
                return "err:Получен некорректный ответ от устройства";//неправильные данные
            }
			try
			{
				// The bound leaves out the last CIStatus rows so that offset columns stay in
				// range. Example: label plus 10 rows (Count 11) and CIStatus 2 give j = 1..8. When
				// the log file does not exist, j starts at 0, and that pass reads and stores
				// nothing.
				for (int j = (File.Exists(logFilePath))?1:0; j < varList[0].Count - CIStatus; j++)//выхожу за рамки числа вхождений в лог - 1
				{
					var newRecord = new LogRecord();
					// If a column list is shorter, the ArgumentOutOfRangeException of its indexer
					// breaks out of the field loop. The record then keeps the fields read so far.
					for (int i = 0; i < varList.Count(); i++)//выхожу за рамки числа полей в записи лога в том случае, если на устройстве отключены показываемые поля
					{
						try
						{
							if (j != 0)
							{
								// The field is chosen by the column's label at index 0, not by the
								// column's position.
								switch (varList[i][0].Data.ToString())
								{
                                    case "Time":
										// Bytes 2 and 3 are swapped before BitConverter, so on a
										// little-endian machine the year is b[2]*256 + b[3], for
										// example 1 and 2 give 258. Bytes 4 to 8 are month, day,
										// hour, minute and second. Out-of-range values make
										// DateTime throw ArgumentOutOfRangeException; the filter
										// below does not match it, so the outer catch returns an
										// error.
										byte[] b = varList[i][j + corIndexes[i]].Data.ToBytes();
										byte[] yearBytes = new[] { b[3], b[2] };
										var dt = new DateTime(BitConverter.ToInt16(yearBytes, 0), b[4], b[5], b[6], b[7], b[8]);
										var sb = new StringBuilder();
										sb.Append(dt.Year.ToString(CultureInfo.InvariantCulture) + "-" + dt.Month.ToString(CultureInfo.InvariantCulture) +
														 "-" + dt.Day.ToString(CultureInfo.InvariantCulture) + " " + dt.Hour.ToString(CultureInfo.InvariantCulture) +
														 ":" + dt.Minute.ToString(CultureInfo.InvariantCulture) + ":" + dt.Second.ToString(CultureInfo.InvariantCulture));
										newRecord.OnTime = sb.ToString();
										break;
									case "ObjectId":
										// Three independent checks. If none matches, the record
										// keeps the default Asserted type.
										if (String.Compare(varList[i][j + corIndexes[i]].Data.ToString(), LogRecord.UnitAsserted, StringComparison.Ordinal) == 0)
										{
											newRecord.RecordType = LogRecord.ObjectIdType.Asserted;
										}
										if (String.Compare(varList[i][j + corIndexes[i]].Data.ToString(), LogRecord.UnitCleared, StringComparison.Ordinal) == 0)
										{
											newRecord.RecordType = LogRecord.ObjectIdType.Cleared;
										}
										if (String.Compare(varList[i][j + corIndexes[i]].Data.ToString(), LogRecord.UnitEvent, StringComparison.Ordinal) == 0)
										{
											newRecord.RecordType = LogRecord.ObjectIdType.Event;
										}
										break;
									case "Severity":
										string sev = "";
										// An unknown code leaves Severity as an empty string.
										switch (varList[i][j + corIndexes[i]].Data.ToString())
                                        {
                                            case "1":
                                                sev = "Cleared";
                                                break;
                                            case "2":
                                                sev = "Indeterminate";
                                                break;
                                            case "3":
                                                sev = "Warning";
                                                break;
                                            case "4":
                                                sev = "Minor";
                                                break;
                                            case "5":
                                                sev = "Major";
                                                break;
                                            case "6":
                                                sev = "Critical";
                                                break;
                                        }
                                        newRecord.Severity = sev;
                                        break;
									case "Name":
										newRecord.Name = varList[i][j + corIndexes[i]].Data.ToString();
										break;
									case "Source":
										newRecord.Source = varList[i][j + corIndexes[i]].Data.ToString();
										break;
									case "Details":
										newRecord.Details = varList[i][j + corIndexes[i]].Data.ToString();
										break;
									case "RefNumber":
										// A non-numeric value throws FormatException, which the
										// outer catch turns into an "err:" result.
										newRecord.RefNumber = Int32.Parse(varList[i][j + corIndexes[i]].Data.ToString());
										break;
								}
							}
						}
						catch (IndexOutOfRangeException) { break; }
						catch (ArgumentOutOfRangeException) when (j + corIndexes[i] >= varList[i].Count) { break; }
					}
					if (j != 0)
					{
                        // Same merge rules as TrapHandle: a Cleared row closes an earlier row with
                        // its RefNumber and marks it AssertedAndCleared; otherwise the first row
                        // per RefNumber is kept.
                        if (newRecord.RecordType == LogRecord.ObjectIdType.Cleared)
						{
                            if (recordsFromTemp.ContainsKey(newRecord.RefNumber))
							{
								recordsFromTemp[newRecord.RefNumber].OffTime = newRecord.OnTime;
								recordsFromTemp[newRecord.RefNumber].RecordType = LogRecord.ObjectIdType.AssertedAndCleared;
							}
							else
							{
								recordsFromTemp.Add(newRecord.RefNumber, newRecord);
							}
						}
						else
						{
                            if (!recordsFromTemp.ContainsKey(newRecord.RefNumber))
							{
                                recordsFromTemp.Add(newRecord.RefNumber, newRecord);
							}
						}
					}
				}
                CreateLogs(logFilePath, devName, tempFilePath, recordsFromTemp);
			}
            catch (IndexOutOfRangeException) { }
            catch (Exception e) { return "err:" + e.Message + ": " + devName; }
			finally
            {
				Environment.CurrentDirectory = curDir;
			}
			return "ok";
		}

		/// <summary>
		/// Создаёт файлы логов
		/// </summary>
		/// <param name="logFilePath"></param>
		/// <param name="devName"></param>
		/// <param name="tempFilePath"></param>
		/// <param name="records"></param>
		private static void CreateLogs(string logFilePath , string devName, string tempFilePath,  Dictionary<int, LogRecord> records=null)
		{
			bool recordFromTrapIncluded = false;
			Dictionary<int, LogRecord> recordsFromTemp = LogRecord.ReadFile(tempFilePath);
            lock (_trapsMtx) if (!_trapsMtx.ContainsKey(devName)) _trapsMtx.Add(devName, new Mutex());
			_trapsMtx[devName].WaitOne();
            try
            {
                if (_recordsFromTraps.ContainsKey(devName))
                {
                    if (_recordsFromTraps[devName].Any())
                    {
                        recordFromTrapIncluded = true;
                        LogRecord.CorrectList(ref recordsFromTemp, _recordsFromTraps[devName]);
                        // Cleared after merging so each trap record is written only once.
                        _recordsFromTraps[devName].Clear();
                    }
                }
			}
			finally { _trapsMtx[devName].ReleaseMutex(); }
			
			if (records != null) LogRecord.CorrectList(ref recordsFromTemp, records);
			else
			{
				// Getlog passes no records on connection or data errors, so the files are
				// rewritten only if trap records arrived.
				if (!recordFromTrapIncluded) return;
			}

			using (StreamWriter outfile = new StreamWriter(logFilePath, false, Encoding.Default))
			{
				// The header has six columns to match LogRecord.ToString; RefNumber appears only
				// in the temp file.
				outfile.WriteLine("Severity;Name;Source;Details;Time;OffTime");
                foreach (var rec in recordsFromTemp)
				{
					outfile.WriteLine(rec.Value.ToString());
				}
			}
			// Registered so Flush can delete it later.
			if (!_tempFiles.Contains(tempFilePath)) _tempFiles.Add(tempFilePath);
			using (StreamWriter outfile = new StreamWriter(tempFilePath, false, Encoding.Default))
			{
				foreach (var rec in recordsFromTemp)
				{
					// Appending RefNumber gives the seven fields CreateFromList reads, for example
					// "Major;Fan;Unit;;t1;;17;".
					outfile.WriteLine(rec.Value.ToString() + rec.Value.RefNumber + ";");
				}
			}
		}

		string IDeviceInterface.Getstatus(string ip)
		{
			return Getstatus(ip);
		}

		/// <summary>
		/// Builds one entry per active row of the status table: severity name, ":", column 2 text,
		/// " - ", column 1 text, then ". " and the details when present, ending with ";". Example:
		/// code "5", "PSU", "Fault" and empty details give "Major:PSU - Fault;". Entries are
		/// concatenated with no other separator.
		/// </summary>
		private static string Getstatus(string ip)
		{
			var varList = StatusData.GetVariables(ip);
			// An empty severity column means no active rows.
			if (varList[0].Count == 0)
			{
				//нет ошибок
				return "ok";
			}
			// The GetData marker: status lists start empty, so the marker sits at index 0 when the
			// first column failed.
			if (varList[0][0].Id.ToString() == ".1.3")
			{
				//нет соединения с устройством
				return "err:no_cnnctn";
			}
			int len = varList[0].Count;
			if(len<1)
			{
				return "ok";
			}
			var sb = new StringBuilder();
			for (int i = 0; i < len; i++)
			{
				var comp = new StringBuilder();
				string severity;

				try
				{
					switch (varList[0][i].Data.ToString())
					{
						case "1":
							severity = "Cleared";
							break;
						case "2":
							severity = "Indeterminate";
							break;
						case "3":
							severity = "Warning";
							break;
						case "4":
							severity = "Minor";
							break;
						case "5":
							severity = "Major";
							break;
						case "6":
							severity = "Critical";
							break;
						default:
							// An unknown severity code ends the whole call with this error rather
							// than skipping the row.
							return "err:Ошибка определения приоритета ошибки";
					}
					comp.Append(severity + ":");
					comp.Append(varList[2][i].Data.ToString() + " - ");
					string details = varList[3][i].Data.ToString();
					if (details.Length < 1)
					{
						comp.Append(varList[1][i].Data.ToString() + ";");
					}
					else
					{
						comp.Append(varList[1][i].Data.ToString() + ". ");
						comp.Append(details + ";");
					}
				}
				catch (Exception)
				{
					// Any other failure in a row, such as a shorter column, drops only that row.
					continue;
				}
				sb.Append(comp);
			}
			return sb.ToString();
		}

		string IDeviceInterface.Getparams(string ip)
		{
			return Getparams(ip);
		}

		public static string Getparams(string ip)
		{
			return "not_implemented";
		}

		/// <summary>
		/// Closes and forgets every device mutex, then deletes each registered temp file and the
		/// directory of the first one. Directory.Delete is non-recursive and throws if files
		/// remain. On the first failure the error is returned and _tempFiles is left as it was.
		/// </summary>
		private static string Flush()
		{
            if (_trapsMtx.Count > 0)
			{
                foreach (var mut in _trapsMtx)
				{
					mut.Value.Close();
				}
				_trapsMtx.Clear();
			}
			var sb = new StringBuilder();
			if (_tempFiles.Count > 0)
			{
				foreach (var tempFile in _tempFiles)
				{
					try
					{
						if (File.Exists(tempFile)) File.Delete(tempFile);
						sb.AppendLine(tempFile);
					}
					catch (Exception e)
					{
						return "err:" + e.Message;
					}
				}
				try
				{
					if (Directory.Exists(new FileInfo(_tempFiles[0]).Directory.ToString())) 
						Directory.Delete(new FileInfo(_tempFiles[0]).Directory.ToString());
				}
				catch (Exception e)
				{
					return "err:" + e.Message + ": " + (new FileInfo(_tempFiles[0])).Directory.Name;
				}
				_tempFiles.Clear();
			}
			return "ok";
		}
        

        /// <summary>
        /// Entry point by function name. It first requires SharpSnmpLib.dll in one of two paths
        /// relative to the current directory. An IndexOutOfRangeException from reading pars is
        /// reported as a wrong argument count, and other exceptions as "err:" plus the message.
        /// Names are matched exactly and in lower case.
        /// </summary>
        [Obfuscation(Feature = "DllExport")]
		public static string CallMethod (string func, params object[] pars)
		{
            if (!(File.Exists(@"Resources\Libs\SharpSnmpLib.dll")) && !(File.Exists(@"SharpSnmpLib.dll")))
            {
                return "err:Библиотека SharpSnmpLib.dll не найдена";
            }
			switch (func)
			{
				case "getstatus":
					try
					{
						return Getstatus(pars[0].ToString());
					}
					catch (Exception e)
					{
                        if (e is IndexOutOfRangeException) return "err:Неверное количество аргументов";
						return "err:" + e.Message;
					}
				case "getparams":
					try
					{
						return Getparams(pars[0].ToString());
					}
					catch (Exception e)
					{
						if (e is IndexOutOfRangeException) return "err:Неверное количество аргументов";
						return "err:" + e.Message;
					}
				case "traphandle":
					try
					{
                        // Unlike the public TrapHandle, this takes an already deserialized
                        // TrapV2Message. A wrong type becomes null through "as" and fails inside
                        // TrapHandle, and a non-DateTime third argument throws
                        // InvalidCastException; both are reported through the catch.
                        return TrapHandle(pars[0] as string, pars[1] as TrapV2Message,
                                (DateTime)pars[2]);
					}
					catch (Exception e)
					{
                        if (e is IndexOutOfRangeException) return "err:Неверное количество аргументов";
						return "err:" + e.Message;
					}
				case "getlog":
					try
					{
						return Getlog(pars[0] as string, pars[1] as string);
					}
					catch (Exception e)
					{
                        if (e is IndexOutOfRangeException) return "err:Неверное количество аргументов";
						return "err:" + e.Message;
					}
				case "flush":
					try
					{
						return Flush();
					}
					catch (Exception e)
					{
						return "err:" + e.Message;
					}
			}
			return "err:Такой функции не существует";
		}
		#endregion

		/// <summary>
		/// Device control of the WWW kind whose control object is the device's http URL.
		/// </summary>
		private class MyDeviceControl : DeviceControl
		{
			public string IpAddress { get; set; }

			public override ControlType GetControlType
			{
				get { return ControlType.WWW; }
			}

			/// <summary>
			/// The culture argument is ignored; the URL is always built from IpAddress alone.
			/// </summary>
			public override object GetControl(CultureInfo cultureInfo = null)
			{
				return @"http://" + IpAddress + "/";
			}

			// Блок для Главного окна
			public override string ShowControl()
			{
				// The same fixed string is returned by GetParametersString and SetParameter.
				return "nthng_t_d_hr";
			}

			// Блок для Редактора устройств
			public override List<ParamInfo> GetParametersList()
			{
				// Callers receive null rather than an empty list.
				return null;
			}
			public override string GetParametersString()
			{
				return "nthng_t_d_hr";
			}
			public override string SetParameter(string paramName, string paramValue)
			{
				return "nthng_t_d_hr";
			}
		}
	}
}
