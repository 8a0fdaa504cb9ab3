namespace ZalvaRel.Contracts.Resources;

/// <summary>
/// 用戶端在地化資源項目。
/// </summary>
public sealed record ClientLocalizedResourceEntry(
    int ResourceId,
    string SourceText,
    string EnglishText,
    string ChineseText,
    string Domain,
    string Kind);
