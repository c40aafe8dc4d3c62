using GaldaVio.MeshImporter;

// Entry point. With no arguments the tool serves JSON-RPC over stdio.
// Any arguments exit with code 1.
internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length == 0)
        {
            // The protocol loop's result becomes the process exit code; the client is built
            // through the factory, not here.
            return await MeshProtocol.RunAsync(
                Console.OpenStandardInput(),
                Console.OpenStandardOutput(),
                () => new MeshClient());
        }
        return 1;
    }
}
