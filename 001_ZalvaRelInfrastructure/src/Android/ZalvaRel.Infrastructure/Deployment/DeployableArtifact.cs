/*
 * One host-to-device copy; MarkExecutable asks for a permission change after the push.
 */
namespace ZalvaRel.Infrastructure.Android.Deployment;

public sealed record DeployableArtifact(
    string LocalPath,
    string DevicePath,
    string Label,
    bool MarkExecutable = false);
