// Logs one data-plane and one control-plane audit record to the destination named by the first
// argument (UnixDomainSocket, ETW or SecurityEvent; UnixDomainSocket by default), then shows a
// record that the validator refuses.
using System;
using System.Collections.Generic;
using OpenTelemetry.Audit.Geneva;

// Matching ignores case, so "etw" selects ETW; a name that is not a member of AuditLogDestination
// makes Enum.Parse throw, and nothing here catches it.
var destination = args.Length > 0 ? Enum.Parse<AuditLogDestination>(args[0], ignoreCase: true) : AuditLogDestination.UnixDomainSocket;
var configure = destination switch
{
    AuditLogDestination.SecurityEvent => AuditOptions.DefaultForSecurityEvent,
    AuditLogDestination.ETW => AuditOptions.DefaultForEtw,
    _ => AuditOptions.DefaultForUnixDomainSocket,
};

// Builds a fresh record on each call, so changing one record leaves the others as they were.
// Category Other is paired with OperationCategoryDescription, and Success needs no
// OperationResultDescription.
AuditRecord NewRecord(string operationName) => new()
{
    OperationName = operationName,
    OperationCategories = new List<OperationCategory> { OperationCategory.Other },
    OperationCategoryDescription = "Example operation",
    OperationResult = OperationResult.Success,
    OperationType = OperationType.Read,
    OperationAccessLevel = "Reader",
    CallerIdentities = new Dictionary<CallerIdentityType, ICollection<CallerIdentityEntry>>
    {
        [CallerIdentityType.UPN] = new List<CallerIdentityEntry> { new() { Identity = "alice@contoso.com" } },
    },
    CallerIpAddress = "127.0.0.1",
    CallerAccessLevels = new List<string> { "Reader" },
    CallerAgent = "AuditExample",
    TargetResources = new Dictionary<string, ICollection<TargetResourceEntry>>
    {
        ["Blob"] = new List<TargetResourceEntry> { new() { Name = "container/blob" } },
    },
};

// Disposed when the top-level code ends, after both the valid record and the refused one.
using var factory = AuditLoggerFactory.Create(configure);

factory.CreateDataPlaneLogger().LogAudit(NewRecord("ReadBlob"));
factory.CreateControlPlaneLogger().LogAudit(NewRecord("ListContainers"));
Console.WriteLine($"Logged a data-plane and a control-plane record to {destination}.");

var invalid = NewRecord("ReadBlob");
// This is the only field made wrong: the text is not a parseable IP address.
invalid.CallerIpAddress = "not an address";
try
{
    // Only an ArgumentException is caught; any other exception from LogAudit ends the program.
    factory.CreateDataPlaneLogger().LogAudit(invalid);
}
catch (ArgumentException ex)
{
    Console.WriteLine($"Validation error: {ex.Message}");
}
