using System;
using System.IO;
using System.Linq;
using RemoteControl.Shared;
using RemoteControl.Updates;

namespace RemoteControl.Setup;

/// <summary>
/// The fixed places of the machine service. The registration (identity, policy, enrollment)
/// lives outside Root, because removing the service deletes Root and keeps the registration.
/// </summary>
internal sealed record MachineServiceLayout(
    string Root, string IdentityPath, string PolicyPath, string EnrollmentPath, ServicePlan Plan)
{
    internal static MachineServiceLayout Current(UpdateTrust trust)
    {
        // A test build has names of its own, so it never touches a release install.
        var product = trust.TestBuild ? "DorlaDex Test Machine Agent" : "DorlaDex Machine Agent";
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), product);
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), product);
        return new MachineServiceLayout(
            root,
            Path.Combine(data, "identity.json"),
            Path.Combine(data, "policy.json"),
            Path.Combine(data, "enrollment.json"),
            new ServicePlan(product.Replace(" ", ""), product, Path.Combine(root, "AgentService.exe")));
    }

    internal void ValidateRoot(string root)
    {
        if (!Path.GetFullPath(root).Equals(Path.GetFullPath(Root), StringComparison.OrdinalIgnoreCase) ||
            !Directory.Exists(root))
        {
            throw new InvalidDataException("MACHINE_ROOT");
        }
        LocalFiles.NoLinks(root);
    }
}

/// <summary>
/// A first registration: the server and the one-time invitation that the service redeems.
/// </summary>
internal sealed record MachineEnrollment(string Server, string Invitation, DateTimeOffset ExpiresUtc)
{
    // The invitation is 32 random bytes as unpadded base64url: 43 characters.
    internal bool Valid(DateTimeOffset now) =>
        Uri.TryCreate(Server, UriKind.Absolute, out var server) && server.Scheme == Uri.UriSchemeHttps &&
        Invitation.Length == 43 &&
        Invitation.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') &&
        now < ExpiresUtc;

    /// <summary>
    /// Leaves the enrollment where the service picks it up and registers.
    /// </summary>
    internal static void Stage(MachineServiceLayout layout, MachineEnrollment enrollment)
    {
        LocalFiles.PrivateDirectory(Path.GetDirectoryName(layout.EnrollmentPath)!, true);
        LocalFiles.Atomic(layout.EnrollmentPath, enrollment);
        MachineServiceSecurity.ProtectFile(layout.EnrollmentPath);
    }
}
