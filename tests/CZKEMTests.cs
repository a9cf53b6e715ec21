/*
 * Runs xUnit tests on a CZKEM that the constructor connects before each test; xUnit builds a new
 * instance of the class per test, so each test has its own CZKEM object. Refusals are checked by
 * pairing a false answer with the code GetLastError leaves, and Status reads one counter from
 * GetDeviceStatus to confirm what a call changed. Attendance records are added by Punch, which
 * reads CZKEM's private field IZKEMClassInstance by reflection and calls Punch on that object
 * through dynamic, so a missing field or method fails only at run time. Users, attendance records
 * and operation records are all read in two steps: a Read call fills a buffer, then a Get call is
 * repeated until it returns false.
 */
using System.Collections.Generic;
using System.Reflection;
using Xunit;
using ZkmkeeperAnyCpuResolve;

public class CZKEMTests
{
    readonly CZKEM device = new CZKEM();

    /// <summary>
    /// Every test starts connected; tests of the disconnected case call Disconnect or RestartDevice
    /// themselves.
    /// </summary>
    public CZKEMTests() => Assert.True(device.Connect_Net("127.0.0.1", 4370));

    int LastError()
    {
        int code = 0;
        device.GetLastError(ref code);
        return code;
    }

    /// <summary>
    /// The tests expect -1 after a call on a disconnected device and -2 after refused arguments or
    /// missing data.
    /// </summary>
    void Refused(int code, bool answer)
    {
        Assert.False(answer);
        Assert.Equal(code, LastError());
    }

    int Status(int code)
    {
        // Starting at -1 makes a value that the call never wrote stand out from a real count of
        // zero.
        int value = -1;
        Assert.True(device.GetDeviceStatus(1, code, ref value));
        return value;
    }

    /// <summary>
    /// Ann has privilege 14 and a password and Bob has neither, which gives the counts of one
    /// administrator and one user with a password that SettingsStatusAndControl expects.
    /// </summary>
    void AddUsers()
    {
        Assert.True(device.SSR_SetUserInfo(1, "1", "Ann", "pw", 14, true));
        Assert.True(device.SSR_SetUserInfo(1, "2", "Bob", "", 0, true));
    }

    // A person verifying at the device that CZKEM holds.
    bool Punch(string enroll, int verifyMode, int inOutMode, int workCode) =>
        ((dynamic)typeof(CZKEM).GetField("IZKEMClassInstance", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device)).Punch(enroll, verifyMode, inOutMode, workCode);

    List<string> Users()
    {
        var users = new List<string>();
        // Each line holds enroll, name, password, privilege, enabled and card, so an empty
        // password shows as two spaces in a row.
        Assert.True(device.ReadAllUserID(1));
        while (device.SSR_GetAllUserInfo(1, out string enroll, out string name, out string password, out int privilege, out bool enabled) && device.GetStrCardNumber(out string card))
            users.Add($"{enroll} {name} {password} {privilege} {enabled} {card}");
        return users;
    }

    List<string> Records()
    {
        var records = new List<string>();
        int workCode = 0;
        // The loop ends on the first false answer, once the buffer filled by ReadGeneralLogData or
        // ReadTimeGLogData is empty; seconds are discarded, and the work code comes back through
        // ref.
        while (device.SSR_GetGeneralLogData(1, out string enroll, out int verify, out int inOut, out int year, out int month, out int day, out int hour, out int minute, out _, ref workCode))
            records.Add($"{enroll} {verify} {inOut} {year}-{month}-{day} {hour}:{minute} {workCode}");
        return records;
    }

    [Fact]
    public void Connect()
    {
        device.Disconnect();
        Refused(-1, device.RefreshData(1));
        Refused(-1, device.Connect_Net("", 4370));
        Assert.True(device.Connect_Net("127.0.0.1", 4370));
        Assert.True(device.RefreshData(1));
        Assert.Equal(0, LastError());
    }

    [Fact]
    public void Clock()
    {
        // A leap day at 23:59 is accepted; seconds are not compared because the clock keeps
        // running after it is set.
        Assert.True(device.SetDeviceTime2(1, 2024, 2, 29, 23, 59, 0));
        int year = 0, month = 0, day = 0, hour = 0, minute = 0, second = 0;
        Assert.True(device.GetDeviceTime(1, ref year, ref month, ref day, ref hour, ref minute, ref second));
        Assert.Equal((2024, 2, 29, 23, 59), (year, month, day, hour, minute));
        // Month 13 is not a valid date, so the time is refused with -2.
        Refused(-2, device.SetDeviceTime2(1, 2024, 13, 1, 0, 0, 0));
    }

