/*
 * Each call creates a fresh folder under the temp path, named by a new GUID.
 */
namespace OptiControl.Tests;

static class TestDirectory
{
    public static string Create()
    {
        var path = Path.Combine(Path.GetTempPath(), "optictl-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
