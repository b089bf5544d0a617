/*
 * Decides whether a client may run by scanning the current session's processes for listed macro,
 * debugging and traffic tools, and caps concurrent holders on the machine at three through named
 * mutexes. The caller writes a mode line to standard input and gets one status line on standard
 * output, with an exit code to match: BLOCK plus a tool name (4), LIMIT (3), OK plus a hashed
 * machine id (0), or ERROR (1). In identity mode the slot is released right after the id is
 * printed. In guard mode the slot stays held and scans repeat until input ends or the parent
 * process exits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

internal static class ClientGuard {
  /// <summary>
  /// The Global namespace makes these names visible across logon sessions; the suffixes 1 to 3 are
  /// tried in order.
  /// </summary>
  private const string SlotPrefix = @"Global\TELTERIA.GameWindow.";
  private const int ScanIntervalMs = 5000;

  /// <summary>
  /// Scans only look at processes in this same session, so other users' programs never block this
  /// client.
  /// </summary>
  private static readonly int SessionId = Process.GetCurrentProcess().SessionId;
  /// <summary>
  /// Each rule starts with a display name that is returned on a match, followed by normalized
  /// executable-name aliases.
  /// </summary>
  private static readonly string[][] Rules = new[] {
    new[] { "Macro Recorder", "macrorecorder", "macrorecorderx64" },
    new[] { "Jitbit", "jitbit", "jitbitmacrorecorder" },
    new[] { "Mouse Recorder", "mouserecorder", "mouserecorderpremium" },
    new[] { "Mini Mouse Macro", "minimousemacro" },
    new[] { "Pulover", "pulover", "puloversmacrocreator", "macrocreator" },
    new[] { "AutoHotkey", "autohotkey", "autohotkeyu32", "autohotkeyu64", "autohotkey32", "autohotkey64", "autohotkeyux", "autohotkeya32" },
    new[] { "AutoIt", "autoit", "autoit3", "autoit3x64", "autoit3wrapper" },
    new[] { "TinyTask", "tinytask" },
    new[] { "QuickMacro", "quickmacro" },
    new[] { "GhostMouse", "ghostmouse", "ghostmousewin7" },
    new[] { "MacroGamer", "macrogamer" },
    new[] { "KeyPresser", "keypresser" },
    new[] { "WPE", "wpe", "wpepro", "wpex64" },
    new[] { "Cheat Engine", "cheatengine", "cheatenginei386", "cheatenginex8664" },
    new[] { "x64dbg", "x64dbg", "x32dbg" },
    new[] { "OllyDbg", "ollydbg" },
    new[] { "Process Hacker", "processhacker" },
    new[] { "Fiddler", "fiddler", "fiddlereverywhere", "fiddlerclassic" },
    new[] { "Charles", "charles", "charlesproxy" },
    new[] { "HTTP Debugger", "httpdebugger", "httpdebuggerui", "httpdebuggersvc" },
  };

  // Auto clickers and common system/development programs are never blocked.
  private static readonly HashSet<string> Excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
    "gsautoclicker", "gtautoclicker", "opautoclicker", "autoclicker", "autoclickerportable", "freeautoclicker",
    "unikey", "unikeynt", "evkey", "evkey32", "evkey64",
    "ultraviewer", "ultraviewerdesktop", "anydesk", "teamviewer", "teamviewerdesktop", "teamviewerqs",
    "discord", "obs32", "obs64", "lghub", "lghubagent", "razersynapse", "razersynapse3", "icue", "steelseriesgg", "steelseriesengine",
    "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "browser", "code", "notepad", "notepadpp",
  };

  /// <summary>
  /// Built once when the type is initialized; an alias listed under two rules would make
  /// Dictionary.Add throw and fail initialization.
  /// </summary>
  private static readonly Dictionary<string, string> ProcessRules = CreateProcessRules();
  private static readonly Regex CharlesTitle = new Regex(
      @"^Charles(?: Proxy(?:\b.*)?|\s+v?\d[\d.]*(?:\s.*)?|\s+-\s+Session.*)?$",
      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  // Original executable names frequently remain only on an unclaimed main window.
  private static readonly string[] AlternateTitles = new[] {
    "Pulover's Macro Creator", "Pulovers Macro Creator", "MiniMouseMacro", "Quick Macro",
    "Key Presser", "x32dbg",
  };

  /// <summary>
  /// EnumWindows keeps calling this for each top-level window while it returns true.
  /// </summary>
  private delegate bool EnumWindow(IntPtr handle, IntPtr unused);

  [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindow callback, IntPtr unused);
  [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint pid);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr handle, StringBuilder text, int length);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);
  [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry entry);
  [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry entry);
  [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

  /// <summary>
  /// Native layout of the wide-character Toolhelp process entry; Size must be filled in before the
  /// first Process32FirstW call.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct ProcessEntry {
    public uint Size, Usage, ProcessId;
    public UIntPtr DefaultHeapId;
    public uint ModuleId, Threads, ParentProcessId;
    public int BasePriority;
    public uint Flags;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Executable;
  }

  /// <summary>
  /// Walks a process snapshot to find this process's entry, then opens its parent.
  /// </summary>
  private static Process OpenParent() {
    using (Process current = Process.GetCurrentProcess()) {
      IntPtr snapshot = CreateToolhelp32Snapshot(0x00000002, 0);
      if (snapshot == new IntPtr(-1)) { throw new Win32Exception(); }
      try {
        ProcessEntry entry = new ProcessEntry { Size = (uint)Marshal.SizeOf(typeof(ProcessEntry)) };
        bool has = Process32FirstW(snapshot, ref entry);
        while (has) {
          if ((int)entry.ProcessId == current.Id) {
            Process parent = Process.GetProcessById((int)entry.ParentProcessId);
            try {
              // A parent that started after this process means its id now belongs to an unrelated
              // process, so that process is rejected.
              if (parent.StartTime > current.StartTime || parent.HasExited) {
                throw new InvalidOperationException("Launcher has exited.");
              }
              return parent;
            } catch {
              parent.Dispose();
              throw;
            }
          }
          has = Process32NextW(snapshot, ref entry);
        }
        throw new InvalidOperationException("Launcher process was not found.");
      } finally {
        CloseHandle(snapshot);
      }
    }
  }

  /// <summary>
  /// Inverts Rules into alias to display name, skipping index 0 so display names are not treated as
  /// aliases.
  /// </summary>
  private static Dictionary<string, string> CreateProcessRules() {
    Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (string[] rule in Rules) {
      for (int i = 1; i < rule.Length; i++) { result.Add(rule[i], rule[0]); }
    }
    return result;
  }

  /// <summary>
  /// Lowercases and keeps only ASCII letters and digits, so "AutoIt3_x64" becomes "autoit3x64".
  /// </summary>
  private static string Normalize(string value) {
    StringBuilder sb = new StringBuilder(value.Length);
    var lower = value.ToLowerInvariant();
    for (int i = 0; i < lower.Length; i++) {
      char c = lower[i];
      if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) { sb.Append(c); }
    }
    return sb.ToString();
  }

  /// <summary>
  /// Requires the product at the start of the title followed by the end, whitespace or a separator,
  /// so "WPE Pro" matches "WPE" but "WPEdit" does not.
  /// </summary>
  private static bool IsTitle(string window, string product) {
    if (!window.StartsWith(product, StringComparison.OrdinalIgnoreCase)) {
      return false;
    }
    if (window.Length == product.Length) {
      return true;
    }
    char next = window[product.Length];
    return char.IsWhiteSpace(next) || ".:_-–—[(".IndexOf(next) >= 0;
  }

  /// <summary>
  /// Returns a display name or null; checks run as exclusions, then executable aliases, then title
  /// rules.
  /// </summary>
  internal static string Match(string process, string title) {
    string key = Normalize(process);
    // Exclusion wins over every later rule, including any name that merely contains "autoclicker".
    if (Excluded.Contains(key) || key.Contains("autoclicker")) {
      return null;
    }

    string known;
    if (ProcessRules.TryGetValue(key, out known)) {
      return known;
    }

    // Unknown executable names are corroborated by the product named on the
    // window itself.
    string trimmedTitle = title.Trim();
    // Scan's first pass passes an empty title, so only the name checks above apply there.
    if (trimmedTitle.Length == 0) { return null; }
    foreach (string[] rule in Rules) {
      // The Charles rule uses a regex instead of IsTitle.
      bool matches = rule[0] == "Charles"
          ? CharlesTitle.IsMatch(trimmedTitle)
          : IsTitle(trimmedTitle, rule[0]);
      if (matches) {
        return rule[0];
      }
    }
    foreach (string alternate in AlternateTitles) {
      if (IsTitle(trimmedTitle, alternate)) { return "Macro / Debug"; }
    }

    // Handles "document - Application" titles: "script.ahk - AutoHotkey v2" yields "AutoHotkey
    // v2", which IsTitle accepts.
    int separator = trimmedTitle.LastIndexOf(" - ", StringComparison.Ordinal);
    if (separator >= 0) {
      string application = trimmedTitle.Substring(separator + 3);
      if (IsTitle(application, "AutoHotkey")) { return "AutoHotkey"; }
      if (IsTitle(application, "x64dbg") || IsTitle(application, "x32dbg")) { return "x64dbg"; }
    }
    return null;
  }

  /// <summary>
  /// Two passes: process names decide first; otherwise the remembered same-session names are
  /// matched again against their windows' titles.
  /// </summary>
  private static string Scan() {
    Dictionary<uint, string> names = new Dictionary<uint, string>();
    Process[] processes = Process.GetProcesses();
    try {
      foreach (Process process in processes) {
        try {
          if (process.SessionId != SessionId) { continue; }
          string name = process.ProcessName;
          string direct = Match(name, "");
          if (direct != null) { return direct; }
          // Names are kept even for excluded processes; Match rejects them again in the window
          // pass.
          names[(uint)process.Id] = name;
        } catch (InvalidOperationException) {
          // The process exits between enumeration and query.
        } catch (Win32Exception) {
          // The process cannot be queried.
        }
      }
    } finally {
      // Disposed in finally so early returns on a name match still release every handle.
      foreach (Process process in processes) { process.Dispose(); }
    }

    string blocked = null;
    // One buffer is reused across callbacks; GetWindowText cuts titles to its 512-character
    // capacity.
    StringBuilder title = new StringBuilder(512);
    EnumWindows(delegate (IntPtr handle, IntPtr unused) {
      uint pid;
      GetWindowThreadProcessId(handle, out pid);
      string name;
      if (!names.TryGetValue(pid, out name)) { return true; }
      title.Length = 0;
      // Windows with no text are skipped because a blank title can only fall back to name rules
      // already checked.
      if (GetWindowText(handle, title, title.Capacity) == 0) { return true; }
      blocked = Match(name, title.ToString());
      return blocked == null;   // Stop enumeration on the first match.
    }, IntPtr.Zero);
    return blocked;
  }

  /// <summary>
  /// Reads MachineGuid from the 64-bit registry view, then the 32-bit view, stopping at the first
  /// non-blank value.
  /// </summary>
  private static string MachineId() {
    string raw = null;
    RegistryView[] views = new[] { RegistryView.Registry64, RegistryView.Registry32 };
    foreach (RegistryView view in views) {
      using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
      using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
        if (key != null) { raw = key.GetValue("MachineGuid") as string; }
      }
      if (!string.IsNullOrWhiteSpace(raw)) { break; }
    }
    Guid guid;
    // A missing or malformed value throws, which Main reports as ERROR.
    if (!Guid.TryParse(raw, out guid)) { throw new InvalidOperationException(); }
    using (SHA256 digest = SHA256.Create()) {
      // Reformatting the parsed GUID in "D" form makes case and brace variants of the same GUID
      // hash the same; the result is 64 lowercase hex characters.
      byte[] value = digest.ComputeHash(Encoding.UTF8.GetBytes("TELTERIA/MachineId/v1:" + guid.ToString("D")));
      return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant();
    }
  }

  /// <summary>
  /// Returns the first of three slot mutexes this thread could take without waiting, or null when
  /// all are held.
  /// </summary>
  private static Mutex AcquireSlot() {
    MutexRights rights = MutexRights.Modify | MutexRights.Synchronize;
    SecurityIdentifier authenticatedUsers = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
    MutexSecurity security = new MutexSecurity();
    // Authenticated users get Modify and Synchronize so clients running under other accounts can
    // open and take the same slots.
    security.AddAccessRule(new MutexAccessRule(authenticatedUsers, rights, AccessControlType.Allow));
    for (int i = 1; i <= 3; i++) {
      string name = SlotPrefix + i;
      Mutex slot;
      try {
        slot = Mutex.OpenExisting(name, rights);
      } catch (WaitHandleCannotBeOpenedException) {
        bool created;
        try {
          slot = new Mutex(false, name, out created, security);
        } catch (UnauthorizedAccessException) {
          // Another user created the object before this user could open it.
          slot = Mutex.OpenExisting(name, rights);
        }
      }
      try {
        if (slot.WaitOne(0)) { return slot; }
      } catch (AbandonedMutexException) {
        // An abandoned mutex still passes ownership to this thread, so a slot left by a crashed
        // holder is reused.
        return slot;
      }
      // A slot held elsewhere is disposed before trying the next name.
      slot.Dispose();
    }
    return null;
  }

  private static void Say(string line) {
    Console.Out.WriteLine(line);
    Console.Out.Flush();
  }

  private static int Main() {
    try {
      // Any line other than the two modes exits with 1 and prints nothing.
      string mode = Console.ReadLine();
      if (mode != "identity" && mode != "guard") { return 1; }

      string blocked = Scan();
      if (blocked != null) { Say("BLOCK " + blocked); return 4; }
      // The name scan runs before a slot is taken, so a blocked client never occupies one.
      using (Mutex slot = AcquireSlot()) {
        if (slot == null) { Say("LIMIT"); return 3; }
        try {
          if (mode == "identity") { Say("OK " + MachineId()); return 0; }
          using (Process parent = OpenParent()) {
            using (ManualResetEvent closed = new ManualResetEvent(false)) {
              // Console.Read returns on the next character or at end of stream; either ends the
              // guard loop.
              ThreadStart reportClosure = delegate {
                // Wait for the console input to close; a read failure
                // counts as closed too.
                try { Console.Read(); } catch (System.IO.IOException) { }
                // Main may already have disposed the event after returning on BLOCK.
                try { closed.Set(); } catch (ObjectDisposedException) { }
              };
              Thread listener = new Thread(reportClosure);
              // Background, so a listener still blocked in Read cannot keep the process alive.
              listener.IsBackground = true;
              listener.Start();

              Say("OK " + MachineId());
              // Wake on the listener's EOF; the parent-exit check remains
              // the fallback.
              while (!closed.WaitOne(ScanIntervalMs) && !parent.HasExited) {
                blocked = Scan();
                if (blocked != null) { Say("BLOCK " + blocked); return 4; }
              }
            }
          }
        } finally {
          // Released on the same thread that acquired it, which a mutex requires.
          slot.ReleaseMutex();
        }
      }
      return 0;
    } catch (Exception) {
      // Every failure, including a missing parent or machine id, becomes the single ERROR line.
      Say("ERROR");
      return 1;
    }
  }
}
