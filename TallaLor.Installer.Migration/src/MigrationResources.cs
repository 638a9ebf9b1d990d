/*
 * Checks that the installed DATA.INI and a separately staged factory DATA.INI are unchanged copies
 * of the given bytes and describe an ordinary resource profile. It does this through a helper
 * assembly loaded from authenticated bytes and called by reflection. The helper's bytes are first
 * checked against their pin, and both documents are loaded and compared. The helper's gray and
 * chibi queries then run, and both files are checked again for changes. Finally, the staged load
 * order must equal the installed one with graymap.grf removed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;

namespace TallaLor.Installer.Migration;
internal static class MigrationResources {
    const BindingFlags Methods = BindingFlags.Static | BindingFlags.NonPublic;
    const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic;
    const int MaximumSettings = 1024 * 1024;
    /// <summary>
    /// A null method means the expected helper member was not found. Exceptions raised inside the
    /// helper are rewrapped as InvalidDataException with the original as inner exception.
    /// </summary>
    static object Invoke(MethodInfo method, object instance, params object[] arguments) {
        if (method is null) throw new InvalidDataException("The maintained resource-profile API changed.");
        try { return method.Invoke(instance, arguments)!; }
        catch (TargetInvocationException ex) when (ex.InnerException is not null) { throw new InvalidDataException("The maintained resource profile could not be validated.", ex.InnerException); }
    }
    /// <summary>
    /// Produces lowercase hex without dashes, the form compared against helperPin.Sha256.
    /// </summary>
    static string Hash(byte[] bytes) { using SHA256 sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    internal static void Validate(string root, byte[] authenticatedHelper, MigrationPin helperPin, string stagedFactoryDataIniPath, byte[] sourceDataIni, byte[] signedFactoryDataIni) {
        if (authenticatedHelper is null || authenticatedHelper.Length == 0 || authenticatedHelper.Length > 16 * 1024 * 1024 ||
            helperPin is null || helperPin.Bytes != authenticatedHelper.Length || Hash(authenticatedHelper) != helperPin.Sha256 ||
            sourceDataIni is null || sourceDataIni.Length > MaximumSettings || signedFactoryDataIni is null || signedFactoryDataIni.Length > MaximumSettings) throw new InvalidDataException("The signed resource-profile inputs changed.");
        string rootSettings = Path.Combine(Path.GetFullPath(root), "DATA.INI"), stagedSettings = Path.GetFullPath(stagedFactoryDataIniPath);
        // Paths are compared in full form, ignoring case, so the staged copy must be a different
        // file than the installed DATA.INI.
        if (stagedSettings.Equals(rootSettings, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The signed factory resource profile must be staged separately.");
        Assembly assembly = Assembly.Load(authenticatedHelper);
        Type documentType = assembly.GetType("AgeOfBeldemex.ResourceToggle.DataIniDocument", true)!, programType = assembly.GetType("AgeOfBeldemex.ResourceToggle.Program", true)!;
        MethodInfo load = documentType.GetMethod("Load", Methods)!, unchanged = documentType.GetMethod("IsUnchanged", Members)!, current = documentType.GetMethod("IsCurrentFileUnchanged", Members)!;
        FieldInfo marker = documentType.GetField("Marker", Members)!; if (marker is null) throw new InvalidDataException("The maintained resource-profile marker API changed.");
        object baseline = Invoke(load, null, rootSettings), staged = Invoke(load, null, stagedSettings);
        if (!(bool)Invoke(unchanged, baseline, sourceDataIni) || !(bool)Invoke(unchanged, staged, signedFactoryDataIni)) throw new InvalidDataException("A resource profile changed before validation.");
        List<string> resources = (List<string>)Invoke(programType.GetMethod("GetResources", Methods)!, null, baseline), stagedResources = (List<string>)Invoke(programType.GetMethod("GetResources", Methods)!, null, staged);
        // Each list must hold between 1 and 32 names with no case-insensitive duplicates. The
        // staged document must have no marker and must list neither graymap.grf nor chibi.grf.
        if (resources.Count == 0 || resources.Count > 32 || stagedResources.Count == 0 || stagedResources.Count > 32 || resources.Distinct(StringComparer.OrdinalIgnoreCase).Count() != resources.Count || stagedResources.Distinct(StringComparer.OrdinalIgnoreCase).Count() != stagedResources.Count || marker.GetValue(staged) is not null || stagedResources.Any(name => name.Equals("graymap.grf", StringComparison.OrdinalIgnoreCase) || name.Equals("chibi.grf", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("The resource-profile baseline is not an ordinary signed client.");
        int grayState; int chibiState;
        try {
            grayState = (int)Invoke(programType.GetMethod("QueryGray", Methods)!, null, root, resources);
            chibiState = (int)Invoke(programType.GetMethod("QueryChibi", Methods)!, null, root, resources, marker.GetValue(baseline));
        } catch (Exception ex) { throw new InvalidDataException("The maintained helper rejected the existing resource profile.", ex); }
        // Both query results must be 0 or 1, and both documents must still match their files after
        // the queries ran.
        if (grayState is not 0 and not 1 || chibiState is not 0 and not 1 || !(bool)Invoke(current, baseline, rootSettings) || !(bool)Invoke(current, staged, stagedSettings)) throw new InvalidDataException("The resource profile changed during validation.");
        if (chibiState == 1) throw new MigrationChibiEnabledException();
        // For example, an installed order of [a.grf, graymap.grf, b.grf] becomes [a.grf, b.grf],
        // and the staged list must be exactly that, in that order.
        if (!resources.Where(name => !name.Equals("graymap.grf", StringComparison.OrdinalIgnoreCase)).SequenceEqual(stagedResources, StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("An unrecognized archive load order was rejected.");
    }
}
