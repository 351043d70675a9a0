/*
 * Decides whether a path or file URI names an existing local file that also appears in the
 * explicitly selected or project asset paths. The candidate and every allowed entry go through the
 * same normalization, which resolves a full path and requires the file to exist at call time.
 * Matching is then a case-insensitive comparison of those full paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dranonia.Core;

public static class AgentAssetAuthorizationPolicy
{
    public static bool IsAuthorizedLocalFile(
        string? candidate,
        IEnumerable<string> explicitlySelectedPaths,
        IEnumerable<string> projectAssetPaths)
    {
        string normalizedCandidate = NormalizeExistingLocalFile(candidate);
        // An empty result covers null or blank input, non-file URIs, unresolvable paths and files
        // that don't exist, so none of these is ever authorized.
        if (normalizedCandidate.Length == 0)
        {
            return false;
        }

        // Allowed entries that fail normalization become empty and are skipped by the length
        // check, so a missing file in either list can't match. A null list counts as empty.
        // Because case is ignored, "C:\A.png" matches "c:\a.png".
        return Enumerate(explicitlySelectedPaths).Concat(Enumerate(projectAssetPaths))
            .Select(NormalizeExistingLocalFile)
            .Any(path => path.Length > 0 && string.Equals(path, normalizedCandidate, StringComparison.OrdinalIgnoreCase));
    }

    private static IEnumerable<string> Enumerate(IEnumerable<string> paths)
        => paths ?? [];

    private static string NormalizeExistingLocalFile(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // Absolute URIs with any scheme other than file, such as http, are rejected here. A file
        // URI is turned into its local path below.
        if (Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && !uri.IsFile) return string.Empty;
        try
        {
            string fullPath = Path.GetFullPath(uri?.IsFile == true ? uri.LocalPath : value.Trim());
            return File.Exists(fullPath) ? fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : string.Empty;
        }
        catch
        {
            // Any exception from resolving the path or checking for the file means unauthorized.
            return string.Empty;
        }
    }
}
