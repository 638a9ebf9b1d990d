
/*
 * Names the stages an installer run can take, from ready to completed.
 */
namespace TallaLor.Engine.Desktop;

public enum InstallerState
{
    Ready,
    Checking,
    Downloading,
    Assembling,
    Pausing,
    Paused,
    Failed,
    Completed
}
