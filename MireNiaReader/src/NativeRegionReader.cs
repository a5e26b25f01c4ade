/*
 * Returns the game's current region as its enum name, or "UNKNOWN" if the read throws.
 */
namespace MireNia.Reader {
    internal static class NativeRegionReader {
        public static string Read(VisionLease lease) {
            return NativeRead.Safe(() => lease.Vision.GetCurrentRegion().ToString(), "UNKNOWN");
        }
    }
}
