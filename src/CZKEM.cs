/*
 * Loads a COM interop assembly from a subfolder picked by the bitness of the running process and
 * finds the first exported type that implements an interface named IZKEM. It creates one instance
 * of that type and keeps it in a dynamic field. Every public method forwards its arguments
 * unchanged to the same-named member on that instance and returns its result. Binding happens at
 * run time, so a mismatched member or signature throws only when that method is called. The
 * constructor does all the loading, so each new CZKEM loads and creates its own instance.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
/**************************************************************************/
// For more information, see Microsoft's official .NET support article 
// "How to access a class in an unmanaged COM DLL from a .NET class using Visual C# or Visual C++"
// 
// https://docs.microsoft.com/en-us/previous-versions/dotnet/netframework-1.0/se25596e(v=vs.71)?redirectedfrom=MSDN
/**************************************************************************/

namespace ZkmkeeperAnyCpuResolve
{
    public class CZKEM
    {
        /// <summary>
        /// Starts with a backslash because it is appended to the folder path by string
        /// concatenation rather than Path.Combine.
        /// </summary>
        private const String CONST_DLL_INTEROP_FILENAME = "\\Interop.zkemkeeper.dll";

        /// <summary>
        /// Matched by simple interface name, ignoring case, against each exported type.
        /// </summary>
        private const String CONST_INTERFACE_ZKEM = "IZKEM";

        /// <summary>
        /// Declared dynamic so the forwarding methods compile without a reference to the interop
        /// assembly. It stays null if no exported type matches, and every forwarding call then
        /// throws at run time.
        /// </summary>
        private dynamic IZKEMClassInstance;

        /// <summary>
        /// Holds at most one entry per CZKEM, because the search loop stops after the first match
        /// and Load runs once per instance.
        /// </summary>
        private Dictionary<string, Type> nameTypeDict = new Dictionary<string, Type>();

        /// <summary>
        /// Resolves the interop assembly path, loads it, and creates the instance in the first
        /// matching type. Any exception from the file lookup or loading escapes through the
        /// constructor.
        /// </summary>
        private void Load()
        {
            String libDllFolder = string.Empty;

            // Checks the process rather than the operating system, so a 32-bit process on a 64-bit
            // system takes the x86 folder and loads an assembly matching its own bitness.
            if (Environment.Is64BitProcess)
            {
                libDllFolder = "ZkemkeeperAnyCpu\\x64";
            }
            else
            {
                libDllFolder = "ZkemkeeperAnyCpu\\x86";
            }

            // Paths are resolved from the folder of the assembly that defines CZKEM, not the
            // current working directory. For example, app\Lib.dll on x64 resolves to
            // app\ZkemkeeperAnyCpu\x64\Interop.zkemkeeper.dll.
            String currAssemblyLocation = typeof(CZKEM).Assembly.Location;
            String loadingAssemblyFolder = Path.Combine(Path.GetDirectoryName(currAssemblyLocation), libDllFolder);

            // LoadFrom throws if the file is missing for the chosen bitness, so there is no
            // fallback to the other folder.
            Assembly assembly = Assembly.LoadFrom(loadingAssemblyFolder + CONST_DLL_INTEROP_FILENAME);

            foreach (Type eachExportedType in assembly.GetExportedTypes())
            {
                // GetInterface returns null for types without the interface, so those types are
                // skipped.
                if (eachExportedType.GetInterface(CONST_INTERFACE_ZKEM, true) != null)
                {
                    nameTypeDict.Add(eachExportedType.Name, eachExportedType);
                    // The type is registered first because CreateInstanceClassByNameType looks it
                    // up by name in the dictionary.
                    CreateInstanceClassByNameType(eachExportedType.Name);

                    // Stops at the first match, so later types implementing the same interface are
                    // ignored.
                    break;
                }
            }
        }

        /// <summary>
        /// Every new CZKEM repeats the assembly load and creates its own separate instance, so
        /// instances share no state.
        /// </summary>
        public CZKEM()
        {
            Load();
        }

