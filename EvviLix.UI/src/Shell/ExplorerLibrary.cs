/*
 * Creates, flags and deletes a per-user Explorer navigation-pane entry that points at a folder,
 * using three places under HKEY_CURRENT_USER: the CLSID class key, a hide-desktop-icon value, and
 * the desktop namespace key. Register writes all three, notifies the shell and returns the braced
 * id, which callers then pass to UnmountRequested and Remove. Remove deletes the same three places
 * and also cleans up when Register fails partway. RequestUnmount and UnmountRequested share one
 * DWORD flag on the class key.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace EvviLix.UI.Shell;

/// <summary>Owns the user-scoped Explorer navigation entry for a mounted
/// library folder.  The CLSID is derived from the folder path, so it is
/// stable for a folder.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ExplorerLibrary
{
    const string Classes = @"Software\Classes\CLSID\";
    const string Explorer = @"Software\Microsoft\Windows\CurrentVersion\Explorer\";
    const string Namespace = Explorer + @"Desktop\NameSpace\";
    const string Hidden = Explorer + "HideDesktopIcons\\NewStartPanel";
    /// <summary>
    /// Register seeds this flag with 0, RequestUnmount sets it to 1, and UnmountRequested reports
    /// true only for exactly 1.
    /// </summary>
    const string UnmountValue = "EvviLixUnmountRequested";

    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    public static string Register(string folder, string label)
    {
        // The path is made absolute and upper-cased before hashing, so relative spellings or case
        // differences of one folder give one id; for example c:\lib and C:\LIB hash identically.
        folder = Path.GetFullPath(folder);
        var hash = SHA256.HashData(
            Encoding.UTF8.GetBytes("EvviLix.LibraryMount:" + folder.ToUpperInvariant()));
        // Only the first 16 of the 32 hash bytes form the Guid, and the braced "B" text is
        // upper-cased so every key and value name built from it matches.
        var id = new Guid(hash.AsSpan(0, 16)).ToString("B").ToUpperInvariant();
        var icon = Path.Combine(AppContext.BaseDirectory, "EvviLix.ico");
        // The icon is checked before any registry write, so this exception leaves nothing to clean
        // up.
        if (!File.Exists(icon))
        {
            throw new FileNotFoundException("Missing EvviLix library icon", icon);
        }

        try
        {
            using (var root = Registry.CurrentUser.CreateSubKey(Classes + id)!)
            {
        root.SetValue("", label);
        // Seeded as a DWORD so that RequestUnmount's int check accepts this entry.
        root.SetValue("EvviLixUnmountRequested", 0, RegistryValueKind.DWord);
        using (var unmount = root.CreateSubKey(@"shell\EvviLixUnmount")!)
        {
            unmount.SetValue("MUIVerb", "Unmount library", RegistryValueKind.String);
            unmount.SetValue("NeverDefault", "", RegistryValueKind.String);
            using var command = unmount.CreateSubKey("command")!;
            // Stored as REG_SZ so the command line is not expanded.
            var executable = Path.Combine(AppContext.BaseDirectory, "EvviLixDesktop.exe");
            command.SetValue("",
                "\"" + executable + "\" --unmount-library " + id,
                RegistryValueKind.String);
        }
        root.SetValue("System.IsPinnedToNameSpaceTree", 1, RegistryValueKind.DWord);
        root.SetValue("SortOrderIndex", 0x42, RegistryValueKind.DWord);
        using (var defaultIcon = root.CreateSubKey("DefaultIcon")!)
        {
            defaultIcon.SetValue("", "\"" + icon + "\",0", RegistryValueKind.String);
        }
        using (var server = root.CreateSubKey("InProcServer32")!)
        {
            server.SetValue("", @"%SystemRoot%\System32\shell32.dll",
                RegistryValueKind.ExpandString);
        }
        using (var instance = root.CreateSubKey("Instance")!)
        {
            instance.SetValue("CLSID", "{0E5AAE11-A475-4C5B-AB00-C66DE400274E}",
                RegistryValueKind.String); // filesystem back-end
        }
        using (var bag = root.CreateSubKey(@"Instance\InitPropertyBag")!)
        {
            bag.SetValue("Attributes", 0x11, RegistryValueKind.DWord);
            bag.SetValue("TargetFolderPath", folder, RegistryValueKind.ExpandString);
        }
        using (var shell = root.CreateSubKey("ShellFolder")!)
        {
            shell.SetValue("FolderValueFlags", 0x28, RegistryValueKind.DWord);
            shell.SetValue("Attributes", unchecked((int)0xF080004D), RegistryValueKind.DWord);
        }
        // Keep the entry off the desktop.
        using (var hidden = Registry.CurrentUser.CreateSubKey(Hidden)!)
        {
            hidden.SetValue(id, 1, RegistryValueKind.DWord);
        }
        using (var item = Registry.CurrentUser.CreateSubKey(Namespace + id)!)
        {
            item.SetValue("", label);
        }
        // The shell is notified only after every key exists, so Explorer rereads a complete entry.
        NotifyShell();
        return id;
            }
        }
        catch
        {
            // A partial registration must never remain after a write failure.
            Remove(id);
            throw;
        }
    }

    public static void RequestUnmount(Guid id)
    {
        using var k = Registry.CurrentUser.OpenSubKey(Classes + id.ToString("B"), true);
        // The flag is written only when the value already exists as a DWORD, so unknown ids are
        // ignored and no key is created.
        if (k?.GetValue(UnmountValue) is int) k.SetValue(UnmountValue, 1, RegistryValueKind.DWord);
    }

    public static bool UnmountRequested(string id)
    {
        using var k = Registry.CurrentUser.OpenSubKey(Classes + id);
        // A missing key, a missing value, a non-DWORD value or 0 all yield false.
        return k?.GetValue(UnmountValue) is int v && v == 1;
    }

    public static void Remove(string id)
    {
        // Passing false for throwOnMissingSubKey lets Remove run for ids that were never
        // registered or only partly registered.
        Registry.CurrentUser.DeleteSubKeyTree(Namespace + id, false);
        using (var hidden = Registry.CurrentUser.OpenSubKey(Hidden, true)) hidden?.DeleteValue(id, false);
        Registry.CurrentUser.DeleteSubKeyTree(Classes + id, false);
        NotifyShell();
    }

    private static void NotifyShell()
    {
        // The flush flag makes the call wait until the notification has been handled before it
        // returns.
        SHChangeNotify(0x08000000 /*SHCNE_ASSOCCHANGED*/, 0x1000 /*FLUSH*/, 0, 0);
    }
}
