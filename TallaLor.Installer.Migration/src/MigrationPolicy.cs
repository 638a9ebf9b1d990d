/*
 * Validates an existing game client before an installer migration and rejects, with
 * InvalidDataException, anything it does not recognize. Ini parses the settings files into
 * "section/key" maps. Channel, Cursor, TargetEpoch and Target check the launcher configuration,
 * the patch checkpoint and the release manifest against fixed expectations. Mutable,
 * OpaqueDirectory, PersonalFile and Extra sort existing paths into player-owned and unknown.
 * Preserved decides whether a kept player file may stay in place of its factory copy. No state
 * changes after initialization, so the methods can be called in any order.
 */
using System;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TallaLor.Engine.Core.Protocol;

namespace TallaLor.Installer.Migration;

/// <summary>Only proven stale launcher state is exact; game files otherwise must be factory.</summary>
internal static class MigrationPolicy
{
  private static readonly StringComparer IgnoreCase = StringComparer.OrdinalIgnoreCase;
  /// <summary>
  /// Top-level directory names holding player data; lookups here and in the sets below ignore case.
  /// </summary>
  private static readonly HashSet<string> Personal = new(["savedata", "screenshot", "screenshots", "replay",
    "replays", "chat", "chatlog", "emblem", "logs", "memo"], IgnoreCase);
  private static readonly HashSet<string> RootSettings = new(["DATA.INI", "dinput.ini", "TallaLorExt/TallaLorExt.ini"],
    IgnoreCase);
  private static readonly HashSet<string> AiSettings = new(["AI/USER_AI/A_Friends.lua", "AI/USER_AI/H_Config.lua",
    "AI/USER_AI/M_Config.lua"], IgnoreCase);
  /// <summary>
  /// Extensions that stay non-personal even inside a personal directory, since such files could be
  /// loaded by the client.
  /// </summary>
  private static readonly HashSet<string> ActiveExtensions = new([
    ".exe", ".dll", ".asi", ".grf", ".gpf", ".ini", ".conf", ".xml", ".new"], IgnoreCase);

  public const string Work = "TallaLorExt/Installer/Migration";
  public const string Retained = "TallaLorExt/Installer/Retained";
  public const string ProductionGame = "340f6de534cd10a04fb4ee5c77c5a04261ff1491c48de90c8b62e2881b985e6f";
  public const uint MinimumGuardedTargetSequence = 7;

