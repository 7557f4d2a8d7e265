/*
 * Drives Mono's registry through NativeUserRegistry and the program's own targets. A user setting
 * is applied by one ChangeManager and restored by a second manager on the same journal folder, as
 * after a restart. Raw writes check that an absent state deletes a value and that a key is removed
 * only once it holds no values.
 */
using Microsoft.Win32;

namespace OptiControl.Tests;

/// <summary>Changes applied to Mono's registry through the program's own targets and factory.</summary>
public class RegistryChangeTests
{
    [Fact]
    public void UserSettingIsAppliedAndRestoredThroughTheJournalAfterARestart()
    {
        var setting = UserSettingTarget.Settings.First(s => s.Id == "mouse-speed");
        var registry = new NativeUserRegistry();
        // The restore must bring back the starting value "1"; the optimized state writes "0".
        registry.WriteRaw(setting.Key, setting.Value, RegistryState.String("1"));
        var dir = TestDirectory.Create();

        var target = new UserSettingTarget(setting.Id);
        var manager = new ChangeManager(new ChangeStore(dir), () => false, Platform.TargetFor);
        manager.Apply(target, Json.Encode(setting.OptimizedState()));
        // ReadRaw returns Data JSON-encoded, hence the quotes; the plain registry API reads the
        // bare string.
        Assert.Equal("\"0\"", registry.ReadRaw(setting.Key, setting.Value).Data);
        using (var key = Registry.CurrentUser.OpenSubKey(setting.Key)) Assert.Equal("0", key!.GetValue(setting.Value));

        var restarted = new ChangeManager(new ChangeStore(dir), () => false, Platform.TargetFor);
        // The new manager learns of the change from the journal alone; a fresh ChangeStore
        // afterwards reads Restored from disk.
        Assert.Equal("Applied", restarted.Store.Records.Single().Status);
        var (restored, failed) = restarted.RestoreAllPending();
        Assert.Equal((1, 0), (restored, failed.Count));
        Assert.Equal("\"1\"", registry.ReadRaw(setting.Key, setting.Value).Data);
        Assert.Equal("Restored", new ChangeStore(dir).Records.Single().Status);
    }

    [Fact]
    public void AbsentValueIsRestoredAsAbsentAndAKeyWithForeignValuesIsKept()
    {
        const string subKey = @"Software\OptiControl.Tests\Hive";
        var registry = new NativeUserRegistry();
        registry.WriteRaw(subKey, "Owned", RegistryState.Dword(5));
        var owned = registry.ReadRaw(subKey, "Owned");
        Assert.Equal((true, RegistryKind.Dword, "5"), (owned.Exists, owned.Kind, owned.Data));
        registry.WriteRaw(subKey, "Foreign", RegistryState.String("x"));
        Assert.True(registry.HasForeignEntries(subKey, "Owned"));

        // A state with Exists false deletes the value instead of storing an empty one.
        registry.WriteRaw(subKey, "Owned", new RegistryState { Exists = false });
        Assert.False(registry.ReadRaw(subKey, "Owned").Exists);
        // Refused while the foreign value is still in the key.
        Assert.False(registry.TryDeleteEmptySubKey(subKey));
        registry.WriteRaw(subKey, "Foreign", new RegistryState { Exists = false });
        Assert.True(registry.TryDeleteEmptySubKey(subKey));
        Assert.False(registry.SubKeyExists(subKey));
    }

    [Fact]
    public void StructuralCheckRefusesDataThatDoesNotMatchItsKind()
    {
        Assert.Throws<InvalidDataException>(() => RegistryHiveHelper.ValidateStructuralState(new RegistryState { Exists = true, Kind = RegistryKind.Dword, Data = "\"text\"" }));
        RegistryHiveHelper.ValidateStructuralState(RegistryState.Dword(1));
    }
}
