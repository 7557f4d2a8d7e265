/*
 * Supplies in-memory fakes for the self-tests. The wizard fixture hands out one fake target per
 * kind and id, seeded with a JSON-encoded starting value chosen by kind. The compression and shell
 * fakes stand in for the real APIs and count their writes so tests can check them, and the shell
 * fake can also be set to fail one write.
 */
using System.Security.Principal;
using System.IO;
using Microsoft.Win32;

namespace OptiControl;

static partial class SelfTests
{
    private sealed partial class WizardFixture
    {
        public FakeTarget Get(string kind, string id)
        {
            // Targets are cached per (kind, id) pair, so repeated calls return the same object and
            // any change to its value persists.
            if (Targets.TryGetValue((kind, id), out var existing))
                return existing;
            // The assignment stores the new target and returns it in one step; an unknown kind
            // gets a plain placeholder string.
            return Targets[(kind, id)] = new FakeTarget
            {
                Kind = kind,
                Target = id,
                Value = kind switch
                {
                    "mouse" => Json.Encode(new MouseState { Speed = 13, Acceleration = 1, Threshold1 = 6, Threshold2 = 10 }),
                    "keyboard-access" => Json.Encode(new KeyboardAccessState { FilterFlags = 127, StickyFlags = 511, ToggleFlags = 63, WaitMs = 123 }),
                    "power" => Json.Encode(Plan),
                    "timer-lease" => Json.Encode(false),
                    "priority" => Json.Encode(32),
                    "affinity" => Json.Encode(0xFFUL),
                    _ => "fixture-original",
                },
            };
        }
    }

    private sealed class FakeCompression : IMemoryCompressionApi
    {
        public bool Enabled = true;
        public int Writes;
        public bool Read() => Enabled;
        public void Write(bool value)
        {
            Enabled = value;
            // Every call is counted, even one that writes the value already held.
            Writes++;
        }
    }

    private sealed class FakeShell : IDesktopVisibilityApi
    {
        /// <summary>
        /// Seeded with one visible window and one hidden window.
        /// </summary>
        public readonly Dictionary<ShellWindow, bool> Windows = new()
        {
            [new(100, 4, 10, "Shell_TrayWnd")] = true,
            [new(101, 4, 10, "SHELLDLL_DefView")] = false,
        };
        public int Writes;
        public bool FailOnce;
        public IReadOnlyList<ShellWindow> Discover() => Windows.Keys.ToArray();
        public bool Alive(ShellWindow w) => Windows.ContainsKey(w);
        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for a window that is not present.
        /// </summary>
        public bool Visible(ShellWindow w) => Windows[w];
        public void SetVisible(ShellWindow w, bool value)
        {
            // The value and counter change before the injected failure, so a failing call still
            // alters state and is counted. Clearing FailOnce means only the next call throws.
            Windows[w] = value;
            Writes++;
            if (FailOnce)
            {
                FailOnce = false;
                throw new IOException("shell failure");
            }
        }
    }
}
