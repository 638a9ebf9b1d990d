/*
 * Defines the failure kinds carried by InstallerEngineException.Code, so callers can branch on a
 * failure without parsing its message.
 */
namespace TallaLor.Engine.Core.Protocol;

/// <summary>
/// Member names appear verbatim in exception messages through ToString, so renaming one changes
/// message text.
/// </summary>
public enum ErrorCode
{
    InvalidRelease,
    InvalidPath,
    InvalidSignature,
    SourceChanged,
    AccessDenied,
    DestinationNotEmpty,
    InsufficientSpace,
    NetworkFailed,
    CorruptBlock,
    PublishConflict,
    PublishLocked,
    UnknownPublishResult,
    CredentialsUnavailable,
    InstallLocked,
    Cancelled,
    ContentUnavailable,
    DestinationFailure,
    InvalidManifestAddress,
    IoFailure,
    KeyStoreFailure,
    MaintenanceFailed,
    PreconditionFailed,
    ProtocolViolation,
    SafetyRejected,
    VerificationFailure
}
