/*
 * Runs the guard launcher as a child process and checks what it prints and its exit code for each
 * mode. Start sends the mode as the first stdin line and gives each test its own registry folder.
 * Run reads all output for the one-shot modes. The guard-mode tests read single lines with a
 * timeout, then close stdin, end the launcher or start a blocked process. The tests expect exit
 * code 0 with an "OK" line, 4 with a "BLOCK" line, and 1 for a bad mode or a fault.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Each test starts stubs/run as the launcher does. One class, so they run one at a time: a blocked
// process or window of one test would be seen by the others.
public class JobTests : IDisposable {
  /// <summary>
  /// The path is built from the test output folder, so the launcher is found whatever the working
  /// directory is.
  /// </summary>
  private static readonly string Launch = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/run"));
  // This test's MONO_REGISTRY_PATH, which also holds its blocked executable.
  private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

  /// <summary>
  /// Removes the folder and everything written into it, including the copied executable. xUnit
  /// makes a new instance for each test, so each test gets a fresh folder.
  /// </summary>
  public void Dispose() { Directory.Delete(folder, true); }

  /// <summary>
  /// file and arguments let a test start a different program with the same environment and stdin.
  /// The mode line is flushed at once so the child gets it before any output is awaited.
  /// </summary>
  private Process Start(string mode, string file = null, string arguments = "") {
    ProcessStartInfo info = new ProcessStartInfo(file ?? Launch, arguments) {
      UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
    };
    // Points the child at this test's folder, so the values that WriteMachineGuid writes are the
    // ones the child reads.
    info.EnvironmentVariables["MONO_REGISTRY_PATH"] = folder;
    Process guard = Process.Start(info);
    guard.StandardInput.WriteLine(mode);
    guard.StandardInput.Flush();
    return guard;
  }

  private int Run(string mode, out string output) {
    using (Process guard = Start(mode)) {
      // Output is read to the end before WaitForExit, so a child that fills the pipe cannot block
      // both sides.
      output = guard.StandardOutput.ReadToEnd();
      guard.WaitForExit();
      return guard.ExitCode;
    }
  }

  private static string ReadLine(Process guard) {
    // Reads asynchronously so that a silent child fails the test after 20 s instead of hanging it.
    Task<string> line = guard.StandardOutput.ReadLineAsync();
    Assert.True(line.Wait(20000), "No reply line.");
    return line.Result;
  }

  private void WriteMachineGuid(string value) {
    // Builds the key as nested folders with a values.xml file, the layout the registry path uses.
    string key = Path.Combine(folder, "LocalMachine/software/microsoft/cryptography");
    Directory.CreateDirectory(key);
    File.WriteAllText(Path.Combine(key, "values.xml"),
        "<values><value name=\"MachineGuid\" type=\"string\">" + value + "</value></values>");
  }

  private Process StartBlocked() {
    string copy = Path.Combine(folder, "tinytask");
    // The copy is named "tinytask", which is what the guard reports, but it runs as sleep for 60
    // s.
    File.Copy("/bin/sleep", copy);
    return Process.Start(copy, "60");
  }

  [Fact]
  public void IdentityReportsSaltedHashOfMachineGuid() {
    // A fixed GUID keeps the expected salted hash below stable.
    WriteMachineGuid("0f8fad5b-d9cb-469f-a165-70867728950e");
    string output;
    Assert.Equal(0, Run("identity", out output));
    Assert.Equal("OK deaecb2d710274cf1b96ad732d06d2d69a4c2bb7c613b2b8e17b801b021f2aa3\n", output);
  }

  [Fact]
  public void GuardEndsWhenInputCloses() {
    using (Process guard = Start("guard")) {
      Assert.Matches("^OK [0-9a-f]{64}$", ReadLine(guard));
      guard.StandardInput.Close();
      Assert.True(guard.WaitForExit(10000));
      Assert.Equal(0, guard.ExitCode);
    }
  }

  [Fact]
  public void GuardEndsWhenLauncherExits() {
    // This launcher exits 5 s after starting the guard, whose input stays open.
    using (Process launcher = Start("guard", "/bin/bash", "-c \"'" + Launch + "' 0<&0 & sleep 5\"")) {
      Assert.StartsWith("OK ", ReadLine(launcher));
      Assert.True(launcher.StandardOutput.ReadToEndAsync().Wait(20000), "The guard outlived its launcher.");
    }
  }

  [Fact]
  public void BlockedProcessIsReported() {
    using (Process blocked = StartBlocked()) {
      try {
        string output;
        // Identity mode reports the running blocked process instead of the hash.
        Assert.Equal(4, Run("identity", out output));
        Assert.Equal("BLOCK TinyTask\n", output);
      } finally {
        blocked.Kill();
      }
    }
  }

  [Fact]
  public void BlockedWindowTitleIsReported() {
    using (Process xterm = Process.Start("xterm", "-T \"a.ahk - AutoHotkey\"")) {
      try {
        string output;
        int code, tries = 0;
        // Retries until the window is up.
        do { Thread.Sleep(500); code = Run("identity", out output); } while (code == 0 && ++tries < 20);
        Assert.Equal("BLOCK AutoHotkey\n", output);
        Assert.Equal(4, code);
      } finally {
        xterm.Kill();
        xterm.WaitForExit();
      }
    }
  }

  [Fact]
  public void GuardReportsToolStartedAfterOk() {
    using (Process guard = Start("guard")) {
      Assert.StartsWith("OK ", ReadLine(guard));
      using (Process blocked = StartBlocked()) {
        try {
          // The tool starts only after OK was printed, so this shows that guard mode keeps
          // scanning and then exits with 4.
          Assert.Equal("BLOCK TinyTask", ReadLine(guard));
          Assert.True(guard.WaitForExit(10000));
          Assert.Equal(4, guard.ExitCode);
        } finally {
          blocked.Kill();
        }
      }
    }
  }

  [Fact]
  public void BadModeIsSilentAndFaultSaysError() {
    string output;
    // An unknown mode and an empty mode both exit 1 silently. A MachineGuid that can't be parsed
    // prints ERROR before exiting 1.
    Assert.Equal(1, Run("scan", out output));
    Assert.Equal("", output);
    Assert.Equal(1, Run("", out output));
    Assert.Equal("", output);
    WriteMachineGuid("not-a-guid");
    Assert.Equal(1, Run("identity", out output));
    Assert.Equal("ERROR\n", output);
  }
}