        /// <summary>
        /// With a null member name and BindingFlags.CreateInstance, InvokeMember calls the
        /// constructor of the stored type. The null argument array means the parameterless
        /// constructor is used. A name missing from the dictionary throws KeyNotFoundException.
        /// </summary>
        private void CreateInstanceClassByNameType(string typeName)
        {
            IZKEMClassInstance = this.nameTypeDict[typeName].InvokeMember(null,
                                               BindingFlags.DeclaredOnly |
                                               BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.CreateInstance, null, null, null);
        }

        public bool SetDeviceTime2(int dwMachineNumber, int dwYear, int dwMonth, int dwDay, int dwHour, int dwMinute, int dwSecond)
        {
             // The dynamic result is converted to bool at run time, and a member that returns
             // something not convertible to bool throws here. The other bool-returning forwarders
             // work the same way.
             return this.IZKEMClassInstance.SetDeviceTime2(dwMachineNumber, dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond);
        }

        public bool SetSysOption(int dwMachineNumber, string Option, string Value)
        {
             return this.IZKEMClassInstance.SetSysOption(dwMachineNumber, Option, Value);
        }

        public bool SetDaylight(int dwMachineNumber, int Support, string BeginTime, string EndTime)
        {
             return this.IZKEMClassInstance.SetDaylight(dwMachineNumber, Support, BeginTime, EndTime);
        }

        public bool RefreshOptions(int dwMachineNumber)
        {
             return this.IZKEMClassInstance.RefreshOptions(dwMachineNumber);
        }

        public bool SetDeviceInfo(int dwMachineNumber, int dwInfo, int dwValue)
        {
             return this.IZKEMClassInstance.SetDeviceInfo(dwMachineNumber, dwInfo, dwValue);
        }

        public bool ClearAdministrators(int dwMachineNumber)
        {
             return this.IZKEMClassInstance.ClearAdministrators(dwMachineNumber);
        }

        /// <summary>
        /// The dynamic binder passes dwValue by reference, so a value written by the underlying
        /// member reaches the caller.
        /// </summary>
        public bool GetDeviceStatus(int dwMachineNumber, int dwStatus, ref int dwValue)
        {
             return this.IZKEMClassInstance.GetDeviceStatus(dwMachineNumber, dwStatus, ref dwValue);
        }

        public bool GetFirmwareVersion(int dwMachineNumber, ref string strVersion)
        {
             // strVersion is passed by reference, so the caller's string is replaced by whatever
             // the underlying member writes back.
             return this.IZKEMClassInstance.GetFirmwareVersion(dwMachineNumber, ref strVersion);
        }

        public bool GetDeviceTime(int dwMachineNumber, ref int dwYear, ref int dwMonth, ref int dwDay, ref int dwHour, ref int dwMinute, ref int dwSecond)
        {
             // All six date and time parts are by-reference, and the caller must initialise them
             // before the call.
             return this.IZKEMClassInstance.GetDeviceTime(dwMachineNumber, ref dwYear, ref dwMonth, ref dwDay, ref dwHour, ref dwMinute, ref dwSecond);
        }

        public bool SetStrCardNumber(string ACardNumber)
        {
             return this.IZKEMClassInstance.SetStrCardNumber(ACardNumber);
        }

        public bool SSR_SetUserInfo(int dwMachineNumber, string dwEnrollNumber, string Name, string Password, int Privilege, bool Enabled)
        {
             return this.IZKEMClassInstance.SSR_SetUserInfo(dwMachineNumber, dwEnrollNumber, Name, Password, Privilege, Enabled);
        }

        public bool SSR_DeleteEnrollDataExt(int dwMachineNumber, string dwEnrollNumber, int dwBackupNumber)
        {
             return this.IZKEMClassInstance.SSR_DeleteEnrollDataExt(dwMachineNumber, dwEnrollNumber, dwBackupNumber);
        }

        public bool ReadAllUserID(int dwMachineNumber)
        {
             return this.IZKEMClassInstance.ReadAllUserID(dwMachineNumber);
        }

        public bool ReadAllTemplate(int dwMachineNumber)
        {
             return this.IZKEMClassInstance.ReadAllTemplate(dwMachineNumber);
        }

