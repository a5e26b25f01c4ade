/*
 * Holds a command's exit code and JSON payload, and writes the payload as one line. Ok always uses
 * exit code 0, and Fail uses the caller's code. Both copy the incoming dictionary before setting
 * "ok", so a caller's "ok" or "error" key is overwritten.
 */
namespace MireNia.Reader {
    using System.Collections.Generic;

    internal sealed class NativeCommandResult {
        internal readonly int ExitCode;
        internal readonly Dictionary<string, object> Payload;

        private NativeCommandResult(int exitCode, Dictionary<string, object> payload) {
            ExitCode = exitCode;
            Payload = payload;
        }

        internal static NativeCommandResult Ok(Dictionary<string, object> data) {
            // The copy leaves the caller's dictionary unchanged.
            var payload = new Dictionary<string, object>(data);
            payload["ok"] = true;
            return new NativeCommandResult(0, payload);
        }

        internal static NativeCommandResult Fail(string message, int code, Dictionary<string, object> extra = null) {
            var payload = extra != null ? new Dictionary<string, object>(extra) : new Dictionary<string, object>();
            payload["ok"] = false;
            payload["error"] = message;
            return new NativeCommandResult(code, payload);
        }
    }

    internal static class NativeResponseEncoder {
        internal static string Encode(NativeCommandResult result) {
            // MaxJsonLength is raised so that a large card list is not rejected by the
            // serializer's default length limit.
            return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(result.Payload);
        }
        internal static int Write(NativeCommandResult result, System.IO.TextWriter output) {
            output.WriteLine(Encode(result));
            // Returning the exit code lets a caller write and return in one expression.
            return result.ExitCode;
        }
    }
}
