/*
 * Maps Microsoft 365 SKU and service-plan identifiers to readable names. It uses an embedded CSV
 * that the static constructor reads once, on first use of the class. Each data row fills four
 * dictionaries, keyed by SKU GUID, SKU string id, plan id and plan name. Each lookup tries the two
 * keys in a fixed order and returns the input unchanged when neither matches. If the resource is
 * missing, all dictionaries stay empty and every lookup simply echoes its input.
 */
using System.Dynamic;
using System.Text.RegularExpressions;
using Azure.Core;
using welvanix.core.framework.constants;
using welvanix.core.framework.extensions;
using Microsoft.Graph;
using Newtonsoft.Json;
namespace welvanix.technologies.m365.resources; 

public static partial class SkuServicePlanInfos
{
    /// <summary>
    /// These use the default string comparer, so keys match ordinally and case-sensitively, exactly
    /// as written in the CSV.
    /// </summary>
    private static readonly  Dictionary<string, SkuInfoData> skuGuidDictionary       = new();
    private static readonly Dictionary<string, SkuInfoData>  skuStringIdDictionary   = new();
    private static readonly Dictionary<string, PlanInfoData> planIdDictionary        = new();
    private static readonly Dictionary<string, PlanInfoData> planNameDictionary      = new();

    /// <summary>
    /// \G anchors each match where the previous one ended. A field is either a run without quotes
    /// or commas, or a quoted run without inner quotes, and must be followed by a comma or the end
    /// of the line. For example, a,"b,c",d gives a, b,c and d. An empty field such as a,,b stops
    /// matching after a, and so does a doubled quote inside a quoted field.
    /// </summary>
    private static readonly Regex pattern =
        new(@"\G((?<val>[^"",]+)|""(?<val>[^""]*)"")(,|$)",
            RegexOptions.ExplicitCapture                              // don’t create groups for (…)
            | RegexOptions.Compiled                                   // compile to IL for speed
            | RegexOptions.CultureInvariant                           // ignore local rules
        );

    /// <summary>
    /// Loads Microsoft's licensing CSV (one line per product and service plan: Product_Display_Name,
    /// String_Id, GUID, Service_Plan_Name, Service_Plan_Id, Service_Plans_Included_Friendly_Names).
    /// </summary>
    static SkuServicePlanInfos()
    {
        using var stream = typeof(SkuServicePlanInfos).Assembly.GetManifestResourceStream("welvanix.technologies.m365.resources.SkuServicePlanInfos.csv");
        if (stream == null) return;
        using var reader = new StreamReader(stream);
        // Discards the header row.
        reader.ReadLine();
        for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
        {
            var fields = splitCsvLine(line);
            // Rows that yield fewer than six fields, for example because of an empty field, are
            // skipped entirely.
            if (fields.Length < 6) continue;
            var sku = new SkuInfoData { DisplayName = fields[0], StringId = fields[1], Guid = fields[2] };
            // One product appears on several rows, one per plan, so a later row replaces the SKU
            // entry for the same GUID or string id. The last row wins.
            skuGuidDictionary[sku.Guid] = skuStringIdDictionary[sku.StringId] = sku;
            var plan = new PlanInfoData { Name = fields[3], Id = fields[4], FriendlyName = fields[5] };
            // The plan entry is stored under both its id and its name. A repeated plan id or name
            // is likewise overwritten by the last row.
            planIdDictionary[plan.Id] = planNameDictionary[plan.Name] = plan;
        }
    }

    private static string[] splitCsvLine(string csvLine)
    {
        var sb    = new List<string>();

        try
        {
            // Each successful match adds one value, and NextMatch continues from where the last
            // match ended.
            var match = pattern.Match(csvLine);
            while (match.Success) {
                sb.Add(match.Groups["val"].Value);
                match = match.NextMatch();
            }
        }
        catch (ArgumentException)
        {
        }

        // If matching stops early, only the fields gathered so far are returned.
        return sb.ToArray();
    }
    private sealed class SkuInfoData
    {
        public string DisplayName  { get; set; }
        public string StringId     { get; set; }
        public string Guid         { get; set; }
    }

    private sealed class PlanInfoData
    {
        public string FriendlyName  { get; set; }
        public string Name          { get; set; }
        public string Id            { get; set; }
    }


    /// <summary>
    /// Looks up the GUID first, then the string id. For example, an unknown value "XYZ" is returned
    /// as "XYZ". A null argument makes Dictionary.TryGetValue throw ArgumentNullException.
    /// </summary>
    public static string GetSkuDisplayName(string guidOrStringId)
    {
        return skuGuidDictionary .TryGetValue(guidOrStringId, out var sku)
               || skuStringIdDictionary.TryGetValue(guidOrStringId, out sku)
            ? sku.DisplayName
            : guidOrStringId;             // fall-back = raw string
    }

    /// Translate a ServicePlan (either GUID or legacy NAME) → FriendlyName
    public static string GetServicePlanDisplayName(string nameOrId)
    {
        // Looks up the plan id first, then the plan name, and returns the friendly name of
        // whichever matches.
        return planIdDictionary  .TryGetValue(nameOrId, out var plan)
               || planNameDictionary.TryGetValue(nameOrId, out plan)
            ? plan.FriendlyName
            : nameOrId;                    // fall-back = raw string
    }

    public static string GetServicePlanId(string serviceName)
    {
        // Looks up by plan name only. An unknown name comes back unchanged, so the result is not
        // always a plan id.
        return planNameDictionary.TryGetValue(serviceName, out var plan)
            ? plan.Id
            : serviceName;  
    }
}
