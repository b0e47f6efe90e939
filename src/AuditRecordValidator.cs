/*
 * Checks an audit record against required-field, enum and format rules before it is logged, and
 * reports each violation through AuditDiagnosticsExceptionHandler.EmitAndThrow with the name of
 * the offending field. ValidateAuditRecord walks the fields in a fixed order and stops at the
 * first failure. The format check for each caller identity depends on its identity type and is
 * chosen in ValidateCallerIdentityEntry from the compiled regexes. CheckNullAuditRecord is called
 * separately and has to run first, because ValidateAuditRecord dereferences the record without
 * checking it.
 */
using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace OpenTelemetry.Audit.Geneva;

internal static class AuditRecordValidator
{
    /// <summary>
    /// Anchored at both ends: the whole value must be one or more word characters or ' . - ! # ^ ~,
    /// then @, then the same character set, for example "user@domain".
    /// </summary>
    private static readonly Regex UpnRegex = new(@"^[\w\'\.\-\!\#\^\~]+@[\w\'\.\-\!\#\^\~]+$", RegexOptions.Compiled);

    /// <summary>
    /// Not anchored, so it matches any value that contains word characters, a backslash and more
    /// word characters, such as "DOMAIN\alias".
    /// </summary>
    private static readonly Regex UsernameRegex = new(@"\w+\\\w+", RegexOptions.Compiled);

    /// <summary>
    /// Not anchored; the value passes if it contains any one of the three forms. The atomic group
    /// makes Subject: or Issuer: consume the rest of the line.
    /// </summary>
    private static readonly Regex CertificateRegex =
        new(@"(Thumbprint:[a-zA-Z0-9]{40})|(Subject:(?>.+))|(Issuer:(?>.+))", RegexOptions.Compiled);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsMatchRegex(Regex reg, string val) => reg.IsMatch(val);

    internal static void CheckNullAuditRecord(AuditRecord auditRecord)
    {
        if (auditRecord == null)
        {
            AuditDiagnosticsExceptionHandler.EmitAndThrow<ArgumentNullException>(nameof(auditRecord));
        }
    }

