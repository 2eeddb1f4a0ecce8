using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Cyvevio.Platform;

public sealed partial class MessageWindow
{
    private const uint WM_DISPLAYCHANGE = 0x007E;
    private const uint WM_POWERBROADCAST = 0x0218;
    private const uint WM_WTSSESSION_CHANGE = 0x02B1;

    /// <summary>
    /// The notification a power setting change carries in lParam: the setting, the length of
    /// its data, then the data (a DWORD for every setting registered here).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct POWERBROADCAST_SETTING
    {
        public Guid PowerSetting;
        public uint DataLength;
        public uint Data;
    }

    /// <summary>Turns the window's broadcasts into the four events; everything else is default handling.</summary>
    private LRESULT? OnMessage(HWND hwnd, uint msg, WPARAM w, LPARAM l)
    {
        // RegisterWindowMessage returns 0 on failure, and message 0 is no shell restart.
        if (msg == _taskbarCreated && _taskbarCreated != 0)
        {
            ExplorerRestarted?.Invoke();
            return new LRESULT(0);
        }

        switch (msg)
        {
            case WM_DISPLAYCHANGE:
                DisplaysChanged?.Invoke();
                return new LRESULT(0);

            case WM_WTSSESSION_CHANGE when w.Value is WTS_SESSION_LOCK or WTS_SESSION_UNLOCK:
                SessionLockChanged?.Invoke(w.Value == WTS_SESSION_LOCK);
                return new LRESULT(0);

            case WM_POWERBROADCAST when w.Value == PBT_POWERSETTINGCHANGE && l.Value != 0:
                var setting = Marshal.PtrToStructure<POWERBROADCAST_SETTING>(l.Value);
                // A setting with less than a DWORD of data carries it in the first byte.
                uint value = setting.DataLength >= sizeof(uint) ? setting.Data : setting.Data & 0xFF;
                PowerSettingChanged?.Invoke(setting.PowerSetting, value);
                // TRUE grants the broadcast.
                return new LRESULT(1);
        }

        return null;
    }
}