    [Fact]
    public void UsersAndCards()
    {
        Assert.True(device.SetStrCardNumber("1001"));
        // The card set just before each SSR_SetUserInfo is stored with that user: Bob gets 1001
        // and Ann gets 2002.
        Assert.True(device.SSR_SetUserInfo(1, "10", "Bob", "", 3, false));
        Assert.True(device.SetStrCardNumber("2002"));
        Assert.True(device.SSR_SetUserInfo(1, "9", "Ann", "pw", 14, true));
        Refused(-2, device.SSR_SetUserInfo(1, "", "Nobody", "", 0, true));
        Assert.True(device.SetUserTmpExStr(1, "9", 0, 1, "ANN"));
        Assert.True(device.SetUserFaceStr(1, "9", 50, "ANNFACE", 7));
        // User 9 is read back before user 10, so enroll numbers come out in numeric order and not
        // text order.
        Assert.Equal(new[] { "9 Ann pw 14 True 2002", "10 Bob  3 False 1001" }, Users());
        Assert.True(device.ClearAdministrators(1));
        // Backup number 12 deletes the whole user, together with their fingerprint and face, which
        // the checks that follow confirm.
        Assert.True(device.SSR_DeleteEnrollDataExt(1, "9", 12));
        Assert.Equal(new[] { "10 Bob  0 False 1001" }, Users());
        Assert.Equal(0, Status(3));
        string face = "";
        int length = 0;
        Assert.False(device.GetUserFaceStr(1, "9", 50, ref face, ref length));
    }

    [Fact]
    public void FingerprintTemplates()
    {
        AddUsers();
        Assert.True(device.SetUserTmpExStr(1, "1", 0, 1, "LEFT"));
        Assert.True(device.SetUserTmpExStr(1, "1", 6, 3, "RIGHT"));
        Refused(-2, device.SetUserTmpExStr(1, "3", 0, 1, "NOBODY"));
        // Finger index 10 lies outside 0 to 9, so the template is refused.
        Assert.False(device.SetUserTmpExStr(1, "1", 10, 1, "FINGER"));
        Assert.True(device.GetUserTmpExStr(1, "1", 6, out int flag, out string template, out int length));
        Assert.Equal((3, "RIGHT", 5), (flag, template, length));
        Assert.True(device.SSR_DelUserTmpExt(1, "1", 6));
        // A backup number from 0 to 9 removes only that finger's template; 11 is neither a finger
        // nor the whole user, so it is refused.
        Assert.True(device.SSR_DeleteEnrollDataExt(1, "1", 0));
        Assert.False(device.SSR_DeleteEnrollDataExt(1, "1", 11));
        Assert.Equal(0, Status(3));
    }

    [Fact]
    public void FaceTemplates()
    {
        AddUsers();
        Assert.True(device.SetUserFaceStr(1, "1", 50, "ANNFACE", 7));
        Assert.True(device.SetUserFaceStr(1, "2", 50, "BOBFACE", 7));
        Assert.True(device.DelUserFace(1, "1", 50));
        string face = "";
        int length = 0;
        Refused(-2, device.GetUserFaceStr(1, "1", 50, ref face, ref length));
        Assert.True(device.GetUserFaceStr(1, "2", 50, ref face, ref length));
        Assert.Equal(("BOBFACE", 7), (face, length));
    }

    [Fact]
    public void AccessTimeZones()
    {
        Assert.True(device.SetTZInfo(1, 1, "08001700"));
        Assert.True(device.SetUserTZStr(1, 7, "1:0:0"));
        string zone = "";
        Assert.True(device.GetTZInfo(1, 1, ref zone));
        Assert.Equal("08001700", zone);
        Assert.True(device.GetUserTZStr(1, 7, ref zone));
        Assert.Equal("1:0:0", zone);
        Refused(-2, device.GetTZInfo(1, 2, ref zone));
    }

    [Fact]
    public void AttendanceLog()
    {
        AddUsers();
        // Each expected record reads enroll, verify mode, in/out mode, date, time and work code,
        // with fields unpadded, so 08:00 shows as 8:0.
        string start = "2025-03-11 00:00:00", end = "2025-03-11 23:59:59", first = "1 1 0 2025-3-10 8:0 5", second = "2 15 1 2025-3-11 17:30 0";
        // Each punch is stamped with the device time, so setting the clock between the punches
        // dates the records 10 and 11 March.
        Assert.True(device.SetDeviceTime2(1, 2025, 3, 10, 8, 0, 0));
        Assert.True(Punch("1", 1, 0, 5));
        Assert.True(device.SetDeviceTime2(1, 2025, 3, 11, 17, 30, 0));
        Assert.True(Punch("2", 15, 1, 0));
        // Enroll number 3 was never added, so the punch is refused.
        Assert.False(Punch("3", 1, 0, 0));
        Assert.True(device.ReadGeneralLogData(1));
        Assert.Equal(new[] { first, second }, Records());
        Assert.True(device.ReadTimeGLogData(1, start, end));
        Assert.Equal(new[] { second }, Records());
        // Times must be written as yyyy-MM-dd HH:mm:ss, so a day/month/year string is refused with
        // -2.
        Refused(-2, device.ReadTimeGLogData(1, "11/03/2025", end));
        Assert.True(device.DeleteAttlogBetweenTheDate(1, "2025-03-10 00:00:00", "2025-03-10 23:59:59"));
        Assert.True(device.ReadGeneralLogData(1));
        Assert.Equal(new[] { second }, Records());
        Assert.True(device.ClearGLog(1));
        Assert.Equal(0, Status(6));
    }

