/*
 * Builds work requests either from matching arrays of parameter names and values or by parsing a
 * text of one or more requests; every request gets the same parallel flag, and parsed ones also
 * get the entries of the given property bag.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SELREFEN.Util.JobProcessor
{
    /// <summary>
    /// Makes work requests. The text form is the one WorkRequest.ToString writes: "job()",
    /// "job(A=1, B=x)" or a bare "job"; several requests may follow each other, separated by
    /// white space or ';'.
    /// </summary>
    public static class WorkRequestFactory
    {
        /// <summary>
        /// \G anchors each match where the previous one ended, so no text is skipped; a name stops
        /// at white space, ';', parentheses, ',' or '=', and the parameter text ends at the first
        /// ')'.
        /// </summary>
        private static readonly Regex request = new Regex(
            @"\G[\s;]*(?<name>[^\s;(),=]+)\s*(?:\((?<params>[^)]*)\))?[\s;]*", RegexOptions.Compiled);

        public static WorkRequest Make(string jobName, string[] paramNames, string[] paramValues, bool isParallelJob)
        {
            if (string.IsNullOrEmpty(jobName)) throw new ArgumentException("a work request needs a job name", "jobName");
            var names = paramNames ?? new string[0];
            var values = paramValues ?? new string[0];
            if (names.Length != values.Length) throw new ArgumentException("parameter names and values differ in number");

            var req = new WorkRequest { JobName = jobName, IsParallel = isParallelJob };
            for (int i = 0; i < names.Length; i++)
            {
                req.Parameters[names[i]] = values[i];
            }
            return req;
        }

        public static List<WorkRequest> MakeListFromReqString(string workRequests, bool isParallelJob, Dictionary<string, string> propertyBag)
        {
            if (string.IsNullOrWhiteSpace(workRequests)) throw new FormatException("empty work request");
            var list = new List<WorkRequest>();
            int at = 0;
            while (at < workRequests.Length)
            {
                Match m = request.Match(workRequests, at);
                // A zero-length match would leave at unchanged and loop forever; a stray '(' as in
                // "job(" fails here on the next pass.
                if (!m.Success || m.Length == 0) throw new FormatException(string.Format("malformed work request '{0}' at {1}", workRequests, at));
                at += m.Length;

                var req = new WorkRequest { JobName = m.Groups["name"].Value, IsParallel = isParallelJob };
                // E.g. "copy(A=1, B= x)" gives A="1" and B="x"; "job()" and a bare "job" split
                // into one empty string, which is skipped.
                foreach (var param in m.Groups["params"].Value.Split(','))
                {
                    if (param.Trim().Length == 0) continue;
                    int eq = param.IndexOf('=');
                    // eq of 0 means an empty name, as in "=1".
                    if (eq <= 0) throw new FormatException(string.Format("parameter '{0}' of '{1}' is not name=value", param.Trim(), req.JobName));
                    req.Parameters[param.Substring(0, eq).Trim()] = param.Substring(eq + 1).Trim();
                }
                if (propertyBag != null)
                {
                    foreach (var p in propertyBag) req.PropertyBag[p.Key] = p.Value;
                }
                list.Add(req);
            }
            return list;
        }
    }
}
