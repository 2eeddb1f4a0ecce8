using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Cyvevio.Platform;

/// <summary>
/// The processes started under this one (WebView2's browser, renderer and GPU processes) and
/// what they cost, for the status line the main loop logs each minute.
/// </summary>
public static class ProcessTree
{
    private const uint TH32CS_SNAPPROCESS = 0x00000002;

    [DllImport("kernel32", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32FirstW(nint snapshot, ref PROCESSENTRY32W entry);

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32NextW(nint snapshot, ref PROCESSENTRY32W entry);

    [DllImport("kernel32")]
    private static extern bool CloseHandle(nint handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public nuint th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    /// <summary>Every process below <paramref name="pid"/>: children, their children and so on.</summary>
    public static IReadOnlyList<int> Descendants(int pid)
    {
        // One snapshot gives every process's parent; the tree is then walked from pid down.
        var children = new Dictionary<int, List<int>>();
        nint snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        if (snapshot == -1) throw new Win32Exception();
        try
        {
            var entry = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            for (bool more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
            {
                int parent = (int)entry.th32ParentProcessID, id = (int)entry.th32ProcessID;
                // The idle process names itself as its own parent.
                if (parent == id) continue;
                if (!children.TryGetValue(parent, out var list)) children[parent] = list = [];
                list.Add(id);
            }
        }
        finally { CloseHandle(snapshot); }

        var result = new List<int>();
        var pending = new Queue<int>([pid]);
        while (pending.TryDequeue(out int next))
        {
            if (!children.TryGetValue(next, out var list)) continue;
            foreach (int child in list)
            {
                if (child == pid || result.Contains(child)) continue;
                result.Add(child);
                pending.Enqueue(child);
            }
        }
        return result;
    }

    /// <summary>
    /// Each process's processor time so far, and their working sets added up. A process that
    /// has exited or can't be opened is left out.
    /// </summary>
    public static (Dictionary<int, TimeSpan> Cpu, long MemoryBytes) Sample(IEnumerable<int> pids)
    {
        var cpu = new Dictionary<int, TimeSpan>();
        long memory = 0;
        foreach (int pid in pids)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                cpu[pid] = process.TotalProcessorTime;
                memory += process.WorkingSet64;
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception) { }
        }
        return (cpu, memory);
    }
}
