// Example: enrolls two users with cards on the device at the address and port given.
using System;
using ZkmkeeperAnyCpuResolve;

static class Program
{
    static readonly CZKEM device = new CZKEM();

    static bool Ok(bool answer)
    {
        if (answer) return true;
        int code = 0;
        device.GetLastError(ref code);
        Console.WriteLine($"refused, error {code}");
        return false;
    }

    static int Main(string[] args)
    {
        // args[0] is the device address and args[1] its port; fewer than two arguments throws
        // IndexOutOfRangeException and a port that is not a number throws FormatException.
        if (!Ok(device.Connect_Net(args[0], int.Parse(args[1])))) return 1;
        // Each card is set before its user is written so that the user is stored with that card;
        // the && skips the user when the card is refused, and a refusal is only printed, so the
        // next user is still tried.
        foreach (var (enroll, name, card) in new[] { ("1", "Ann", "1001"), ("2", "Bob", "2002") })
            Ok(device.SetStrCardNumber(card) && device.SSR_SetUserInfo(1, enroll, name, "", 0, true));
        // ReadAllUserID fills the buffer that SSR_GetAllUserInfo then drains one user per call,
        // and GetStrCardNumber right after each call gives that user's card.
        if (Ok(device.ReadAllUserID(1)))
            while (device.SSR_GetAllUserInfo(1, out string enroll, out string name, out _, out _, out _) && device.GetStrCardNumber(out string card))
                Console.WriteLine($"user {enroll} {name}, card {card}");
        int year = 0, month = 0, day = 0, hour = 0, minute = 0, second = 0;
        if (Ok(device.GetDeviceTime(1, ref year, ref month, ref day, ref hour, ref minute, ref second)))
            Console.WriteLine($"device time {year}-{month:00}-{day:00} {hour:00}:{minute:00}:{second:00}");
        foreach (var (status, what) in new[] { (2, "users"), (3, "fingerprint templates"), (6, "attendance records") })
        {
            int value = 0;
            if (Ok(device.GetDeviceStatus(1, status, ref value))) Console.WriteLine($"{what}: {value}");
        }
        device.Disconnect();
        return 0;
    }
}
