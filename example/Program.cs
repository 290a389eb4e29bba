// The host's part, as a game does it: find the game's server, then make a JSON and a binary call.
// Run it against the stand-in game server: dotnet run --project example -- http://localhost:17300
using System;
using BraroNia.RPC;
using ByteBuffer;

namespace Example
{
    enum Op : ushort
    {
        Ping = 1
    }

    class Program
    {
        static int Main(string[] args)
        {
            RPCClient client = new RPCClient.Builder()
                .WithCustomResolveURL(args.Length > 0 ? args[0] : "http://localhost:17300")
                .WithGame("example")
                .AddHeader("Session", "example-session")
                .Build();
            client.WaitTilReady();
            if (!client.IsReady())
            {
                Console.WriteLine("no server found");
                return 1;
            }
            Console.WriteLine("server: " + client.GetServerAddress().Result);

            string[] words = client.CallRpc<string[], string[]>("echo", new[] { "hello", "server" }).Result;
            Console.WriteLine("echo: " + string.Join(" ", words));

            NetPack pack = client.CallRpc(Op.Ping, request =>
            {
                byte[] content = { 1, 2, 3 };
                Array.Copy(content, 0, request.Buffer, request.Size, content.Length);
                request.Size += (uint)content.Length;
            }).Result;
            Console.WriteLine("pack: opcode " + pack.OpCode + ", bytes " + BitConverter.ToString(pack.Buffer, 0, (int)pack.Size));
            return 0;
        }
    }
}
