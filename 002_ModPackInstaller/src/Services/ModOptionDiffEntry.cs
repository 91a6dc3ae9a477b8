using System.Text.Json.Nodes;

namespace ModPackInstaller.Services;

/// <summary>
/// 옵션별 모드 diff 프리뷰 항목
/// 각 옵션이 어떤 파일의 어떤 경로를 어떤 값으로 변경하는지 보여줍니다.
/// </summary>
public sealed record ModOptionDiffEntry(
    string OptionId,
    string OptionTitle,
    string TargetFile,
    string ShortTargetFile,
    string JsonPath,
    string OldValue,
    string NewValue,
    ModRiskLevel RiskLevel);