    [Fact]
    public void OperationLog()
    {
        Assert.True(device.SetDeviceTime2(3, 2025, 1, 2, 3, 4, 5));
        Assert.True(device.SSR_SetUserInfo(3, "42", "Ann", "", 14, true));
        Assert.True(device.ClearAdministrators(3));
        Assert.True(device.SSR_DeleteEnrollDataExt(3, "42", 12));
        Refused(-2, device.SSR_DeleteEnrollDataExt(3, "42", 12));
        Assert.True(device.ClearGLog(3));
        Assert.True(device.ReadAllSLogData(1));
        var operations = new List<string>();
        // The fields start at -1 so that the expected 0000 shows they were written as zero.
        int machine = 0, admin = -1, params4 = -1, params1 = 0, params2 = -1, code = 0, params3 = -1, year = 0, month = 0, day = 0, hour = 0, minute = 0, second = 0;
        while (device.GetSuperLogData2(1, ref machine, ref admin, ref params4, ref params1, ref params2, ref code, ref params3, ref year, ref month, ref day, ref hour, ref minute, ref second))
            operations.Add($"{machine} {admin}{params2}{params3}{params4} {code} {params1}");
        // Codes in order: 4 set time, 1 set user, 3 clear administrators, 2 delete user, 5 clear
        // attendance. The refused second delete leaves no record, machine 3 comes back from the
        // writes although the read used 1, and params1 holds enroll 42 or 0.
        Assert.Equal(new[] { "3 0000 4 0", "3 0000 1 42", "3 0000 3 0", "3 0000 2 42", "3 0000 5 0" }, operations);
        // The time fields keep the last record read, which was logged shortly after the clock was
        // set to 2025-01-02 03:04:05.
        Assert.Equal("2025-1-2 3:4", $"{year}-{month}-{day} {hour}:{minute}");
        Assert.True(device.ClearSLog(1));
        Assert.Equal(0, Status(5));
    }

    [Fact]
    public void SettingsStatusAndControl()
    {
        Assert.True(device.SetSysOption(1, "Language", "69"));
        Refused(-2, device.SetSysOption(1, "", "1"));
        AddUsers();
        Assert.True(device.EnableDevice(1, false));
        Assert.False(Punch("1", 1, 0, 0));
        Assert.True(device.EnableDevice(1, true));
        Assert.True(Punch("1", 1, 0, 0));
        // The expected counts: one administrator, two users, no templates, one password, two
        // operation records from AddUsers, and one attendance record, because the punch made while
        // the device was disabled was refused.
        Assert.Equal(new[] { 1, 2, 0, 1, 2, 1 }, new[] { Status(1), Status(2), Status(3), Status(4), Status(5), Status(6) });
        Assert.True(device.RestartDevice(1));
        // After RestartDevice the device counts as disconnected, so the next call fails with -1.
        Refused(-1, device.RefreshData(1));
    }

    [Fact]
    public void ClearingData()
    {
        AddUsers();
        Assert.True(device.SetUserTmpExStr(1, "1", 0, 1, "ANN"));
        Assert.True(device.SetUserFaceStr(1, "2", 50, "BOBFACE", 7));
        Assert.True(device.SetUserTZStr(1, 2, "1:0:0"));
        Assert.True(Punch("1", 1, 0, 0));
        // Flags 1, 2 and 4 clear attendance records, fingerprint templates and operation records,
        // but they leave both users in place.
        Assert.True(device.ClearData(1, 1));
        Assert.True(device.ClearData(1, 2));
        Assert.True(device.ClearData(1, 4));
        Assert.Equal(new[] { 0, 0, 0, 2 }, new[] { Status(6), Status(3), Status(5), Status(2) });
        // Flag 5 removes the users together with their faces and user time zones, as the two
        // failed reads below confirm.
        Assert.True(device.ClearData(1, 5));
        Assert.Equal(0, Status(2));
        string data = "";
        int length = 0;
        Assert.False(device.GetUserFaceStr(1, "2", 50, ref data, ref length));
        Assert.False(device.GetUserTZStr(1, 2, ref data));
        // Flag 3 is not one of the flags ClearData handles, so it is refused with -2.
        Refused(-2, device.ClearData(1, 3));
    }
}
