/*
 * Allows unattended access only when central, outside recovery, enabled, and the job's
 * "unattended_authorized" value is boolean true.
 */
using System.Collections.Generic;

namespace Milenex.Assistance {
    internal static class UnattendedAccess {
        internal static bool Allowed(bool central, bool recovery, bool enabled, Dictionary<string, object> job) {
            object authorised;
            return central && !recovery && enabled != false && job.TryGetValue("unattended_authorized", out authorised) &&
                   authorised is bool && (bool)authorised;
        }
    }
}
