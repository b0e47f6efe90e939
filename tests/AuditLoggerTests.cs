/*
 * Checks the audit logger end to end by configuring a process-wide factory for one of three
 * destinations (the Unix domain socket, the ETW session named "OpenTelemetry", or the security
 * event log file) and asserting on what arrives there. Each test builds a valid record with
 * NewRecord, changes one thing, calls LogAudit on a data-plane or control-plane logger, and then
 * reads the result back. Socket records come from SocketListener.Next, ETW and error events from
 * EventCollector, and security events from the tab-separated log file. A theory table runs the
 * validation rules, each one naming the field that fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace OpenTelemetry.Audit.Geneva.Tests;

/// <summary>
/// The factory is process-wide and disposing it also disposes the library's event source for the
/// rest of the process, so these tests run in name order, the diagnostics test first.
/// </summary>
[TestCaseOrderer("OpenTelemetry.Audit.Geneva.Tests.ByNameOrderer", "OpenTelemetry.Audit.Geneva.Tests")]
public class AuditLoggerTests
{
    /// <summary>
    /// Builds a record that passes every validation rule, so a test can break exactly one field and
    /// see exactly that failure. The category is Other, so the description is required, and the
    /// result is Success, so no result description is needed.
    /// </summary>
    internal static AuditRecord NewRecord(string operationName = "ReadBlob") => new()
    {
        OperationName = operationName,
        OperationCategories = new List<OperationCategory> { OperationCategory.Other },
        OperationCategoryDescription = "Read a blob",
        OperationResult = OperationResult.Success,
        OperationType = OperationType.Read,
        OperationAccessLevel = "Reader",
        CallerIdentities = new Dictionary<CallerIdentityType, ICollection<CallerIdentityEntry>>
        {
            [CallerIdentityType.UPN] = new List<CallerIdentityEntry> { new() { Identity = "alice@contoso.com" } },
        },
        CallerIpAddress = "10.1.2.3",
        CallerAccessLevels = new List<string> { "Reader" },
        CallerAgent = "Tests",
        TargetResources = new Dictionary<string, ICollection<TargetResourceEntry>>
        {
            ["Blob"] = new List<TargetResourceEntry> { new() { Name = "container/blob" } },
        },
    };

    /// <summary>
    /// This name sorts first in ordinal order, so it runs while the library's event source has not
    /// yet been disposed by any earlier factory.
    /// </summary>
    [Fact]
    public void Diagnostics_EmitAndThrowEmitsAnErrorEventAndOneRecord()
    {
        using var listener = new SocketListener();
        using var events = new EventCollector();
        using var factory = AuditLoggerFactory.Create(AuditOptions.DefaultForUnixDomainSocket);
        var logger = factory.CreateDataPlaneLogger();
        var record = NewRecord();
        // A name of only whitespace is rejected by validation, so LogAudit throws.
        record.OperationName = " ";

        var ex = Assert.Throws<ArgumentException>(() => logger.LogAudit(record));
        // The logger must keep working after a failed call, so a second valid record is sent.
        logger.LogAudit(NewRecord("After"));

        // The error event's first payload item carries the validation message.
        Assert.Contains(events.Events, e => e.EventSource.Name == "OpenTelemetry-Audit-Geneva" && e.Payload[0].ToString().Contains(ex.Message));
        // The same failure also goes out to the socket as an AsmAuditDG record, with the message
        // inside its CustomData JSON string.
        var diagnostic = JsonDocument.Parse(listener.Next("AsmAuditDG").GetProperty("CustomData").GetString()).RootElement;
        Assert.Equal(ex.Message, diagnostic.GetProperty("Message").GetString());
        Assert.Equal("After", listener.Next("AsmAuditDP").GetProperty("OperationName").GetString());
        // Only one diagnostic record is expected, so no second one may arrive within a one-second
        // wait.
        Assert.Throws<TimeoutException>(() => listener.Next("AsmAuditDG", timeoutSeconds: 1));
    }

    [Fact]
    public void Dispose_LogAuditThrowsAndALaterCreateBuildsANewFactory()
    {
        using var listener = new SocketListener();
        // This factory is disposed by hand, not by using, so the logger can outlive it.
        var first = AuditLoggerFactory.Create(AuditOptions.DefaultForUnixDomainSocket);
        var logger = first.CreateDataPlaneLogger();
        first.Dispose();

        // Assert.Throws matches the exact type, so the failure must be a plain Exception.
        var ex = Assert.Throws<Exception>(() => logger.LogAudit(NewRecord()));
        Assert.Equal("LogAudit failed because AuditLoggerFactory is disposed.", ex.Message);

        using var second = AuditLoggerFactory.Create(AuditOptions.DefaultForUnixDomainSocket);
        // After disposal, Create builds a fresh instance instead of returning the cached one.
        Assert.NotSame(first, second);
        second.CreateDataPlaneLogger().LogAudit(NewRecord("Again"));
        Assert.Equal("Again", listener.Next("AsmAuditDP").GetProperty("OperationName").GetString());
    }

    [Fact]
    public void Etw_WritesAControlPlaneRecordAsAnEventOfTheOpenTelemetrySession()
    {
        using var listener = new SocketListener();
        using var events = new EventCollector();
        using var factory = AuditLoggerFactory.Create(AuditOptions.DefaultForEtw);

        factory.CreateControlPlaneLogger().LogAudit(NewRecord("ListContainers"));

        // Exactly one event from the "OpenTelemetry" source is allowed, and its event name is the
        // table name.
        var etwEvent = Assert.Single(events.Events, e => e.EventSource.Name == "OpenTelemetry");
        Assert.Equal("AsmAuditCP", etwEvent.EventName);
        // The first payload item is the whole record as a JSON string. Nested fields such as
        // CallerIdentities are themselves JSON strings within it.
        var record = JsonDocument.Parse((string)etwEvent.Payload[0]).RootElement;
        Assert.Equal("AsmAuditCP", record.GetProperty(".name").GetString());
        Assert.True(record.TryGetProperty("AssetIdentity", out _));
        Assert.Equal("ListContainers", record.GetProperty("OperationName").GetString());
        Assert.Equal("{\"UPN\":[{\"Identity\":\"alice@contoso.com\"}]}", record.GetProperty("CallerIdentities").GetString());
    }

    [Fact]
    public void Heartbeats_AreSentEveryIntervalAfterTheFirstLogAudit()
    {
        using var listener = new SocketListener();
        var serviceId = Guid.NewGuid();
        using var factory = AuditLoggerFactory.Create(options =>
        {
            AuditOptions.DefaultForUnixDomainSocket(options);
            // A 100 ms interval lets both heartbeats arrive well inside Next's default 10-second
            // wait.
            options.HeartbeatInterval = TimeSpan.FromMilliseconds(100);
            options.ServiceId = serviceId;
        });

        // Heartbeats start only after the first LogAudit, so one record is sent before waiting for
        // them.
        factory.CreateControlPlaneLogger().LogAudit(NewRecord());

        // Two separate AsmAuditHB records must arrive, which shows the heartbeat repeats rather
        // than firing once.
        for (int i = 0; i < 2; i++)
        {
            var fields = JsonDocument.Parse(listener.Next("AsmAuditHB").GetProperty("CustomData").GetString()).RootElement;
            Assert.Equal(serviceId.ToString(), fields.GetProperty("Service").GetString());
            Assert.Equal("UnixDomainSocket", fields.GetProperty("Destination").GetString());
        }
    }

    [Fact]
    public void LogAudit_SendsDataAndControlPlaneRecordsToTheSocket()
    {
        using var listener = new SocketListener();
        using var factory = AuditLoggerFactory.Create(AuditOptions.DefaultForUnixDomainSocket);
        var record = NewRecord();
        record.CustomData = new Dictionary<string, object> { ["Size"] = 42 };

        factory.CreateDataPlaneLogger().LogAudit(record);
        factory.CreateControlPlaneLogger().LogAudit(NewRecord("ListContainers"));

        var dataPlane = listener.Next("AsmAuditDP");
        Assert.Equal("4.0", dataPlane.GetProperty(".ver").GetString());
        Assert.Equal("ReadBlob", dataPlane.GetProperty("OperationName").GetString());
        // Collections are written as JSON text in a single string property. The list of categories
        // becomes ["Other"], and the target resource's Name is written under the key
        // TargetResourceName.
        Assert.Equal("[\"Other\"]", dataPlane.GetProperty("OperationCategories").GetString());
        Assert.Equal("Success", dataPlane.GetProperty("OperationResult").GetString());
        Assert.Equal("{\"UPN\":[{\"Identity\":\"alice@contoso.com\"}]}", dataPlane.GetProperty("CallerIdentities").GetString());
        Assert.Equal("{\"Blob\":[{\"TargetResourceName\":\"container/blob\"}]}", dataPlane.GetProperty("TargetResources").GetString());
        Assert.Equal("{\"Size\":42}", dataPlane.GetProperty("CustomData").GetString());

        var controlPlane = listener.Next("AsmAuditCP");
        Assert.Equal("ListContainers", controlPlane.GetProperty("OperationName").GetString());
        // The control-plane record sets no CustomData, and the property is left out instead of
        // being written empty.
        Assert.False(controlPlane.TryGetProperty("CustomData", out _));
    }

    [Fact]
    public void LogAudit_ThrowsWhenTheSocketFileIsMissing()
    {
        // Without a listener the socket file is gone, so the export fails at the library's default
        // endpoint path.
        File.Delete(SocketListener.SocketPath);
        using var factory = AuditLoggerFactory.Create(AuditOptions.DefaultForUnixDomainSocket);

        var ex = Assert.Throws<Exception>(() => factory.CreateDataPlaneLogger().LogAudit(NewRecord()));
        Assert.Equal("Unix domain socket file not found: Endpoint=unix:/var/run/mdsd/default_fluent.socket.", ex.Message);
    }

    [Fact]
    public void SecurityEvent_ReportsEachRecordWithItsFieldsAtTheirIndexes()
    {
        // The Win32 stand-in appends each event to this file: source name, audit id, then the
        // parameters, so the parameter at map index i is column i + 2.
        File.Delete("security-events.log");
        using var listener = new SocketListener();
        // The factory is disposed in this block before the file is read.
        using (var factory = AuditLoggerFactory.Create(AuditOptions.DefaultForSecurityEvent))
        {
            var record = NewRecord();
            record.CustomData = new Dictionary<string, object> { ["Size"] = 42 };
            factory.CreateDataPlaneLogger().LogAudit(record);
            factory.CreateControlPlaneLogger().LogAudit(NewRecord("ListContainers"));
        }

        // Each line of the file is one event, split at tabs into columns.
        var events = File.ReadAllLines("security-events.log").Select(line => line.Split('\t')).ToList();
        Assert.Equal(2, events.Count);
        // Columns 0 and 1 are the source name and the audit id, which is 1 for the data plane and
        // 2 for the control plane. Columns 2 to 4 hold map indexes 0 to 2, which are an empty
        // field, ".ver" and ".name".
        Assert.Equal(new[] { "OpenTelemetry.Audit.Geneva", "1", "", "4.0", "AsmAuditDP" }, events[0][..5]);
        // Column 9 is map index 7, CustomData, and column 10 is map index 8, OperationName.
        Assert.Equal("{\"Size\":42}", events[0][9]);
        Assert.Equal("ReadBlob", events[0][10]);
        Assert.Equal("[\"Other\"]", events[0][11]);
        // Column 17 is map index 15, CallerIpAddress, and column 21 is map index 19,
        // OperationType.
        Assert.Equal("10.1.2.3", events[0][17]);
        Assert.Equal("Read", events[0][21]);
        Assert.Equal(new[] { "OpenTelemetry.Audit.Geneva", "2", "", "4.0", "AsmAuditCP" }, events[1][..5]);
        // With no CustomData the control-plane event still keeps the column, left empty, so later
        // indexes do not shift.
        Assert.Equal("", events[1][9]);
        Assert.Equal("ListContainers", events[1][10]);
    }

    [Fact]
    public void SecurityEvent_AnExportFailureIsThrownByLogAudit()
    {
        using var listener = new SocketListener();
        using var factory = AuditLoggerFactory.Create(options =>
        {
            AuditOptions.DefaultForSecurityEvent(options);
            // Replacing the prepopulated fields with an empty dictionary makes the security-event
            // export fail on a missing key. The test expects that KeyNotFoundException to reach
            // the caller of LogAudit.
            options.PrepopulatedFields = new Dictionary<string, object>();
        });

        Assert.Throws<KeyNotFoundException>(() => factory.CreateDataPlaneLogger().LogAudit(NewRecord()));
    }

    [Fact]
    public void Validation_AnInvalidRecordThrowsAndIsNotSent()
    {
        using var listener = new SocketListener();
        using var factory = AuditLoggerFactory.Create(AuditOptions.DefaultForUnixDomainSocket);
        var logger = factory.CreateDataPlaneLogger();
        var record = NewRecord("Invalid");
        // A string that does not parse as an IP address fails validation.
        record.CallerIpAddress = "not an address";

        var ex = Assert.Throws<ArgumentException>(() => logger.LogAudit(record));
        // ParamName is the record property that broke the rule.
        Assert.Equal("CallerIpAddress", ex.ParamName);

        // The rejected record must not have been sent. If it had been, Next would still find the
        // later "Valid" record, so this line shows that validation does not break the logger.
        logger.LogAudit(NewRecord("Valid"));
        Assert.Equal("Valid", listener.Next("AsmAuditDP").GetProperty("OperationName").GetString());
    }

    /// <summary>
    /// Each row holds a description that also serves as the operation name, a change that breaks
    /// one rule, the exception type expected, and the ParamName expected. The name of a blank
    /// identity is prefixed with its identity type, such as UPN.Identity, and a blank target
    /// resource name is prefixed with its resource key, such as Blob.TargetResourceName. Identities
    /// that are present but badly formed report just Identity.
    /// </summary>
    public static TheoryData<string, Action<AuditRecord>, Type, string> InvalidRecords => new()
    {
        { "blank name", r => r.OperationName = "", typeof(ArgumentException), "OperationName" },
        { "no categories", r => r.OperationCategories.Clear(), typeof(ArgumentException), "OperationCategories" },
        { "Other without description", r => r.OperationCategoryDescription = null, typeof(ArgumentException), "OperationCategoryDescription" },
        { "undefined type", r => r.OperationType = (OperationType)9, typeof(ArgumentOutOfRangeException), "OperationType" },
        { "Failure without description", r => r.OperationResult = OperationResult.Failure, typeof(ArgumentException), "OperationResultDescription" },
        { "no access level", r => r.OperationAccessLevel = null, typeof(ArgumentException), "OperationAccessLevel" },
        { "no caller agent", r => r.CallerAgent = " ", typeof(ArgumentException), "CallerAgent" },
        { "no identities", r => r.CallerIdentities.Clear(), typeof(ArgumentException), "CallerIdentities" },
        { "blank identity", r => r.CallerIdentities[CallerIdentityType.UPN].First().Identity = "", typeof(ArgumentException), "UPN.Identity" },
        { "bad UPN", r => r.CallerIdentities[CallerIdentityType.UPN].First().Identity = "alice", typeof(ArgumentException), "Identity" },
        { "bad username", r => Add(r, CallerIdentityType.Username, "alice"), typeof(ArgumentException), "Identity" },
        { "bad certificate", r => Add(r, CallerIdentityType.Certificate, "Thumbprint:123"), typeof(ArgumentException), "Identity" },
        { "bad tenant", r => Add(r, CallerIdentityType.TenantId, "tenant"), typeof(ArgumentException), "Identity" },
        { "Other identity without description", r => Add(r, CallerIdentityType.Other, "someone"), typeof(ArgumentException), "Description" },
        { "bad IP address", r => r.CallerIpAddress = null, typeof(ArgumentException), "CallerIpAddress" },
        { "blank caller access level", r => r.CallerAccessLevels.Add(" "), typeof(ArgumentException), "callerAccessLevel" },
        { "no target resources", r => r.TargetResources.Clear(), typeof(ArgumentException), "TargetResources" },
        { "blank target resource name", r => r.TargetResources["Blob"].First().Name = null, typeof(ArgumentException), "Blob.TargetResourceName" },
    };

    [Theory]
    [MemberData(nameof(InvalidRecords))]
    public void Validation_RulesNameTheField(string rule, Action<AuditRecord> breakRule, Type exceptionType, string paramName)
    {
        using var listener = new SocketListener();
        using var factory = AuditLoggerFactory.Create(AuditOptions.DefaultForUnixDomainSocket);
        // The rule text becomes the operation name, so every case except "blank name" keeps a
        // non-blank name.
        var record = NewRecord(rule);
        breakRule(record);

        // Assert.Throws with a Type also demands the exact type. The cast below holds because
        // ArgumentOutOfRangeException derives from ArgumentException.
        var ex = Assert.Throws(exceptionType, () => factory.CreateDataPlaneLogger().LogAudit(record));
        Assert.Equal(paramName, ((ArgumentException)ex).ParamName);
    }

    /// <summary>
    /// Replaces every identity of the given type with a single entry, adding that type to the
    /// record if it is missing.
    /// </summary>
    private static void Add(AuditRecord record, CallerIdentityType type, string identity)
        => record.CallerIdentities[type] = new List<CallerIdentityEntry> { new() { Identity = identity } };

    /// <summary>
    /// Collects the error events of the library's event source and every event of the ETW session
    /// "OpenTelemetry".
    /// </summary>
    private sealed class EventCollector : EventListener
    {
        public List<EventWrittenEventArgs> Events { get; } = new();

        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            // Only Error level is enabled for the library's own source, so just its failure events
            // are collected.
            if (eventSource.Name == "OpenTelemetry-Audit-Geneva")
            {
                EnableEvents(eventSource, EventLevel.Error);
            }
            else if (eventSource.Name == "OpenTelemetry")
            {
                EnableEvents(eventSource, EventLevel.Verbose);
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            // Events can be written from other threads, so additions are locked on the list.
            lock (Events)
            {
                Events.Add(eventData);
            }
        }
    }
}
