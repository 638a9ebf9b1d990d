/*
 * Runs the registration steps of a migration through a product maintenance assembly loaded by
 * reflection. Prepare builds an install session from a pinned release and asks that assembly for a
 * preparation artifact. It then copies the artifact's record, previous bytes and uninstaller into
 * a state object. Complete or Rollback later hand the same artifact back. The file also defines
 * the exception for a blocking process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TallaLor.Engine.Core.Protocol;
using TallaLor.Engine.Installation;
using System.Reflection;
using System.Linq;

namespace TallaLor.Installer.Migration;

internal sealed class MigrationMaintenanceState
{
  public object Artifact = null!;
  public string ProductId = null!;
  public byte[]? PreviousRecord;
  public Dictionary<string, byte[]> Files = null!;
  /// <summary>
  /// Recomputed on every read, so it reflects the current Files contents; keys keep the
  /// case-insensitive comparison.
  /// </summary>
  public Dictionary<string, MigrationPin> Pins => Files.ToDictionary(pair => pair.Key,
    pair => new MigrationPin { Bytes = pair.Value.Length, Sha256 = MigrationJournal.Hash(pair.Value) }, StringComparer.OrdinalIgnoreCase);
}

/// <summary>Registration steps of a migration; the product maintenance part carries them out.</summary>
internal interface IMigrationMaintenance
{
  MigrationMaintenanceState Prepare(PinnedRelease release, string root, string productId, byte[]? previous, bool recovery);
  void Complete(MigrationMaintenanceState state);
  void Rollback(MigrationMaintenanceState state);
}

internal sealed class MigrationMaintenance : IMigrationMaintenance
{
  private const string Record = "TallaLorExt/Installer/product.json";
  private const string Uninstaller = "TallaLorExt/Tools/Uninstall.exe";
  /// <summary>
  /// Loaded once per instance; passing true makes GetType throw rather than return null when the
  /// type is absent.
  /// </summary>
  private readonly Type type = Assembly.Load("TallaLor.Installer.Maintenance")
    .GetType("TallaLor.Installer.Maintenance.ProductMaintenance", true)!;

  /// <summary>
  /// Resolves the public static method by name on each call and invokes it without a target,
  /// wrapped in MigrationTree.Invoke.
  /// </summary>
  private object Call(string name, params object[] args) =>
    MigrationTree.Invoke(() => type.GetMethod(name, BindingFlags.Public | BindingFlags.Static)!.Invoke(null, args)!);

  private static object Property(object value, string name) =>
    value.GetType().GetProperty(name)!.GetValue(value)!;

  public MigrationMaintenanceState Prepare(PinnedRelease release, string root, string productId,
    byte[]? previous, bool recovery)
  {
    // Every manifest path is listed as an installed file of a session marked "Completed".
    var session = new InstallSession(1, root, release, "Completed",
      release.Manifest.Files.Select(file => file.Path).ToArray());
    // Only the recovery path passes the previous record bytes, so previous must be non-null when
    // recovery is true.
    var artifact = recovery
      ? Call("PrepareMigrationRecovery", session, productId, previous!)
      : Call("PrepareMigration", session, productId);
    return new MigrationMaintenanceState {
      Artifact = artifact,
      ProductId = (string)Property(Property(artifact, "Record"), "ProductId"),
      PreviousRecord = (byte[]?)Property(artifact, "PreviousBytes"),
      Files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) {
        [Record] = (byte[])Property(artifact, "RecordBytes"),
        [Uninstaller] = (byte[])Property(artifact, "Uninstaller"),
      },
    };
  }

  public void Complete(MigrationMaintenanceState state) => Call("CompleteMigration", state.Artifact);
  public void Rollback(MigrationMaintenanceState state) => Call("RollbackMigration", state.Artifact);
}

public sealed class MigrationProcessBlockedException : IOException
{
  public MigrationProcessBlockedException() : base("A running program is blocking installation.") { }
}
