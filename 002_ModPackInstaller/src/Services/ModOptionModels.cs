using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace ModPackInstaller.Services;

/// <summary>
/// 모드 옵션 선택 항목
/// </summary>
public class ModOptionChoiceItem
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Description { get; set; } = "";

    /// <summary>이 선택지 선택 시 실행할 동작들</summary>
    public List<ModOptionActionItem> Actions { get; set; } = new();

    /// <summary>
    /// Label is shown when this choice is bound in a list.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// 모드 옵션이 수행하는 파일 편집 동작 정의
/// </summary>
public class ModOptionActionItem
{
    public ModOptionActionType Type { get; set; }

    /// <summary>설치 폴더 기준 상대 경로. 줄 주석 처리 기준 파일을 지정합니다.</summary>
    public string Target { get; set; } = "";

    /// <summary>
    /// JSON 경로. JSON 파일에서 값을 수정할 때 사용합니다.
    /// <para>일반 멤버 예: <c>modSettings.options.ShowLauncher</c></para>
    /// <para>배열 원소 예: <c>globalVariables[?(@.id=='hx_cr_diaryCosmetic')].value</c></para>
    /// </summary>
    public string Path { get; set; } = "";

    /// <summary>
    /// INI/CFG 줄 주석 처리에서 찾을 대상 문자열.
    /// 예: <c>thisActor.Load_SexDrag.Active=true</c>
    /// </summary>
    public string MatchLine { get; set; } = "";

    /// <summary>줄 주석 처리에 사용할 접두사. 기본값은 "//"</summary>
    public string CommentPrefix { get; set; } = "//";

    /// <summary>SetValue 시 경로가 없으면 새로 추가할지 여부</summary>
    public bool AddIfMissing { get; set; } = false;

    /// <summary>SetValue, SetPresetSelection 시 사용하는 값</summary>
    public JsonNode? Value { get; set; }

    /// <summary>Toggle 옵션이 켜질 때 사용하는 값. Value보다 우선합니다.</summary>
    public JsonNode? ValueWhenTrue { get; set; }

    /// <summary>Toggle 옵션이 꺼질 때 사용하는 값. Value보다 우선합니다.</summary>
    public JsonNode? ValueWhenFalse { get; set; }

    /// <summary>
    /// 옵션 상태에 맞는 값을 반환합니다.
    /// Toggle은 ValueWhenTrue/ValueWhenFalse를 우선 사용하고, 없으면 Value를 사용합니다.
    /// 반환값은 DeepClone된 JsonNode이므로 여러 파일에 안전하게 사용할 수 있습니다.
    /// </summary>
    public JsonNode? ResolveValue(ModOptionItem option)
    {
        // Every branch returns a DeepClone, so callers get a fresh node each time and the stored
        // Value is never attached to a parent tree. A JsonNode can have only one parent, so
        // reusing it across files would fail.
        return option.Type switch
        {
            ModOptionType.Toggle => option.ToggleValue
                ? ValueWhenTrue?.DeepClone() ?? Value?.DeepClone()
                : ValueWhenFalse?.DeepClone() ?? Value?.DeepClone(),
            ModOptionType.Select => Value?.DeepClone(),
            _ => Value?.DeepClone()
        };
    }

    /// <summary>
    /// 옵션이 초기 상태일 때 사용할 값을 반환합니다.
    /// Toggle은 InitialToggleValue 기준으로 ValueWhenTrue/ValueWhenFalse를 우선 사용합니다.
    /// </summary>
    public JsonNode? ResolveBaselineValue(ModOptionItem option)
    {
        // This mirrors ResolveValue but keys on InitialToggleValue, giving the value the option
        // had at start for comparison with the current one.
        return option.Type switch
        {
            ModOptionType.Toggle => option.InitialToggleValue
                ? ValueWhenTrue?.DeepClone() ?? Value?.DeepClone()
                : ValueWhenFalse?.DeepClone() ?? Value?.DeepClone(),
            ModOptionType.Select => Value?.DeepClone(),
            _ => Value?.DeepClone()
        };
    }
}
