/*
 * Maps store regions to Accept-Language lists and takes the primary language from them, with an
 * explicitly configured list taking precedence.
 */
namespace TelsaVex.Core;

public static class LanguagePolicy
{
    public static readonly IReadOnlyDictionary<string,string> ByRegion = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase)
    { ["BR"]="pt-BR,pt,en",["US"]="en-US,en",["MX"]="es-MX,es,en",["MY"]="ms-MY,en",["SG"]="en-SG,en",
      ["TH"]="th-TH,th,en",["VN"]="vi-VN,vi,en",["PH"]="en-PH,en",["ID"]="id-ID,id,en",["GB"]="en-GB,en",
      ["DE"]="de-DE,de,en",["FR"]="fr-FR,fr,en",["ES"]="es-ES,es,en",["IT"]="it-IT,it,en",["JP"]="ja-JP,ja,en" };
    /// <summary>
    /// A blank configured value falls back to the table, looked up case-insensitively after
    /// trimming, e.g. " br " gives "pt-BR,pt,en". An unknown region gives "en-US,en".
    /// </summary>
    public static string AcceptLanguage(string region,string? configured=null)=> string.IsNullOrWhiteSpace(configured)?ByRegion.TryGetValue(region.Trim(),out var v)?v:"en-US,en":configured.Trim();
    /// <summary>
    /// First entry of the list, e.g. "MY" gives "ms-MY".
    /// </summary>
    public static string PrimaryLanguage(string region,string? configured=null)=>AcceptLanguage(region,configured).Split(',')[0];
}
