using System;
using System.Linq;

namespace RemoteControl.Shared;

/// <summary>
/// The local policy that lets the machine service accept named operators without a signed-in
/// user, for a limited time.
/// </summary>
internal sealed record ServiceAccessPolicy(
    int Version,
    Guid OrganizationId,
    Guid DeviceId,
    DateTimeOffset IssuedUtc,
    DateTimeOffset ExpiresUtc,
    bool AccessWithoutUser,
    bool BeforeLogin,
    Guid[] OperatorMemberIds)
{
    // An empty organization or device id is an identity that is not registered yet.
    internal bool IsValid(DateTimeOffset now) =>
        Version == 1 &&
        OrganizationId != Guid.Empty && DeviceId != Guid.Empty &&
        IssuedUtc <= now && now < ExpiresUtc &&
        ExpiresUtc - IssuedUtc <= TimeSpan.FromDays(1) &&
        OperatorMemberIds.Length > 0 && !OperatorMemberIds.Contains(Guid.Empty);
}
