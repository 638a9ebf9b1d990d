/*
 * Estimates the extra disk bytes an install still needs and rejects it when free space is short.
 * The estimate covers unverified files plus their unverified blocks, less bytes already partly
 * fetched, plus a fixed margin and uninstaller space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TallaLor.Engine.Core.Protocol;
using TallaLor.Installer.Compatibility;
namespace TallaLor.Engine.Installation
{
public static class SpacePlanner
{
/// <summary>
/// Fixed headroom of 256 MiB added to every estimate.
/// </summary>
public const long Margin = 268435456;
public static long RequiredAdditionalBytes(ReleaseManifest manifest,ISet<string> verifiedBlocks,ISet<string> verifiedFiles,IReadOnlyDictionary<string,long>partialBytes=null)
{
long required;
try
{
FileEntry[] missingFiles=manifest.Files.Where(f=>!verifiedFiles.Contains(f.Path)).ToArray();
// Blocks are deduplicated by hash, so a block shared by several files counts once. Partial bytes
// are clamped to the block size: with stored length 100, partial 150 counts 0 and partial -5
// counts 100.
required=checked(Margin+missingFiles.Sum(f=>f.Length)+missingFiles.SelectMany(f=>f.Blocks).DistinctBy(b=>b.ObjectSha256).Where(b=>!verifiedBlocks.Contains(b.ObjectSha256)).Sum(b=>{long partial=partialBytes==null?0L:partialBytes.GetValueOrDefault(b.ObjectSha256);return checked(b.StoredLength-Math.Clamp(partial,0L,b.StoredLength));}));
}
catch(OverflowException overflow){throw new InstallerEngineException(ErrorCode.InsufficientSpace,null,overflow);}
// This addition is outside the try, so an overflow here surfaces as OverflowException rather than
// InsufficientSpace.
return checked(required+Runtime.RequiredUninstallerSpace());
}

public static void EnsureAvailable(long required,long available)
{
// A negative requirement is rejected too.
if(required<0||available<required)throw new InstallerEngineException(ErrorCode.InsufficientSpace,null,null);
}
public static void Check(string root,long required)=>EnsureAvailable(required,TallaLor.Engine.Windows.NativeFileSystem.AvailableBytes(root));
/// <summary>
/// A backslash is appended to the canonical root before the free-space query.
/// </summary>
public static void Check(TallaLor.Engine.Windows.SafeDestination destination,long required)=>EnsureAvailable(required,TallaLor.Engine.Windows.NativeFileSystem.AvailableBytes(destination.CanonicalRoot+"\\"));
}
}