        public bool SSR_GetAllUserInfo(int dwMachineNumber, out string dwEnrollNumber, out string Name, out string Password, out int Privilege, out bool Enabled)
        {
             // Out arguments pass through dynamic dispatch and are assigned from the underlying
             // call before this method returns.
             return this.IZKEMClassInstance.SSR_GetAllUserInfo(dwMachineNumber, out dwEnrollNumber, out Name, out Password, out Privilege, out Enabled);
        }

        public bool GetStrCardNumber(out string ACardNumber)
        {
             return this.IZKEMClassInstance.GetStrCardNumber(out ACardNumber);
        }

        public bool ReadGeneralLogData(int dwMachineNumber)
        {
             return this.IZKEMClassInstance.ReadGeneralLogData(dwMachineNumber);
        }

        public bool ReadTimeGLogData(int dwMachineNumber, string sTime, string eTime)
        {
             return this.IZKEMClassInstance.ReadTimeGLogData(dwMachineNumber, sTime, eTime);
        }

        public bool DeleteAttlogBetweenTheDate(int dwMachineNumber, string sTime, string eTime)
        {
             return this.IZKEMClassInstance.DeleteAttlogBetweenTheDate(dwMachineNumber, sTime, eTime);
        }

        public bool SSR_GetGeneralLogData(int dwMachineNumber, out string dwEnrollNumber, out int dwVerifyMode, out int dwInOutMode, out int dwYear, out int dwMonth, out int dwDay, out int dwHour, out int dwMinute, out int dwSecond, ref int dwWorkCode)
        {
             // Mixes out parameters with one ref parameter. dwWorkCode must be assigned by the
             // caller before the call, while the out values need not be.
             return this.IZKEMClassInstance.SSR_GetGeneralLogData(dwMachineNumber, out dwEnrollNumber, out dwVerifyMode, out dwInOutMode, out dwYear, out dwMonth, out dwDay, out dwHour, out dwMinute, out dwSecond, ref dwWorkCode);
        }

        public bool ClearGLog(int dwMachineNumber)
        {
             return this.IZKEMClassInstance.ClearGLog(dwMachineNumber);
        }

        public bool SetUserTmpExStr(int dwMachineNumber, string dwEnrollNumber, int dwFingerIndex, int Flag, string TmpData)
        {
             return this.IZKEMClassInstance.SetUserTmpExStr(dwMachineNumber, dwEnrollNumber, dwFingerIndex, Flag, TmpData);
        }

        public bool SSR_DelUserTmpExt(int dwMachineNumber, string dwEnrollNumber, int dwFingerIndex)
        {
             return this.IZKEMClassInstance.SSR_DelUserTmpExt(dwMachineNumber, dwEnrollNumber, dwFingerIndex);
        }

        public bool GetUserTmpExStr(int dwMachineNumber, string dwEnrollNumber, int dwFingerIndex, out int Flag, out string TmpData, out int TmpLength)
        {
             // Flag, TmpData and TmpLength come back through out parameters from the same
             // underlying call.
             return this.IZKEMClassInstance.GetUserTmpExStr(dwMachineNumber, dwEnrollNumber, dwFingerIndex, out Flag, out TmpData, out TmpLength);
        }

        public bool GetUserFaceStr(int dwMachineNumber, string dwEnrollNumber, int dwFaceIndex, ref string TmpData, ref int TmpLength)
        {
             // Unlike GetUserTmpExStr, this uses ref, so TmpData and TmpLength must be initialised
             // by the caller before the call.
             return this.IZKEMClassInstance.GetUserFaceStr(dwMachineNumber, dwEnrollNumber, dwFaceIndex, ref TmpData, ref TmpLength);
        }

        public bool SetUserFaceStr(int dwMachineNumber, string dwEnrollNumber, int dwFaceIndex, string TmpData, int TmpLength)
        {
             return this.IZKEMClassInstance.SetUserFaceStr(dwMachineNumber, dwEnrollNumber, dwFaceIndex, TmpData, TmpLength);
        }

