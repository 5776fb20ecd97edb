using System.IO;

// Replaces a file in one step: the data goes to a temporary file beside the target, which then takes
// the target's place, so a write that fails leaves the old file whole.
public static class AtomicFile
{
    public static void Write(string path, byte[] data)
    {
        string temporary = path + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, data);
            File.Move(temporary, path, true);
        }
        catch
        {
            File.Delete(temporary);
            throw;
        }
    }
}
