/*
 * Starts the hover stream for "hover-stream" followed by a positive id; any other arguments go
 * through the dispatcher, which prints one JSON line and returns its exit code.
 */
namespace MireNia.Reader {
    using System;

    internal static class Program {
        private static int Main(string[] args) {
            int parentId;
            if (args.Length == 2 && args[0] == "hover-stream" && int.TryParse(args[1], out parentId) && parentId > 0)
                return NativeHoverReader.Watch(Console.Out, parentId);
            return NativeResponseEncoder.Write(new NativeCommandDispatcher().Dispatch(args), Console.Out);
        }

    }
}
