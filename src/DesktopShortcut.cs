/*
 * Installs the running executable into a per-version folder under local app data and keeps one
 * Desktop shortcut aimed at that copy. Current builds the paths from the running assembly.
 * ShouldOffer decides whether to prompt and Dismiss records a refusal. Create copies the file,
 * checks it by hash and writes the shortcut through a temporary file. VerifyAndRefresh then checks
 * the shortcut's target, which ReadTarget gets through ShortcutFile over WScript.Shell COM, and
 * tells Explorer to refresh.
 */
using System;
using System.Security.Cryptography;
using System.Reflection;
using System.Diagnostics;
using System.Web;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace Obnotia.Driver {
// Creates the one user-launch point on the Desktop.
// It replaces a stale OBNOTIA shortcut in place.
internal sealed class DesktopShortcut {
private readonly string source;
private readonly string folder;
private readonly string link;
private readonly string dismissed;
internal readonly string Target;
/// <summary>
/// Shell change event and flag values passed to SHChangeNotify: created or updated item, updated
/// directory, wide-string path, and flush without waiting.
/// </summary>
private const uint CreateItem = 0x00000002;
private const uint UpdateItem = 0x00002000;
private const uint UpdateDirectory = 0x00001000;
private const uint PathW = 5;
private const uint FlushNoWait = 0x00002000;
[DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
private static extern void SHChangeNotify(
    uint change, uint flags, string item, IntPtr unused);
internal const string Title = "OBNOTIA 현장 수거";
internal DesktopShortcut(string source, string data,
        string desktop, Version version) {
    this.source = source;
    folder = Path.Combine(data, "Apps");
    Target = Path.Combine(folder, version.ToString(3), "OBNOTIA-Driver.exe");
    // A null link means no Desktop folder was resolved; ShouldOffer and Create both check for it.
    link = string.IsNullOrWhiteSpace(desktop) ? null :
        Path.Combine(desktop, Title + ".lnk");
    dismissed = Path.Combine(data, "shortcut-declined");
}
internal static DesktopShortcut Current() {
    Assembly running = typeof(DesktopShortcut).Assembly;
    string data = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
        "OBNOTIA", "WindowsDriver");
    // Source shortcuts are exactly <desktop>\OBNOTIA 현장 수거.lnk.
    return new DesktopShortcut(running.Location, data,
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        running.GetName().Version);
}
internal bool Exists { get { return File.Exists(link); } }
internal bool PointsHere {
    get {
        // The installed copy must also exist, so a shortcut left pointing at a deleted copy counts
        // as not ours.
        if (!Exists || !File.Exists(Target)) return false;
        try {
            return string.Equals(ReadTarget(), Target,
                StringComparison.OrdinalIgnoreCase);
        } catch { return false; }
    }
}
// Verifies COM behavior, clears only our root hidden bit, and broadcasts
// both the child and Desktop parent so Explorer refreshes the shortcut view.
internal void VerifyAndRefresh(bool created) {
    if (!PointsHere) throw new Notice(
        "바탕 화면에서 바로가기를 확인하지 못했습니다. " +
        "내 정보에서 다시 만들어 주세요.");
    FileAttributes attr = File.GetAttributes(link);
    if ((attr & FileAttributes.Hidden) != 0) {
        File.SetAttributes(link, attr & ~FileAttributes.Hidden);
    }
    // The first call reports the .lnk file itself and the second its Desktop folder.
    SHChangeNotify(created ? CreateItem : UpdateItem, PathW | FlushNoWait,
        link, IntPtr.Zero);
    SHChangeNotify(UpdateDirectory, PathW | FlushNoWait,
        Path.GetDirectoryName(link), IntPtr.Zero);
}
internal void ShowLocation() {
    VerifyAndRefresh(false);
    ProcessStartInfo info = new ProcessStartInfo(
        Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.Windows), "explorer.exe"),
        "/select,\"" + link + "\"");
    info.UseShellExecute = false;
    // The using block only releases the process handle; it does not wait for Explorer.
    using (Process.Start(info)) { }
}
internal bool ShouldOffer {
    get {
        if (link == null || File.Exists(dismissed)) return false;
        if (!Exists) return true;
        // When running from the installed copy and a shortcut already exists, no offer is made
        // even if it points elsewhere.
        if (string.Equals(source, Target,
                StringComparison.OrdinalIgnoreCase)) return false;
        // A shortcut that cannot be read is treated as foreign and never offered for replacement.
        try { return CanUpdate(ReadTarget()); } catch { return false; }
    }
}
// Replace only an old installer shortcut with the same live base directory
// and semantic-version layout; never disturb unrelated files on the Desktop.
private bool CanUpdate(string old) {
    if (string.IsNullOrWhiteSpace(old)) return false;
    string oldVersion = Path.GetDirectoryName(old);
    string oldBase = Path.GetDirectoryName(oldVersion);
    Version a, b;
    // Example: old <data>\Apps\2.3.0\OBNOTIA-Driver.exe has base <data>\Apps and 2.3.0 < 2.4.1, so
    // it is true; an equal or newer version, or a folder name that is not a version, gives false.
    return string.Equals(Path.GetFileName(old), "OBNOTIA-Driver.exe",
            StringComparison.OrdinalIgnoreCase) &&
        string.Equals(oldBase, folder,
            StringComparison.OrdinalIgnoreCase) &&
        Version.TryParse(Path.GetFileName(oldVersion), out a) &&
        Version.TryParse(Path.GetFileName(
            Path.GetDirectoryName(Target)), out b) && a < b;
}
/// <summary>
/// Create deletes this marker, so a later successful install makes offers possible again.
/// </summary>
internal void Dismiss() { Directory.CreateDirectory(Path.GetDirectoryName(dismissed)); File.WriteAllText(dismissed, "1"); }
private static string Hash(string file) {
    using (FileStream stream = File.OpenRead(file))
    using (SHA256 sha = SHA256.Create()) {
        return Convert.ToBase64String(
            sha.ComputeHash(stream));
    }
}
private static string ShortcutFile(string path, string target = null) {
    // Microsoft COM IShellLinkW through the Windows Script Host ProgID.
    Type type = Type.GetTypeFromProgID("WScript.Shell", true);
    dynamic shell = Activator.CreateInstance(type);
    try {
        dynamic lnk = shell.CreateShortcut(path);
        try {
            if (target != null) {
                lnk.TargetPath = target;
                lnk.WorkingDirectory = Path.GetDirectoryName(target);
                lnk.IconLocation = target + ",0";
                lnk.Description = Title;
                lnk.Save();
            }
            // With no target this only opens the existing .lnk and returns its target, which is
            // how ReadTarget works.
            return (string)lnk.TargetPath;
        } finally { Marshal.FinalReleaseComObject(lnk); }
    } finally { Marshal.FinalReleaseComObject(shell); }
}
internal string ReadTarget() { return ShortcutFile(link); }
internal void Create() {
    if (link == null || !Directory.Exists(Path.GetDirectoryName(link)))
        throw new Notice("바탕 화면 폴더를 찾을 수 없습니다.");
    string old = Exists ? ReadTarget() : null;
    // A same-name shortcut is kept if it already points at Target or is an older install of ours;
    // anything else stops before any file is copied.
    if (old != null &&
            !string.Equals(old, Target,
                StringComparison.OrdinalIgnoreCase) && !CanUpdate(old))
        throw new Notice("바탕 화면에 같은 이름의 다른 바로가기가 있습니다. " +
            "기존 파일은 유지했습니다.");
    Directory.CreateDirectory(Path.GetDirectoryName(Target));
    // An existing copy is not overwritten, so the hash check below rejects a different file under
    // the same version.
    if (!File.Exists(Target)) File.Copy(source, Target);
    if (Hash(source) != Hash(Target))
        throw new Notice("같은 버전의 파일이 다릅니다. 기존 파일은 유지했습니다.");
    // When old already equals Target, the shortcut is left alone and only verified below.
    if (old == null || CanUpdate(old)) {
        // IShellLink writes one temporary shortcut; the destination is only
        // replaced after the new COM-readable target has been proven.
        string next = Path.Combine(Path.GetDirectoryName(link),
            System.Guid.NewGuid().ToString("N") + ".lnk");
        try {
            ShortcutFile(next, Target);
            // The temporary shortcut is read back through COM so a bad write never reaches the
            // real name.
            if (!string.Equals(ShortcutFile(next), Target,
                    StringComparison.OrdinalIgnoreCase))
                throw new IOException();
            // File.Move throws if a shortcut appeared at link after it was read.
            if (old == null) File.Move(next, link);
            else {
                // Checks that the shortcut is unchanged since it was read before replacing it.
                if (ReadTarget() != old) throw new IOException();
                File.Replace(next, link, null);
            }
        } finally { if (File.Exists(next)) File.Delete(next); }
    }
    // old == null selects the create event and an update otherwise.
    VerifyAndRefresh(old == null);
    if (File.Exists(dismissed)) File.Delete(dismissed);
}
}
}
