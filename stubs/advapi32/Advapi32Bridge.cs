/*
 * Unlike Windows, HKEY_CURRENT_USER is the only predefined root accepted here: HKEY_LOCAL_MACHINE
 * and the other roots give ERROR_INVALID_HANDLE.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

// Managed half of the advapi32.dll stand-in (stubs/advapi32). libadvapi32.so hands each Reg* call
// here with its pointers as IntPtr; the calls work on Mono's own Microsoft.Win32.Registry, and
// raw value bytes are converted by type (REG_SZ 1, REG_EXPAND_SZ 2, REG_BINARY 3, REG_DWORD 4,
// REG_MULTI_SZ 7, REG_QWORD 11) as the Windows API lays them out.
public static class Advapi32Bridge
{
    const int HKEY_CURRENT_USER = unchecked((int)0x80000001);
    const int KEY_SET_VALUE = 0x2, KEY_CREATE_SUB_KEY = 0x4;
    const int ERROR_SUCCESS = 0, ERROR_FILE_NOT_FOUND = 2, ERROR_INVALID_HANDLE = 6, ERROR_MORE_DATA = 234;
    const int REG_CREATED_NEW_KEY = 1, REG_OPENED_EXISTING_KEY = 2;

    static readonly Dictionary<long, RegistryKey> handles = new Dictionary<long, RegistryKey>();
    static long nextHandle = 0x1000;

    static RegistryKey Key(IntPtr h)
    {
        if (h.ToInt64() == HKEY_CURRENT_USER) return Registry.CurrentUser;
        lock (handles) {
            RegistryKey k;
            return handles.TryGetValue(h.ToInt64(), out k) ? k : null;
        }
    }

    static int Hand(RegistryKey k, IntPtr result)
    {
        if (k == null) return ERROR_FILE_NOT_FOUND;
        lock (handles) {
            long h = nextHandle++;
            handles[h] = k;
            Marshal.WriteIntPtr(result, new IntPtr(h));
        }
        return ERROR_SUCCESS;
    }

    static string Text(IntPtr p)
    {
        return p == IntPtr.Zero ? "" : Marshal.PtrToStringUni(p);
    }

    public static int RegOpenKeyExW(IntPtr hKey, IntPtr subKey, int samDesired, IntPtr result)
    {
        RegistryKey k = Key(hKey);
        if (k == null) return ERROR_INVALID_HANDLE;
        return Hand(k.OpenSubKey(Text(subKey), (samDesired & (KEY_SET_VALUE | KEY_CREATE_SUB_KEY)) != 0), result);
    }

    public static int RegCreateKeyExW(IntPtr hKey, IntPtr subKey, IntPtr result, IntPtr disp)
    {
        RegistryKey k = Key(hKey);
        if (k == null) return ERROR_INVALID_HANDLE;
        string sub = Text(subKey);
        bool existed;
        using (RegistryKey old = k.OpenSubKey(sub)) existed = old != null;
        if (disp != IntPtr.Zero) Marshal.WriteInt32(disp, existed ? REG_OPENED_EXISTING_KEY : REG_CREATED_NEW_KEY);
        return Hand(k.CreateSubKey(sub), result);
    }

    public static int RegQueryValueExW(IntPtr hKey, IntPtr name, IntPtr type, IntPtr data, IntPtr cbData)
    {
        RegistryKey k = Key(hKey);
        if (k == null) return ERROR_INVALID_HANDLE;
        string n = Text(name);
        object v = k.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (v == null) return ERROR_FILE_NOT_FOUND;
        int kind = (int)k.GetValueKind(n);
        byte[] raw = ToBytes(v, kind);
        if (type != IntPtr.Zero) Marshal.WriteInt32(type, kind);
        int room = Marshal.ReadInt32(cbData);
        Marshal.WriteInt32(cbData, raw.Length);
        if (data == IntPtr.Zero) return ERROR_SUCCESS;
        if (room < raw.Length) return ERROR_MORE_DATA;
        Marshal.Copy(raw, 0, data, raw.Length);
        return ERROR_SUCCESS;
    }

    public static int RegSetValueExW(IntPtr hKey, IntPtr name, int type, IntPtr data, int cbData)
    {
        RegistryKey k = Key(hKey);
        if (k == null) return ERROR_INVALID_HANDLE;
        byte[] raw = new byte[cbData];
        if (cbData > 0) Marshal.Copy(data, raw, 0, cbData);
        RegistryValueKind kind = (RegistryValueKind)type;
        k.SetValue(Text(name), FromBytes(raw, ref kind), kind);
        return ERROR_SUCCESS;
    }

    public static int RegDeleteValueW(IntPtr hKey, IntPtr name)
    {
        RegistryKey k = Key(hKey);
        if (k == null) return ERROR_INVALID_HANDLE;
        string n = Text(name);
        if (k.GetValue(n) == null) return ERROR_FILE_NOT_FOUND;
        k.DeleteValue(n);
        return ERROR_SUCCESS;
    }

    public static int RegCloseKey(IntPtr hKey)
    {
        RegistryKey k;
        lock (handles) {
            if (!handles.TryGetValue(hKey.ToInt64(), out k)) return ERROR_INVALID_HANDLE;
            handles.Remove(hKey.ToInt64());
        }
        k.Close();
        return ERROR_SUCCESS;
    }

    // Strings carry their terminating NUL; a multi string ends with one more.
    static byte[] ToBytes(object v, int kind)
    {
        switch (kind) {
            case 1: case 2: return Encoding.Unicode.GetBytes((string)v + "\0");
            case 7: return Encoding.Unicode.GetBytes(string.Join("\0", (string[])v) + "\0\0");
            case 4: return BitConverter.GetBytes((int)v);
            case 11: return BitConverter.GetBytes((long)v);
            default: return (byte[])v;
        }
    }

    // Any type Mono's registry can't hold is kept as binary.
    static object FromBytes(byte[] raw, ref RegistryValueKind kind)
    {
        string text = Encoding.Unicode.GetString(raw).TrimEnd('\0');
        switch ((int)kind) {
            case 1: case 2: return text;
            case 7: return text.Length == 0 ? new string[0] : text.Split('\0');
            case 4: return BitConverter.ToInt32(raw, 0);
            case 11: return BitConverter.ToInt64(raw, 0);
            // REG_NONE and other types this switch doesn't name are stored and read back as
            // REG_BINARY in this stub, whereas Windows keeps whatever type the caller set.
            default: kind = RegistryValueKind.Binary; return raw;
        }
    }
}
