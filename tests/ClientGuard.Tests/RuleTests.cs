/*
 * Calls ClientGuard.Match with a process name and a window title, and checks the label it returns,
 * or null when nothing matches. The cases cover exclusions beating every rule, normalised names,
 * whole-word title matches, titles that need extra words, and the last " - " segment of a title.
 * One test calls the private AcquireSlot through reflection to check the instance limit.
 */
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

public class RuleTests {
  [Fact]
  public void ExclusionsWinOverEveryRule() {
    // An excluded process name gives null even with a title that would match on its own.
    Assert.Null(ClientGuard.Match("chrome", "Cheat Engine 7.5"));
    Assert.Null(ClientGuard.Match("SuperAutoClicker", "Cheat Engine 7.5"));
  }

  [Fact]
  public void KnownExecutableMatchesAfterNormalising() {
    // The suffixed name still maps to the label, so names are normalised before lookup.
    Assert.Equal("Cheat Engine", ClientGuard.Match("Cheat Engine-x86_64", ""));
  }

  [Fact]
  public void UnknownNameWithEmptyTitleMatchesNothing() {
    Assert.Null(ClientGuard.Match("sleep", " "));
  }

  [Fact]
  public void TitleNamesProductOnlyAtBoundary() {
    // A match at the start of a longer word, or a word with a trailing letter, doesn't count.
    Assert.Null(ClientGuard.Match("app", "Charlestown"));
    Assert.Null(ClientGuard.Match("app", "Cheat Engines"));
    Assert.Equal("Cheat Engine", ClientGuard.Match("app", "Cheat Engine 7.5"));
  }

  [Fact]
  public void CharlesNeedsVersionProxyOrSession() {
    // The word alone isn't enough: a version, proxy or session must go with it.
    Assert.Null(ClientGuard.Match("app", "Charles Dickens"));
    Assert.Equal("Charles", ClientGuard.Match("app", "Charles 4.6.2 - Session 1"));
  }

  [Fact]
  public void AlternateTitleGivesMacroOrDebug() {
    Assert.Equal("Macro / Debug", ClientGuard.Match("app", "Pulover's Macro Creator"));
  }

  [Fact]
  public void LastSegmentNamesHostApplication() {
    Assert.Equal("AutoHotkey", ClientGuard.Match("app", "a.ahk - AutoHotkey"));
    Assert.Equal("x64dbg", ClientGuard.Match("app", "app.exe - x32dbg"));
  }

  [Fact]
  public void FourthInstanceGetsNoSlot() {
    // Each call returns a held Mutex, or null when no slot is free.
    MethodInfo acquire = typeof(ClientGuard).GetMethod("AcquireSlot", BindingFlags.NonPublic | BindingFlags.Static);
    Mutex[] slots = new Mutex[4];
    using (Barrier held = new Barrier(slots.Length)) {
      Thread[] threads = Enumerable.Range(0, slots.Length).Select(i => new Thread(() => {
        slots[i] = (Mutex)acquire.Invoke(null, null);
        // The barrier keeps every slot held until all four threads have tried, so no release frees
        // a slot for a later caller.
        held.SignalAndWait();
        // A Mutex must be released by the thread that acquired it, so each thread releases its
        // own.
        if (slots[i] != null) { slots[i].ReleaseMutex(); slots[i].Dispose(); }
      })).ToArray();
      foreach (Thread thread in threads) { thread.Start(); }
      foreach (Thread thread in threads) { thread.Join(); }
    }
    // Exactly three of the four concurrent callers get a slot.
    Assert.Equal(3, slots.Count(slot => slot != null));
  }
}
