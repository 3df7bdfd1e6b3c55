/*
 * Maps each affection stage to a display color, taken from the UiTheme when one is given and from
 * fixed fallback colors otherwise.
 */
using UnityEngine;

/// <summary>
/// 好感度の段階(AffectionStage)を画面に出す時の 色の決まり(1 か所に集めた一覧)。
/// 値から段階を決める手順は AffectionConfig.cs
/// </summary>
public static class AffectionStageStyle
{
    // UiTheme が渡らない時の最終手段
    private static readonly Color FallbackDistrust = new Color(0.94f, 0.48f, 0.43f, 1f);
    private static readonly Color FallbackNormal = new Color(0.60f, 0.62f, 0.66f, 1f);
    private static readonly Color FallbackTrust = new Color(0.44f, 0.82f, 0.55f, 1f);
    private static readonly Color FallbackClose = new Color(0.94f, 0.64f, 0.23f, 1f);
    private static readonly Color FallbackBond = new Color(0.95f, 0.45f, 0.75f, 1f);

    /// <summary>
    /// 段階の色。theme が無ければ、ここの色を使う。
    /// 絆は UiTheme の「選択」、親しみは「アクセント」、信頼は「OK」、普通は「補助の文字色」、
    /// 不信は「危険」
    /// </summary>
    public static Color GetColor(AffectionStage stage, UiTheme theme)
    {
        // The theme is null-checked in each case, so passing null is allowed and yields the
        // fallback for every stage.
        switch (stage)
        {
            case AffectionStage.Distrust:
                return theme != null ? theme.DangerColor : FallbackDistrust;
            case AffectionStage.Trust:
                return theme != null ? theme.OkColor : FallbackTrust;
            case AffectionStage.Close:
                return theme != null ? theme.AccentColor : FallbackClose;
            case AffectionStage.Bond:
                return theme != null ? theme.SelectColor : FallbackBond;
            default:
                // Normal and any value outside the four named stages share this branch.
                return theme != null ? theme.SubTextColor : FallbackNormal;
        }
    }
}
