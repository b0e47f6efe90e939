using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.ObjectPool;

namespace OpenTelemetry.Audit.Geneva;

internal static class AuditRecordSerializer
{
    private static readonly JsonSerializerOptions JsonSerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };
    /// <summary>
    /// Sums the AuditRecord property names plus 2 per name for the braces. For example,
    /// "OperationName" gives 13 + 2 = 15. The template is only brace-wrapped names, so it fits
    /// without growing.
    /// </summary>
    private static readonly int MaxCharCapacity = CalculateMaxCapacity();

    /// <summary>
    /// Initial and retained capacity are both MaxCharCapacity, so pooled builders are never trimmed
    /// or discarded for size.
    /// </summary>
    private static readonly ObjectPool<System.Text.StringBuilder>  StringBuilderPool = new DefaultObjectPoolProvider()
        .CreateStringBuilderPool(MaxCharCapacity, MaxCharCapacity);


    private static string SerializeToJsonIgnoreNull(object obj)
    {
        // JsonSerializer.Serialize adheres to the reflection based conventions specified in Json.Serialization and
        // naming conventions specified in PropertyNamingPolicy when serializing/deserializing.
        // This means the schema must follow some rules :
        // 1. Property names needs to be either concise names of C# property names,
        // OR have the JsonPropertyName attribute applied to the properties explicitly.
        // 2. JSON fields cannot have Whitespaces. Explicitly declaring whitespaces in the attribute or using JsonNamingPolicy can be done to resolve this.
        // 3. Properties must be public for the serializer to access them. Non-public properties need to be explicity set with the JsonInclude attribute
        // 4. Contents of Enumerables determine which val type to use, so dynamic or object typed values will still be serializable
        return JsonSerializer.Serialize(obj, JsonSerializerOptions);
    }

    /// <summary>
    /// Calculating a capacity that is slightly greater than the max length of the audit record schema schemeas
    /// </summary>
    private static int CalculateMaxCapacity()
    {
        int result = 0;

        var properties = typeof(AuditRecord).GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        foreach (var prop in properties)
        {
            result += prop.Name.Length;
        }

        // padding for the curly bracket template variables
        result += 2 * properties.Length;

        return result;
    }

    /// <summary>
    ///     Converts an <see cref="AuditRecord" /> to a formatted message template and an array of template values.
    ///     After conversion, the message template and template values can be converted into a log by
    ///     <see cref="ILogger" />.
    /// </summary>
    internal static (string messageTemplate, object[] templateValues) ConvertAuditRecordToTemplateFormat(
        AuditRecord auditRecord)
    {
        // Template order must match values order: placeholders bind by position, not by name.
        var sb = StringBuilderPool.Get();

        var values = new List<object>();

        sb.Append("{OperationName}");
        values.Add(auditRecord.OperationName);

        sb.Append("{OperationCategories}");
        // Collections travel as JSON strings. Null members are omitted and enums are written by
        // name.
        values.Add(SerializeToJsonIgnoreNull(auditRecord.OperationCategories));

        // OperationCategoryDescription is required if CoperationCategories list "OTHER" as one of the choices
        if (auditRecord.OperationCategoryDescription != null)
        {
            sb.Append("{OperationCategoryDescription}");
            values.Add(auditRecord.OperationCategoryDescription);
        }

        sb.Append("{OperationResult}");
        values.Add(auditRecord.OperationResult.ToString());

        sb.Append("{OperationType}");
        values.Add(auditRecord.OperationType.ToString());

        // OperationResultDescription is required if OperationResult if Failure
        if (auditRecord.OperationResultDescription != null)
        {
            sb.Append("{OperationResultDescription}");
            values.Add(auditRecord.OperationResultDescription);
        }

        sb.Append("{OperationAccessLevel}");
        values.Add(auditRecord.OperationAccessLevel);

        sb.Append("{CallerIdentities}");
        values.Add(SerializeToJsonIgnoreNull(auditRecord.CallerIdentities));

        if (auditRecord.CallerIpAddress != null)
        {
            sb.Append("{CallerIpAddress}");
            values.Add(auditRecord.CallerIpAddress);
        }

        sb.Append("{CallerAccessLevels}");
        values.Add(SerializeToJsonIgnoreNull(auditRecord.CallerAccessLevels));

        sb.Append("{CallerAgent}");
        values.Add(auditRecord.CallerAgent);

        sb.Append("{TargetResources}");
        values.Add(SerializeToJsonIgnoreNull(auditRecord.TargetResources));

        if (auditRecord.CustomData != null)
        {
            sb.Append("{CustomData}");
            values.Add(SerializeToJsonIgnoreNull(auditRecord.CustomData));
        }

        string messageTemplate = sb.ToString();
        // The string is taken before the builder goes back to the pool, which clears it for the
        // next user.
        StringBuilderPool.Return(sb);

        return (messageTemplate, values.ToArray());
    }
}