  /// <summary>The platform updater's INI grammar: a section header precedes keys; comments may interleave.</summary>
  public static Dictionary<string,string> Ini(byte[] bytes, bool identicalDuplicates = false)
  {
    // The 1 MiB cap is checked before decoding; a null array is rejected by the same test.
    if(bytes == null || bytes.Length > 1048576) throw new InvalidDataException("Settings exceed their limit.");
    // The decoder is built to throw on invalid UTF-8. GetString does not strip a byte order mark,
    // so a leading one is trimmed here.
    var utf8 = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
    if(utf8.IndexOf('\0') >= 0) throw new InvalidDataException("Settings contain invalid text.");
    var section = "";
    var values = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    // Splitting on '\n' and trimming each line also handles CRLF endings.
    foreach(var raw in utf8.Split('\n')) {
      var line = raw.Trim();
      if(line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal) || line.StartsWith("#", StringComparison.Ordinal)) continue;
      // A line is a section header only if it has both brackets; "[x" is parsed as a key line and
      // fails.
      if(line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) {
        section = line.Substring(1, line.Length - 2).Trim();
        if(section.Length == 0) throw new InvalidDataException("Empty settings section.");
        continue;
      }
      var split = line.IndexOf('=');
      // A key line must contain '=' after at least one character and must follow a section, so
      // keys never have an empty section.
      if(split <= 0 || section.Length == 0) throw new InvalidDataException("Invalid settings syntax.");
      // Only the first '=' splits, so "[Main]" and "Path=a=b" give key "Main/Path" with value
      // "a=b".
      var key = section + "/" + line.Substring(0, split).Trim();
      var value = line.Substring(split + 1).Trim();
      if(values.TryGetValue(key, out var previous)) {
        // A repeated key (case ignored) throws unless duplicates are allowed and the value is
        // exactly the same; the first entry is kept.
        if(!identicalDuplicates || previous != value) throw new InvalidDataException("Duplicate settings key.");
      }
      else values.Add(key, value);
    }
    return values;
  }

  private static void Require(Dictionary<string,string> values, string key, string expected)
  {
    // A missing key fails. An empty expected value requires the key to be present and empty.
    // Matching ignores case.
    if(!values.TryGetValue(key, out var actual) || !IgnoreCase.Equals(actual, expected))
      throw new InvalidDataException("An unrecognized patch or launch configuration was rejected.");
  }

  /// <summary>The active channel from and only from the signed TallaLor.ini at each guarded client boundary.</summary>
  public static string Channel(byte[] bytes, bool target)
  {
    var values = Ini(bytes);
    Require(values, "ROCred.Patchers.Main/WebSite", "dl.play-tallalor.example");
    Require(values, "ROCred.Patchers.Main/WebProt", "https");
    Require(values, "ROCred.Patchers.Main/WebList", "patch_main.txt");
    Require(values, "ROCred.Patchers.Main/WebListVer", "0");
    Require(values, "ROCred.Patchers.Main/InfFile", "apatch.inf");
    Require(values, "ROCred.Patchers.Main/PakFile", "adata.grf");
    Require(values, "ROCred.Patchers.Main/WebFlag", "0");
    Require(values, "ROCred.Patchers.Main/InfPatchMin", "");
    Require(values, "ROCred/ConfigID", "tallalor.launcher");
    Require(values, "ROCred/DevMode", "0");
    Require(values, "ROCred/PolicyNoCredentials", "1");
    Require(values, "ROCred.Buttons.LAUNCH#1/ActionData", "\"Age of Ymir.exe\" 1rag1");
    Require(values, "ROCred.Buttons.LAUNCH#1/ActionHandler", "");
    // Any patcher section other than the main one counts as a second channel and is rejected.
    if(values.Keys.Any(key => key.StartsWith("ROCred.Patchers.", StringComparison.OrdinalIgnoreCase) && !key.StartsWith("ROCred.Patchers.Main/", StringComparison.OrdinalIgnoreCase)))
      throw new InvalidDataException("Additional active patch channels were rejected.");
    // The patch path is compared exactly, case included. A target accepts only the first path; a
    // current client may also be on the second.
    if(!values.TryGetValue("ROCred.Patchers.Main/WebPath", out var path) ||
      (path != "/patch/2026-10/" && (target || path != "/patch/main/")))
      throw new InvalidDataException("The patch channel is outside this reviewed migration.");
    return path;
  }

  /// <summary>The platform's sole checkpoint is exactly one little-endian non-negative file sequence.</summary>
  public static uint Cursor(byte[] bytes)
  {
    if(bytes == null || bytes.Length != 4) throw new InvalidDataException("The patch cursor is invalid.");
    var value = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
    // This caps the cursor at int.MaxValue. Bytes 07 00 00 00 read as 7, which is the lowest value
    // TargetEpoch accepts.
    if(value > int.MaxValue) throw new InvalidDataException("The patch cursor is outside its supported range.");
    return value;
  }

  /// <summary>
  /// Passes only when the configuration names the target-only channel and its cursor is at least
  /// MinimumGuardedTargetSequence.
  /// </summary>
  public static void TargetEpoch(byte[] configuration, byte[] cursor)
  {
    Channel(configuration, target: true);
    if(Cursor(cursor) < MinimumGuardedTargetSequence) throw new InvalidDataException("The signed target predates the reviewed migration-guarded launcher.");
  }

  public static void Target(ReleaseManifest manifest)
  {
    // The manifest must name the expected entry point and list at least ten files. No entry may
    // lie under data/ or the installer's own folder.
    if(manifest!.EntryPoint != "TallaLor Launcher.exe" || manifest!.Files.Count < 10 ||
      manifest!.Files.Any(file => file.Path.StartsWith("data/", StringComparison.OrdinalIgnoreCase) ||
        file.Path.StartsWith("TallaLorExt/Installer/", StringComparison.OrdinalIgnoreCase)))
      throw new InvalidDataException("A complete production client manifest is required for migration.");
    var names = new HashSet<string>(manifest!.Files.Select(file => file.Path), IgnoreCase);
    // All ten of these names must appear in the manifest, with case ignored.
    foreach(var name in new[] { "Age of Ymir.exe", "TallaLor Launcher.exe", "TallaLor Updater.exe", "TallaLor Updater.ini",
      "apatch.inf", "DATA.INI", "TallaLorExt/TallaLorExt.dll", "adata.grf", "data.grf", "gepard.grf" })
      if(!names.Contains(name)) throw new InvalidDataException("The signed full client is incomplete.");
  }

  /// <summary>
  /// Player-editable files: the listed root and AI settings, plus anything under savedata/.
  /// </summary>
  public static bool Mutable(string path) => RootSettings.Contains(path) || AiSettings.Contains(path) ||
    path.StartsWith("savedata/", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Only "data" and the personal names count when they are a single segment. The other three
  /// entries must match the whole path.
  /// </summary>
  public static bool OpaqueDirectory(string path) => path.Equals(Retained, StringComparison.OrdinalIgnoreCase) ||
    path.Equals(".tallalor-install", StringComparison.OrdinalIgnoreCase) || path.Equals("AI/USER_AI/data", StringComparison.OrdinalIgnoreCase) ||
    (path.IndexOf('/') < 0 && (path.Equals("data", StringComparison.OrdinalIgnoreCase) || Personal.Contains(path)));

  /// <summary>Unaccepted local/runtime residue that can safely require the immediately-following install.</summary>
  public static bool PersonalFile(string path)
  {
    if(path.Equals("gepard.register", StringComparison.OrdinalIgnoreCase)) return true;
    var slash = path.IndexOf('/');
    // With a personal first segment, "replays/a.rrf" or an extensionless file is personal, but
    // "replays/x.dll" is not.
    if(slash > 0 && Personal.Contains(path.Substring(0, slash))) return !ActiveExtensions.Contains(Path.GetExtension(path));
    // Under TallaLorExt/Logs, only .log and .txt files are personal.
    return path.StartsWith("TallaLorExt/Logs/", StringComparison.OrdinalIgnoreCase) && (path.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
      path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase));
  }

  public static void Extra(string path)
  {
    // Personal files are accepted. Any other extra path throws, with the path in the message.
    if(PersonalFile(path)) return;
    throw new InvalidDataException("An unrecognized existing client file requires review: " + path);
  }

  public static void Preserved(string path, byte[] existing, byte[] factory)
  {
    if(path.Equals("DATA.INI", StringComparison.OrdinalIgnoreCase)) {
      // An exact installer/player archive order is reviewed; anything else is rejected.
      var values = Ini(existing); var reference = Ini(factory);
      // Both orders come back lowercased, so the name comparisons below are case-sensitive only
      // after lowercasing.
      var actualOrder = ArchiveOrder(values); var factoryOrder = ArchiveOrder(reference);
      // The check passes on a duplicate-free order that equals the factory order, or that order
      // with graymap.grf inserted at index 2. Factory [a,b,c] accepts [a,b,graymap.grf,c] but not
      // [a,graymap.grf,b,c].
      if(actualOrder.Distinct(IgnoreCase).Count() != actualOrder.Length ||
        !actualOrder.Where(name => name != "graymap.grf").SequenceEqual(factoryOrder) ||
        (actualOrder.Contains("graymap.grf") && (Array.IndexOf(actualOrder, "graymap.grf") != 2 || actualOrder.Length != factoryOrder.Length + 1)))
        throw new InvalidDataException("An unknown archive load order was rejected.");
      return;
    }
    // This test runs before the Mutable fallback, so this file always throws here even though
    // RootSettings lists it.
    if(path.Equals("TallaLorExt/TallaLorExt.ini", StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("TallaLorExt settings require the authenticated target helper's maintained codec.");
    if(path.Equals("dinput.ini", StringComparison.OrdinalIgnoreCase)) {
      // Allow only known active keys; unknown controls/keymaps require a factory file.
      var existingValues = Ini(existing, true);
      var reference = Ini(factory, true);
      foreach(var value in existingValues)
        if(!reference.ContainsKey(value.Key)) throw new InvalidDataException("An unknown active setting requires review.");
      if(path.Equals("dinput.ini", StringComparison.OrdinalIgnoreCase))
        foreach(var value in existingValues) if(!int.TryParse(value.Value, out var coordinate) || coordinate < short.MinValue || coordinate > 65535)
          throw new InvalidDataException("An invalid game window setting was rejected.");
      return;
    }
    // Other paths pass only if Mutable accepts them; their contents are not checked.
    if(!Mutable(path)) throw new InvalidDataException("This file is not a player preference.");
  }

  private static string[] ArchiveOrder(Dictionary<string,string> values)
  {
    var ordered = new SortedDictionary<int,string>();
    foreach(var value in values) {
      // Every key must be "data/N". A key from any other section gets an empty name, which fails
      // to parse, so the method throws.
      var name = value.Key.StartsWith("data/", StringComparison.OrdinalIgnoreCase) ? value.Key.Substring(5) : "";
      // The round-trip check rejects forms like "data/01" or "data/+1". Indices must be 0 to 32
      // and must not repeat.
      if(!int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var index) ||
        index < 0 || index > 32 || name != index.ToString(CultureInfo.InvariantCulture) || ordered.ContainsKey(index))
        throw new InvalidDataException("An ambiguous archive index was rejected.");
      ordered.Add(index, value.Value.ToLowerInvariant());
    }
    // Indices must run 0..n-1 without gaps; {0,1,3} throws. The sorted dictionary then returns
    // values in index order.
    if(!ordered.Keys.SequenceEqual(Enumerable.Range(0, ordered.Count)))
      throw new InvalidDataException("Archive indices must be contiguous from zero.");
    return ordered.Values.ToArray();
  }
}
