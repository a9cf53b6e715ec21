// Stand-in for the device SDK's interop library (Interop.zkemkeeper.dll) and the device behind it:
// each CZKEMClass object holds one device in memory. Only the members that CZKEM calls, and Punch.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace zkemkeeper
{
    public interface IZKEM { }

    public class CZKEMClass : IZKEM
    {
        // Manipulation codes of the operation records.
        public const int OpSetUser = 1, OpDeleteUser = 2, OpClearAdministrators = 3, OpSetTime = 4, OpClearGLog = 5;

        class User { public string Enroll, Name, Password, Card; public int Privilege; public bool Enabled; }
        // An attendance record, or an operation record: Machine, Manipulation and the Enroll it touched.
        class Record { public string Enroll; public int Verify, InOut, WorkCode, Machine, Manipulation; public DateTime Time; }

        Dictionary<string, User> users = new Dictionary<string, User>();
        Dictionary<(string, int), (int Flag, string Data)> fingers = new Dictionary<(string, int), (int, string)>();
        Dictionary<(string, int), string> faces = new Dictionary<(string, int), string>();
        Dictionary<int, string> timeZones = new Dictionary<int, string>(), userTimeZones = new Dictionary<int, string>();
        Dictionary<string, string> options = new Dictionary<string, string>();
        Dictionary<int, int> info = new Dictionary<int, int>();
        List<Record> records = new List<Record>(), operations = new List<Record>();
        Queue<User> userReads = new Queue<User>();
        Queue<Record> recordReads = new Queue<Record>(), operationReads = new Queue<Record>();
        TimeSpan clockOffset;
        bool connected, enabled = true;
        int error, daylightSupport;
        string card = "", daylightBegin, daylightEnd;

        DateTime Now => DateTime.Now + clockOffset;

        /// <summary>
        /// A call refused for want of a connection always leaves -1 here and every other refusal
        /// leaves -2 through Done, whatever the cause, while the SDK's GetLastError reports
        /// distinct codes for distinct causes of failure.
        /// </summary>
        bool Online()
        {
            if (!connected) error = -1;
            return connected;
        }

        bool Done(bool ok)
        {
            error = ok ? 0 : -2;
            return ok;
        }

        // Changes the device when connected and the arguments are valid.
        bool Change(bool valid, Action change)
        {
            if (!Online()) return false;
            if (valid) change();
            return Done(valid);
        }

        bool Apply(Action change) => Change(true, change);

        bool Log(int machine, int manipulation, string enroll)
        {
            operations.Add(new Record { Machine = machine, Manipulation = manipulation, Enroll = enroll, Time = Now });
            return Done(true);
        }

        static void Split(DateTime time, out int year, out int month, out int day, out int hour, out int minute, out int second)
        {
            year = time.Year; month = time.Month; day = time.Day;
            hour = time.Hour; minute = time.Minute; second = time.Second;
        }

        static bool TryTime(string text, out DateTime time) =>
            DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time);

        /// <summary>
        /// Opens no connection in this stub: it only checks for a non-empty address and a positive
        /// port, whereas the SDK's Connect_Net connects to the device over the network.
        /// </summary>
        public bool Connect_Net(string IPAdd, int Port)
        {
            connected = !string.IsNullOrEmpty(IPAdd) && Port > 0;
            error = connected ? 0 : -1;
            return connected;
        }

        public void Disconnect() => connected = false;

        public void GetLastError(ref int dwErrorCode) => dwErrorCode = error;

        public bool GetDeviceTime(int dwMachineNumber, ref int dwYear, ref int dwMonth, ref int dwDay, ref int dwHour, ref int dwMinute, ref int dwSecond)
        {
            if (!Online()) return false;
            Split(Now, out dwYear, out dwMonth, out dwDay, out dwHour, out dwMinute, out dwSecond);
            return Done(true);
        }

        /// <summary>
        /// Keeps only an offset from the PC's clock, so the stub's time runs on with the PC's
        /// clock, whereas the SDK sets the device's own clock.
        /// </summary>
        public bool SetDeviceTime2(int dwMachineNumber, int dwYear, int dwMonth, int dwDay, int dwHour, int dwMinute, int dwSecond)
        {
            if (!Online()) return false;
            try { clockOffset = new DateTime(dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond) - DateTime.Now; }
            catch (ArgumentOutOfRangeException) { return Done(false); }
            return Log(dwMachineNumber, OpSetTime, "");
        }

        public bool SetDaylight(int dwMachineNumber, int Support, string BeginTime, string EndTime) =>
            Apply(() => { daylightSupport = Support; daylightBegin = BeginTime; daylightEnd = EndTime; });

        public bool SetStrCardNumber(string ACardNumber) => Apply(() => card = ACardNumber);

        public bool GetStrCardNumber(out string ACardNumber)
        {
            ACardNumber = card;
            return Online() && Done(true);
        }

        public bool SSR_SetUserInfo(int dwMachineNumber, string dwEnrollNumber, string Name, string Password, int Privilege, bool Enabled) =>
            Change(!string.IsNullOrEmpty(dwEnrollNumber),
                () => users[dwEnrollNumber] = new User { Enroll = dwEnrollNumber, Name = Name, Password = Password, Privilege = Privilege, Enabled = Enabled, Card = card })
            && Log(dwMachineNumber, OpSetUser, dwEnrollNumber);

        // Enroll numbers in numeric order: shorter first, then by text.
        public bool ReadAllUserID(int dwMachineNumber) =>
            Apply(() => userReads = new Queue<User>(users.Values.OrderBy(u => u.Enroll.Length).ThenBy(u => u.Enroll, StringComparer.Ordinal)));

        public bool SSR_GetAllUserInfo(int dwMachineNumber, out string dwEnrollNumber, out string Name, out string Password, out int Privilege, out bool Enabled)
        {
            bool found = Online() && Done(userReads.Count > 0);
            User user = found ? userReads.Dequeue() : new User { Card = card };
            dwEnrollNumber = user.Enroll; Name = user.Name; Password = user.Password; Privilege = user.Privilege; Enabled = user.Enabled;
            card = user.Card;
            return found;
        }

        public bool SSR_DeleteEnrollDataExt(int dwMachineNumber, string dwEnrollNumber, int dwBackupNumber)
        {
            if (!Online()) return false;
            if (dwBackupNumber >= 0 && dwBackupNumber <= 9) return Done(fingers.Remove((dwEnrollNumber, dwBackupNumber)));
            if (dwBackupNumber != 12 || !users.Remove(dwEnrollNumber)) return Done(false);
            foreach (var key in fingers.Keys.Where(k => k.Item1 == dwEnrollNumber).ToList()) fingers.Remove(key);
            foreach (var key in faces.Keys.Where(k => k.Item1 == dwEnrollNumber).ToList()) faces.Remove(key);
            return Log(dwMachineNumber, OpDeleteUser, dwEnrollNumber);
        }

        public bool ClearAdministrators(int dwMachineNumber) =>
            Apply(() => { foreach (User user in users.Values) user.Privilege = 0; }) && Log(dwMachineNumber, OpClearAdministrators, "");

        /// <summary>
        /// Only checks the connection in this stub; the SDK reads all fingerprint templates from
        /// the device into its buffer.
        /// </summary>
        public bool ReadAllTemplate(int dwMachineNumber) => Online() && Done(true);

        public bool SetUserTmpExStr(int dwMachineNumber, string dwEnrollNumber, int dwFingerIndex, int Flag, string TmpData) =>
            Change(users.ContainsKey(dwEnrollNumber) && dwFingerIndex >= 0 && dwFingerIndex <= 9 && !string.IsNullOrEmpty(TmpData),
                () => fingers[(dwEnrollNumber, dwFingerIndex)] = (Flag, TmpData));

        public bool GetUserTmpExStr(int dwMachineNumber, string dwEnrollNumber, int dwFingerIndex, out int Flag, out string TmpData, out int TmpLength)
        {
            Flag = TmpLength = 0; TmpData = "";
            if (!Online()) return false;
            if (!fingers.TryGetValue((dwEnrollNumber, dwFingerIndex), out var template)) return Done(false);
            Flag = template.Flag; TmpData = template.Data; TmpLength = TmpData.Length;
            return Done(true);
        }

        public bool SSR_DelUserTmpExt(int dwMachineNumber, string dwEnrollNumber, int dwFingerIndex) =>
            Online() && Done(fingers.Remove((dwEnrollNumber, dwFingerIndex)));

        public bool SetUserFaceStr(int dwMachineNumber, string dwEnrollNumber, int dwFaceIndex, string TmpData, int TmpLength) =>
            Change(users.ContainsKey(dwEnrollNumber), () => faces[(dwEnrollNumber, dwFaceIndex)] = TmpData);

        public bool GetUserFaceStr(int dwMachineNumber, string dwEnrollNumber, int dwFaceIndex, ref string TmpData, ref int TmpLength)
        {
            if (!Online()) return false;
            if (!faces.TryGetValue((dwEnrollNumber, dwFaceIndex), out string face)) return Done(false);
            TmpData = face; TmpLength = face.Length;
            return Done(true);
        }

        public bool DelUserFace(int dwMachineNumber, string dwEnrollNumber, int dwFaceIndex) =>
            Online() && Done(faces.Remove((dwEnrollNumber, dwFaceIndex)));

        public bool SetTZInfo(int dwMachineNumber, int TZIndex, string TZ) => Apply(() => timeZones[TZIndex] = TZ);

        public bool GetTZInfo(int dwMachineNumber, int TZIndex, ref string TZ) => Online() && Done(timeZones.TryGetValue(TZIndex, out TZ));

        public bool SetUserTZStr(int dwMachineNumber, int dwEnrollNumber, string TZs) => Apply(() => userTimeZones[dwEnrollNumber] = TZs);

        public bool GetUserTZStr(int dwMachineNumber, int dwEnrollNumber, ref string TZs) => Online() && Done(userTimeZones.TryGetValue(dwEnrollNumber, out TZs));

        public bool Punch(string enrollNumber, int verifyMode, int inOutMode, int workCode)
        {
            if (!enabled || !users.ContainsKey(enrollNumber)) return false;
            records.Add(new Record { Enroll = enrollNumber, Verify = verifyMode, InOut = inOutMode, WorkCode = workCode, Time = Now });
            return true;
        }

        public bool ReadGeneralLogData(int dwMachineNumber) => Apply(() => recordReads = new Queue<Record>(records));

        public bool ReadTimeGLogData(int dwMachineNumber, string sTime, string eTime) =>
            Change(TryTime(sTime, out DateTime start) & TryTime(eTime, out DateTime end),
                () => recordReads = new Queue<Record>(records.Where(r => r.Time >= start && r.Time <= end)));

        public bool SSR_GetGeneralLogData(int dwMachineNumber, out string dwEnrollNumber, out int dwVerifyMode, out int dwInOutMode, out int dwYear, out int dwMonth, out int dwDay, out int dwHour, out int dwMinute, out int dwSecond, ref int dwWorkCode)
        {
            bool found = Online() && Done(recordReads.Count > 0);
            Record record = found ? recordReads.Dequeue() : new Record { WorkCode = dwWorkCode };
            dwEnrollNumber = record.Enroll; dwVerifyMode = record.Verify; dwInOutMode = record.InOut; dwWorkCode = record.WorkCode;
            Split(record.Time, out dwYear, out dwMonth, out dwDay, out dwHour, out dwMinute, out dwSecond);
            return found;
        }

        public bool DeleteAttlogBetweenTheDate(int dwMachineNumber, string sTime, string eTime) =>
            Change(TryTime(sTime, out DateTime start) & TryTime(eTime, out DateTime end),
                () => records.RemoveAll(r => r.Time >= start && r.Time <= end));

        public bool ClearGLog(int dwMachineNumber) => Apply(records.Clear) && Log(dwMachineNumber, OpClearGLog, "");

        public bool ReadAllSLogData(int dwMachineNumber) => Apply(() => operationReads = new Queue<Record>(operations));

        public bool GetSuperLogData2(int dwMachineNumber, ref int dwTMachineNumber, ref int dwSEnrollNumber, ref int Params4, ref int Params1, ref int Params2, ref int dwManipulation, ref int Params3, ref int dwYear, ref int dwMonth, ref int dwDay, ref int dwHour, ref int dwMinute, ref int dwSecs)
        {
            if (!Online()) return false;
            if (operationReads.Count == 0) return Done(false);
            Record operation = operationReads.Dequeue();
            dwTMachineNumber = operation.Machine; dwManipulation = operation.Manipulation;
            int.TryParse(operation.Enroll, out Params1);
            dwSEnrollNumber = Params2 = Params3 = Params4 = 0;
            Split(operation.Time, out dwYear, out dwMonth, out dwDay, out dwHour, out dwMinute, out dwSecs);
            return Done(true);
        }

        public bool ClearSLog(int dwMachineNumber) => Apply(operations.Clear);

        public bool SetSysOption(int dwMachineNumber, string Option, string Value) =>
            Change(!string.IsNullOrEmpty(Option), () => options[Option] = Value);

        public bool RefreshOptions(int dwMachineNumber) => Online() && Done(true);

        public bool SetDeviceInfo(int dwMachineNumber, int dwInfo, int dwValue) => Apply(() => info[dwInfo] = dwValue);

        public bool GetDeviceStatus(int dwMachineNumber, int dwStatus, ref int dwValue)
        {
            if (!Online()) return false;
            if (dwStatus < 1 || dwStatus > 6) return Done(false);
            // Administrators, users, fingerprint templates, users with a password, operation and attendance records.
            dwValue = new[] { users.Values.Count(u => u.Privilege > 0), users.Count, fingers.Count,
                users.Values.Count(u => !string.IsNullOrEmpty(u.Password)), operations.Count, records.Count }[dwStatus - 1];
            return Done(true);
        }

        public bool GetFirmwareVersion(int dwMachineNumber, ref string strVersion)
        {
            if (!Online()) return false;
            // A fixed string in this stub, whereas the SDK returns the firmware version read from
            // the device.
            strVersion = "Stand-in 1.0";
            return Done(true);
        }

        /// <summary>
        /// In this stub the flag only makes Punch refuse while disabled and no other call checks
        /// it, whereas the SDK's EnableDevice(false) stops the device from taking input at its
        /// keypad and sensor.
        /// </summary>
        public bool EnableDevice(int dwMachineNumber, bool bFlag) => Apply(() => enabled = bFlag);

        public bool CancelOperation() => Online() && Done(true);

        /// <summary>
        /// Only checks the connection in this stub, whereas the SDK makes the device reload its
        /// data.
        /// </summary>
        public bool RefreshData(int dwMachineNumber) => Online() && Done(true);

        /// <summary>
        /// Only marks the stub disconnected and keeps all its data, whereas the SDK restarts the
        /// device itself.
        /// </summary>
        public bool RestartDevice(int dwMachineNumber) => Apply(() => connected = false);

        public bool ClearData(int dwMachineNumber, int DataFlag)
        {
            if (!Online()) return false;
            switch (DataFlag)
            {
                case 1: records.Clear(); break;
                case 2: fingers.Clear(); break;
                case 4: operations.Clear(); break;
                case 5: users.Clear(); fingers.Clear(); faces.Clear(); userTimeZones.Clear(); break;
                default: return Done(false);
            }
            return Done(true);
        }
    }
}
