/*
 * Keeps static lookup tables of SKU and service plan data, each filled once during type
 * initialization by a loader call given a field name, plus a regex for double-bracketed tokens.
 */
using welvanix.core;
using welvanix.core.framework.components;
using welvanix.core.framework.evidences;
using welvanix.core.framework.evidences.types;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using static StringUtils;

namespace welvanix.technologies.m365.resources
{
    public static partial class SkuServicePlanInfos
    {
        /// <summary>
        /// Two tables hold the SKU data, one for each field name passed to the loader.
        /// </summary>
        private static readonly Dictionary<string, SkuInfoData> skuGuidDictionary = getSkuInfoData("skuGuid");
        private static readonly Dictionary<string, SkuInfoData> skuStringIdDictionary = getSkuInfoData("stringId");

        private static readonly Dictionary<string, PlanInfoData> planIdDictionary = getPlanInfoData("planId");
        private static readonly Dictionary<string, PlanInfoData> planNameDictionary = getPlanInfoData("servicePlanName");

        /// <summary>
        /// The lazy match keeps "[[a]] x [[b]]" as two matches rather than one.
        /// </summary>
        private static readonly Regex pattern = new Regex(@"\[\[.*?\]\]");
    }
}
