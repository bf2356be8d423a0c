/*
 * Wraps Windows networking calls from mpr.dll and netapi32.dll. It signs in to a share and
 * disconnects from it, resolves a mapped drive letter to its UNC path, and lists a server's
 * visible disk shares. Connect and Disconnect first reduce any deeper path to \\server\share with
 * ShareRoot. Native errors come back as the system's message text, either as Connect's return
 * value or in LastEnumMessage, rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace LanTester;

/// <summary>Windows networking: sign-in to a share, the UNC path behind a mapped drive, a server's share list.</summary>
static class NetShare
{
    const int RESOURCETYPE_DISK = 1;
    const int CONNECT_NONE = 0;
    const int ERROR_MORE_DATA = 234;
    const int MAX_PREFERRED_LENGTH = -1;
    const uint STYPE_MASK = 0xFF, STYPE_DISKTREE = 0;

    /// <summary>
    /// A class rather than a struct, so the marshaller passes it by reference; WNetAddConnection2
    /// takes a pointer to this structure. The field order follows the native NETRESOURCE.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    sealed class NETRESOURCE
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        public string lpLocalName;
        public string lpRemoteName;
        public string lpComment;
        public string lpProvider;
    }

    /// <summary>
    /// Read straight out of the buffer NetShareEnum returns, so its layout must match the native
    /// SHARE_INFO_1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHARE_INFO_1
    {
        public string shi1_netname;
        public uint shi1_type;
        public string shi1_remark;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetAddConnection2W")]
    static extern int WNetAddConnection2(NETRESOURCE netResource, string password, string userName, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetCancelConnection2W")]
    static extern int WNetCancelConnection2(string name, int flags, bool force);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetGetConnectionW")]
    static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    static extern int NetShareEnum(string serverName, int level, out IntPtr buffer, int prefMaxLen,
        out int entriesRead, out int totalEntries, ref int resumeHandle);

    [DllImport("netapi32.dll")]
    static extern int NetApiBufferFree(IntPtr buffer);

    /// <summary>Why the last ListShares gave nothing; "" after a listing that worked.</summary>
    public static string LastEnumMessage { get; private set; } = "";

    /// <summary>Signs in to the share of <paramref name="path"/>; null on success, else the system's message.</summary>
    public static string Connect(string path, string user, string password)
    {
        // Only the type and remote name are filled in, so no local drive letter is mapped.
        var resource = new NETRESOURCE { dwType = RESOURCETYPE_DISK, lpRemoteName = ShareRoot(path) };
        int rc = WNetAddConnection2(resource, password, user, CONNECT_NONE);
        return rc == 0 ? null : new Win32Exception(rc).Message;
    }

    /// <summary>
    /// Forces the cancel even when files are still open; the result code is ignored.
    /// </summary>
    public static void Disconnect(string path) => WNetCancelConnection2(ShareRoot(path), 0, true);

    /// <summary>The UNC path behind a mapped drive such as "Z:", or null when it isn't one.</summary>
    public static string GetRemoteName(string drive)
    {
        var remote = new StringBuilder(260);
        int length = remote.Capacity;
        int rc = WNetGetConnection(drive, remote, ref length);
        // On ERROR_MORE_DATA the first call reports the length it needs, and the second call uses
        // a buffer of that size.
        if (rc == ERROR_MORE_DATA)
        {
            remote = new StringBuilder(length);
            rc = WNetGetConnection(drive, remote, ref length);
        }
        return rc == 0 ? remote.ToString() : null;
    }

    /// <summary>The disk shares on \\server, special ($) ones left out, sorted; empty on failure.</summary>
    public static string[] ListShares(string server)
    {
        int resume = 0;
        // MAX_PREFERRED_LENGTH asks for every entry in one buffer, so the resume handle is never
        // passed to a further call. A trailing backslash, as in \\server\, is trimmed off.
        int rc = NetShareEnum(server.Trim().TrimEnd('\\'), 1, out IntPtr buffer, MAX_PREFERRED_LENGTH, out int read, out _, ref resume);
        var names = new List<string>();
        try
        {
            if (rc != 0)
            {
                LastEnumMessage = new Win32Exception(rc).Message;
                return new string[0];
            }
            // Entries lie back to back, so entry i starts i times the struct size into the buffer.
            int size = Marshal.SizeOf(typeof(SHARE_INFO_1));
            for (int i = 0; i < read; i++)
            {
                var info = (SHARE_INFO_1)Marshal.PtrToStructure(buffer + i * size, typeof(SHARE_INFO_1));
                // The low byte holds the base share type, and 0 means a disk share. Names ending
                // in $ are the special shares and are left out.
                if ((info.shi1_type & STYPE_MASK) == STYPE_DISKTREE && !info.shi1_netname.EndsWith("$"))
                    names.Add(info.shi1_netname);
            }
        }
        finally
        {
            // Also runs on the early failure return, freeing any buffer the call allocated.
            if (buffer != IntPtr.Zero) NetApiBufferFree(buffer);
        }
        names.Sort(StringComparer.OrdinalIgnoreCase);
        LastEnumMessage = "";
        return names.ToArray();
    }

    /// <summary>\\server\share\dir gives \\server\share; anything else stays as it is.</summary>
    static string ShareRoot(string path)
    {
        string p = path.Trim();
        if (!p.StartsWith(@"\\")) return p;
        string[] parts = p.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        // Example: \\srv\data\a\b splits into srv, data, a and b and gives \\srv\data, while \\srv
        // alone has one part and is returned unchanged. Empty entries are dropped, so doubled
        // backslashes collapse.
        return parts.Length >= 2 ? @"\\" + parts[0] + @"\" + parts[1] : p;
    }
}
