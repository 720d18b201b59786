using System;

internal static class ProcessMatcher
{
    public static bool IsYandexProcess(string processName, string product, int? productMajorPart)
    {
        if (string.Equals(processName, StringResources.GetStringResource(19266), StringComparison.OrdinalIgnoreCase)
            && product.ToLower().Contains(StringResources.GetStringResource(19274)))
        {
            return productMajorPart < ResourceTables.GetInt(6);
        }
        return false;
    }
}