        public bool DelUserFace(int dwMachineNumber, string dwEnrollNumber, int dwFaceIndex)
        {
             return this.IZKEMClassInstance.DelUserFace(dwMachineNumber, dwEnrollNumber, dwFaceIndex);
        }

        public bool RestartDevice(int dwMachineNumber)
        {
             return this.IZKEMClassInstance.RestartDevice(dwMachineNumber);
        }

        public bool ReadAllSLogData(int dwMachineNumber)
        {
             return this.IZKEMClassInstance.ReadAllSLogData(dwMachineNumber);
        }

        public bool GetSuperLogData2(int dwMachineNumber, ref int dwTMachineNumber, ref int dwSEnrollNumber, ref int Params4, ref int Params1, ref int Params2, ref int dwManipulation, ref int Params3, ref int dwYear, ref int dwMonth, ref int dwDay, ref int dwHour, ref int dwMinute, ref int dwSecs)
        {
             // All fourteen values after the machine number are passed by reference in the same
             // order as the parameter list. Reordering them here would silently swap values,
             // because dynamic binding matches arguments by position.
             return this.IZKEMClassInstance.GetSuperLogData2(dwMachineNumber, ref dwTMachineNumber, ref dwSEnrollNumber, ref Params4, ref Params1, ref Params2, ref dwManipulation, ref Params3, ref dwYear, ref dwMonth, ref dwDay, ref dwHour, ref dwMinute, ref dwSecs);
        }

        public bool EnableDevice(int dwMachineNumber, bool bFlag)
        {
             return this.IZKEMClassInstance.EnableDevice(dwMachineNumber, bFlag);
        }

        public bool CancelOperation()
        {
             return this.IZKEMClassInstance.CancelOperation();
        }

        public bool ClearSLog(int dwMachineNumber)
        {
             return this.IZKEMClassInstance.ClearSLog(dwMachineNumber);
        }

        public bool Connect_Net(string IPAdd, int Port)
        {
             // The instance in IZKEMClassInstance is the one all other forwarding methods use, so
             // the same object carries every later call.
             return this.IZKEMClassInstance.Connect_Net(IPAdd, Port);
        }

        public void GetLastError(ref int dwErrorCode)
        {
             // Returns nothing; the only result is the error code written back through
             // dwErrorCode.
             this.IZKEMClassInstance.GetLastError(ref dwErrorCode);
        }

        public void Disconnect()
        {
             // Forwards with no result. The instance stays in the field and can still be called
             // afterwards.
             this.IZKEMClassInstance.Disconnect();
        }

        public bool RefreshData(int dwMachineNumber)
        {
             return this.IZKEMClassInstance.RefreshData(dwMachineNumber);
        }

        public bool SetTZInfo(int dwMachineNumber, int TZIndex, string TZ)
        {
             return this.IZKEMClassInstance.SetTZInfo(dwMachineNumber, TZIndex, TZ);
        }

        public bool SetUserTZStr(int dwMachineNumber, int dwEnrollNumber, string TZs)
        {
             // dwEnrollNumber is an int here, unlike the string enroll numbers taken by the SSR_
             // methods.
             return this.IZKEMClassInstance.SetUserTZStr(dwMachineNumber, dwEnrollNumber, TZs);
        }

        public bool GetUserTZStr(int dwMachineNumber, int dwEnrollNumber, ref string TZs)
        {
             // TZs is by-reference and is overwritten with the value the underlying member writes
             // back.
             return this.IZKEMClassInstance.GetUserTZStr(dwMachineNumber, dwEnrollNumber, ref TZs);
        }

        public bool GetTZInfo(int dwMachineNumber, int TZIndex, ref string TZ)
        {
             return this.IZKEMClassInstance.GetTZInfo(dwMachineNumber, TZIndex, ref TZ);
        }

        public bool ClearData(int dwMachineNumber, int DataFlag)
        {
             // DataFlag is passed through unchanged. Its meaning is decided entirely by the
             // underlying member.
             return this.IZKEMClassInstance.ClearData(dwMachineNumber, DataFlag);
        }
    }
}
