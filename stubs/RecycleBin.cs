// Stand-in for the Windows Recycle Bin (the shell's, which this machine lacks). The runtime sends a
// meeting folder to it through its RecycleBin; this one moves the folder whole into the bin folder
// the test names, where it can still be found.
namespace Telranex.Stubs;

internal sealed class RecycleBin(string bin)
{
    public void Send(string directory)
    {
        Directory.CreateDirectory(bin);
        Directory.Move(directory, Path.Combine(bin, Path.GetFileName(Path.TrimEndingDirectorySeparator(directory))));
    }
}
