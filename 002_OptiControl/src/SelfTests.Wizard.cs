namespace OptiControl;

internal static partial class SelfTests
{
    /// <summary>xunit-style checks the wizard cases use.</summary>
    internal static partial class Assert
    {
        /// <summary>Runs the action and returns its exception, which must be exactly of type T.</summary>
        public static T Throws<T>(Action action) where T : Exception
        {
            try { action(); }
            catch (Exception error) when (error.GetType() == typeof(T)) { return (T)error; }
            catch (Exception error) { throw new Exception($"Expected {typeof(T).Name}, got {error.GetType().Name}: {error.Message}", error); }
            throw new Exception($"Expected {typeof(T).Name}, nothing was thrown");
        }

        public static T Single<T>(IEnumerable<T> items) => Single(items, _ => true);

        public static T Single<T>(IEnumerable<T> items, Func<T, bool> match)
        {
            var found = items.Where(match).Take(2).ToArray();
            if (found.Length != 1) throw new Exception($"Expected exactly one matching item, found {(found.Length == 0 ? "none" : "more than one")}");
            return found[0];
        }
    }

    private static void MustFail(Action action, string message)
    {
        bool failed = false;
        try { action(); }
        catch { failed = true; }
        Require(failed, message);
    }

    private static void MustFail<T>(Func<T> action) => MustFail(() => { action(); }, "Expected failure");

    private static void MustFail<T>(Func<T> action, string message) => MustFail(() => { action(); }, message);

    /// <summary>Runs the next step and passes the value on, so steps can be chained in order.</summary>
    private static T Also<T>(this T value, Action next) { next(); return value; }

    private static T Also<T, TNext>(this T value, Func<TNext> next) { next(); return value; }

    /// <summary>Module settings with exactly these options selected.</summary>
    private static WizardModuleSettings ModuleWith(IEnumerable<string> options)
    {
        var module = new WizardModuleSettings();
        module.Selected.UnionWith(options);
        return module;
    }

    /// <summary>
    /// Fixture part of FakeTarget for owned operations: a unique identity, a fixed original, write
    /// counting and injected failures. A failing write keeps the previous value.
    /// </summary>
    sealed partial class FakeTarget : IOwnedChangeTarget
    {
        string committed;
        public FakeTarget()
        {
            committed = Value;
            OnWrite = state =>
            {
                if (WriteFailures > 0) { WriteFailures--; Value = committed; throw new IOException("fixture write failure"); }
                Writes++;
                if (ApplyFailures > 0) { ApplyFailures--; Value = committed; throw new IOException("fixture apply failure"); }
                committed = state;
            };
        }
        /// <summary>Writes that fail after being counted.</summary>
        public int ApplyFailures { get; set; }
        /// <summary>Writes that fail before they reach the target (not counted).</summary>
        public int WriteFailures { get; set; }
        public int Writes { get; set; }
        public string UUnique { get => Target; set => Target = value; }
        public string Current { get => Read(); set => committed = Value = value; }
        public string Primary => Current;
        string? original;
        /// <summary>Sets the starting value too, and is the fixed original a restore goes back to.</summary>
        public string? Original { get => original; set { original = value; if (value is not null) committed = Value = value; } }
        public string Identity => Kind + ":" + Target;
        public string? StateOwner { get; set; }
        public int BatchSupport { get; set; } = 4;
        public string? KnownOriginalState => original;
        public string? OptimizedState => null;
    }
}
