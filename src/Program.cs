namespace BelleDex;

public static class Program
{
    public static int Main(string[] args)
    {
        // Each command hands its exit code back; anything else gets the usage line and 2.
        switch (args)
        {
            case ["office"]: return OfficeBridge.Serve();
            case ["apps", var ext]: return OpenWith.List(ext);
            case ["open", var ext, var id, .. var files] when files.Length > 0: return OpenWith.Open(ext, id, files);
            case ["openwith", var file]: return OpenWith.Dialog(file);
            default:
                Console.Error.WriteLine("usage: Program office | apps EXT | open EXT APP-ID FILE... | openwith FILE");
                return 2;
        }
    }
}