    private static void CheckNullOrWhiteSpace(string propertyValue, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyValue))
        {
            AuditDiagnosticsExceptionHandler.EmitAndThrow<ArgumentException>("Field is required.", propertyName);
        }
    }

    /// <summary>
    /// Alternate null/whitespace checker to use when the property name varies.
    /// This method accepts a closure that constructs a property name instead of a string, to avoid unnecessary array and string allocations.
    /// </summary>
    private static void CheckNullOrWhiteSpace(string propertyValue, Func<string> propertyNameAccessor)
    {
        if (string.IsNullOrWhiteSpace(propertyValue))
        {
            AuditDiagnosticsExceptionHandler.EmitAndThrow<ArgumentException>("Field is required.", propertyNameAccessor());
        }
    }

    /// <summary>
    /// Enum.IsDefined accepts only declared values, so a cast integer with no matching member, e.g.
    /// (OperationType)99, fails, and the enum type name is reported as the parameter.
    /// </summary>
    private static void CheckEnumIsDefined(Type enumType, object enumValue)
    {
        if (!Enum.IsDefined(enumType, enumValue))
        {
            AuditDiagnosticsExceptionHandler.EmitAndThrow<ArgumentOutOfRangeException>(enumType.Name);
        }
    }

    internal static void CheckNullEnumerable<T>(System.Collections.Generic.IEnumerable<T> list, string enumerableName)
    {
        if (list == null)
        {
            AuditDiagnosticsExceptionHandler.EmitAndThrow<ArgumentNullException>("Cannot be null Enumerable", enumerableName);
        }
    }

    private static void CheckEmptyCollection<T>(System.Collections.Generic.ICollection<T> list, string listName)
    {
        // A null collection is reported the same way as an empty one.
        if (list == null || list.Count == 0)
        {
            AuditDiagnosticsExceptionHandler.EmitAndThrow<ArgumentException>("Cannot be an empty collection.", listName);
        }
    }

    /// <summary>
    /// Identity types without a case here pass with only the non-blank Identity check done by the
    /// caller.
    /// </summary>
    private static void ValidateCallerIdentityEntry(CallerIdentityType type, CallerIdentityEntry entry)
    {
        switch (type)
        {
            case CallerIdentityType.UPN:
                if (!IsMatchRegex(UpnRegex, entry.Identity))
                {
                    AuditDiagnosticsExceptionHandler.EmitAndThrow<ArgumentException>(
                        @"Does not follow the audit UPN format. UPNs should follow username@domain format. Allowed characters:  A-Z, a-z, 0-9, ' . - _ ! # ^ ~",
                        nameof(CallerIdentityEntry.Identity));
                }
                break;
            case CallerIdentityType.Username:
                if (!IsMatchRegex(UsernameRegex, entry.Identity))
                {
                    AuditDiagnosticsExceptionHandler.EmitAndThrow<ArgumentException>(
                        @"Does not follow the audit username format. Usernames should follow DOMAIN\ALIAS or MACHINENAME\ACCOUNTNAME format.",
                        nameof(CallerIdentityEntry.Identity));
                }
                break;
            case CallerIdentityType.Other:
                // For Other, only a non-blank Description is required; Identity is not
                // format-checked here.
                if (string.IsNullOrWhiteSpace(entry.Description))
                {
                    AuditDiagnosticsExceptionHandler.EmitAndThrow<ArgumentException>("Required if Type is \"Other\".", nameof(CallerIdentityEntry.Description));
                }
                break;
            case CallerIdentityType.Certificate:
                if (!IsMatchRegex(CertificateRegex, entry.Identity))
                {
                    AuditDiagnosticsExceptionHandler.EmitAndThrow<ArgumentException>(
                        "Does not follow the audit certificate format. Certificates should have at least one of the following: Thumbprint, Subject or Issuer and follow the common format in no particular order:\nThumbprint:40_alphanumeric_characters, Subject:..., Issuer:...",
                        nameof(CallerIdentityEntry.Identity));
                }
                break;
            case CallerIdentityType.SubscriptionID:
            case CallerIdentityType.TenantId:
                {
                    // Both types need Identity to parse as a GUID, in any format Guid.TryParse
                    // accepts.
                    if (!Guid.TryParse(entry.Identity, out _))
                    {
                        AuditDiagnosticsExceptionHandler.EmitAndThrow<ArgumentException>("Invalid GUID.", nameof(CallerIdentityEntry.Identity));
                    }
                    break;
                }
        }
    }

    internal static void ValidateAuditRecord(AuditRecord auditRecord)
    {
        CheckNullOrWhiteSpace(auditRecord.OperationName, nameof(auditRecord.OperationName));

        // This runs before the Contains call below, which dereferences the collection.
        CheckEmptyCollection(auditRecord.OperationCategories, nameof(auditRecord.OperationCategories));

        if (auditRecord.OperationCategories.Contains(OperationCategory.Other) &&
            string.IsNullOrWhiteSpace(auditRecord.OperationCategoryDescription))
        {
            AuditDiagnosticsExceptionHandler.EmitAndThrow<ArgumentException>("Required if OperationCategories contains \"Other\".", nameof(auditRecord.OperationCategoryDescription));
        }

        // Each category is checked on its own, so one undefined value fails the whole record even
        // when the others are valid.
        foreach (var category in auditRecord.OperationCategories)
        {
            CheckEnumIsDefined(typeof(OperationCategory), category);
        }

        CheckEnumIsDefined(typeof(OperationResult), auditRecord.OperationResult);
        CheckEnumIsDefined(typeof(OperationType), auditRecord.OperationType);

        if (auditRecord.OperationResult == OperationResult.Failure &&
            string.IsNullOrWhiteSpace(auditRecord.OperationResultDescription))
        {
            AuditDiagnosticsExceptionHandler.EmitAndThrow<ArgumentException>("Required if OperationResult is \"Failure\".", nameof(auditRecord.OperationResultDescription));
        }

        CheckNullOrWhiteSpace(auditRecord.OperationAccessLevel, nameof(auditRecord.OperationAccessLevel));

        CheckNullOrWhiteSpace(auditRecord.CallerAgent, nameof(auditRecord.CallerAgent));

        // This runs before the loop so that iterating CallerIdentities never meets a null or empty
        // dictionary.
        CheckEmptyCollection(auditRecord.CallerIdentities, nameof(auditRecord.CallerIdentities));
        foreach (var identityKvp in auditRecord.CallerIdentities)
        {
            CheckEnumIsDefined(typeof(CallerIdentityType), identityKvp.Key);

            foreach (var entry in identityKvp.Value)
            {
                // Identity is checked for blanks before the type-specific check, so a blank UPN is
                // reported as "UPN.Identity" being required and not as a format error.
                CheckNullOrWhiteSpace(entry.Identity, () => $"{identityKvp.Key}.{nameof(CallerIdentityEntry.Identity)}");

                ValidateCallerIdentityEntry(identityKvp.Key, entry);
            }
        }

        // IPAddress.TryParse returns false for null, so a missing CallerIpAddress fails here; both
        // IPv4 and IPv6 text are accepted.
        if (!IPAddress.TryParse(auditRecord.CallerIpAddress, out _))
        {
            AuditDiagnosticsExceptionHandler.EmitAndThrow<ArgumentException>("Not a valid IP Address.", nameof(auditRecord.CallerIpAddress));
        }

        CheckEmptyCollection(auditRecord.CallerAccessLevels, nameof(auditRecord.CallerAccessLevels));
        foreach (var callerAccessLevel in auditRecord.CallerAccessLevels)
        {
            // Blank entries are reported under the fixed name "callerAccessLevel", not under their
            // position in the list.
            CheckNullOrWhiteSpace(callerAccessLevel, nameof(callerAccessLevel));
        }

        CheckEmptyCollection(auditRecord.TargetResources, nameof(auditRecord.TargetResources));
        foreach (var targetResourceKvp in auditRecord.TargetResources)
        {
            // The resource type key must be non-blank, and each named resource under it needs a
            // non-blank Name, reported as "<type>.TargetResourceName".
            CheckNullOrWhiteSpace(targetResourceKvp.Key, "targetResourceType");
            foreach (var entry in targetResourceKvp.Value)
            {
                CheckNullOrWhiteSpace(entry.Name, () => targetResourceKvp.Key + ".TargetResourceName");
            }
        }
    }
}
